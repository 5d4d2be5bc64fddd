/*
 * Checks IniFile and ValidDatabase against real files in a fresh temp folder, with the database
 * built from the shipped schema so that dropping one table makes it invalid.
 */
using System.IO;
using NUnit.Framework;
using SMSConfigurator;

namespace SMSServer.Tests
{
	[TestFixture]
	public class SharedClassesTests
	{
		[Test]
		public void IniFileReadsNamesWithoutCaseAndWritesOneKeyKeepingTheRest()
		{
			string file = Path.Combine(TestDatabase.NewFolder(), "DorvaLia.ini");
			File.WriteAllText(file, "; settings\n[COM PORT]\nPortName=/dev/ttyS1\nParity=2\n\n[Modem]\nPIN=1234\n");
			IniFile ini = new IniFile(file);
			Assert.AreEqual("2", ini.ReadValue("COM Port", "parity", "0"));
			Assert.AreEqual("9600", ini.ReadValue("COM PORT", "BaudRate", "9600"));
			// Keys are found only within their own section and without regard to case; an absent
			// section or a missing file yields the given default.
			Assert.AreEqual("x", ini.ReadValue("NONE", "PIN", "x"));
			Assert.AreEqual("x", new IniFile(file + ".missing").ReadValue("Modem", "PIN", "x"));

			ini.WriteValue("com port", "BaudRate", "19200");
			ini.WriteValue("Modem", "pin", "4321");
			ini.WriteValue("LOG SETTINGS", "FileName", "a.log");
			// An existing key is replaced in place under the name as written, a new key follows
			// the last key of its section, and a new section is appended at the end.
			Assert.AreEqual("; settings\n[COM PORT]\nPortName=/dev/ttyS1\nParity=2\nBaudRate=19200\n\n[Modem]\npin=4321\n[LOG SETTINGS]\nFileName=a.log\n",
				File.ReadAllText(file));

			string created = Path.Combine(Path.GetDirectoryName(file), "new.ini");
			new IniFile(created).WriteValue("DATABASE", "SMSServerDBProvider", "Microsoft.Jet.OLEDB.4.0");
			Assert.AreEqual("Microsoft.Jet.OLEDB.4.0", new IniFile(created).ReadValue("database", "SMSServerDBProvider", ""));
		}

		[Test]
		public void ValidateAcceptsOnlyADatabaseWithEveryServiceTable()
		{
			string folder = TestDatabase.NewFolder();
			string file = TestDatabase.Create(folder);
			Assert.IsTrue(ValidDatabase.Validate(TestDatabase.Connect(file)));
			Assert.IsFalse(ValidDatabase.Validate(TestDatabase.Connect(Path.Combine(folder, "missing.mdb"))));
			Assert.IsFalse(File.Exists(Path.Combine(folder, "missing.mdb")));
			TestDatabase.Execute(file, "DROP TABLE ReceivedSMSList");
			Assert.IsFalse(ValidDatabase.Validate(TestDatabase.Connect(file)));
		}
	}
}
