/*
 * Checks LogFile against settings it loads from an INI: which categories get written, recovery
 * when the saved file can't be opened, and rollover by size with a cap on kept files. Each test
 * uses a new folder. Each one reads the log's path back from the INI key FileName, which LogFile
 * is expected to write.
 */
using System.Collections.Generic;
using System.IO;
using NUnit.Framework;
using SMSConfigurator;
using SMSService;

namespace SMSServer.Tests
{
	[TestFixture]
	public class LogFileTests
	{
		/// <summary>
		/// LoadAllSettings must run before AddLog. The IniFile is returned so a test can change
		/// settings afterwards.
		/// </summary>
		private IniFile NewIni(string settings)
		{
			string file = Path.Combine(TestDatabase.NewFolder(), "DorvaLia.ini");
			File.WriteAllText(file, "[LOG SETTINGS]\n" + settings);
			IniFile ini = new IniFile(file);
			LogFile.LoadAllSettings(ini);
			return ini;
		}

		[Test]
		public void EntriesAreWrittenOnlyForTheCategoriesSwitchedOn()
		{
			IniFile ini = NewIni("LogON=True\nErrorMsg=True\nWarningMsg=False\nNormalMsg=True\nSendSMS=False\nReadSMS=True\nModemCommand=False\n");
			Assert.IsTrue(LogFile.AddLog("first error", LogEvents.error));
			Assert.IsFalse(LogFile.AddLog("a warning", LogEvents.warning));
			Assert.IsTrue(LogFile.AddLog("a normal one", LogEvents.normal));
			Assert.IsFalse(LogFile.AddLog("a sent SMS", LogEvents.sendSMS));
			Assert.IsTrue(LogFile.AddLog("a received SMS", LogEvents.receiveSMS));
			Assert.IsFalse(LogFile.AddLog("AT", LogEvents.modemCommands));
			// Switched off after loading; the next AddLog is expected to honour this without
			// another LoadAllSettings call.
			ini.WriteValue("LOG SETTINGS", "LogON", "False");
			Assert.IsFalse(LogFile.AddLog("second error", LogEvents.error));
			// Closed before the file is read, so the entries are expected to be on disk.
			LogFile.Close();

			string text = File.ReadAllText(ini.ReadValue("LOG SETTINGS", "FileName", ""));
			StringAssert.Contains("Error message: first error", text);
			StringAssert.Contains("Normal message: a normal one", text);
			StringAssert.Contains("Receive SMS: a received SMS", text);
			StringAssert.DoesNotContain("a warning", text);
			StringAssert.DoesNotContain("a sent SMS", text);
			StringAssert.DoesNotContain("second error", text);
		}

		[Test]
		public void ASavedFileThatCantBeOpenedIsReplacedByANewOne()
		{
			// The saved name points into a folder that doesn't exist.
			IniFile ini = NewIni("FileName=" + Path.Combine(TestDatabase.NewFolder(), "removed/old.log") + "\n");
			Assert.IsTrue(LogFile.AddLog("an error", LogEvents.error));
			LogFile.Close();
			StringAssert.Contains("Error message: an error", File.ReadAllText(ini.ReadValue("LOG SETTINGS", "FileName", "")));
		}

		[Test]
		public void ANewFileIsStartedPastTheSizeAndOnlyTheNewestFilesAreKept()
		{
			IniFile ini = NewIni("NrOfFiles=2\nFileSize=1\n");
			List<string> files = new List<string>();
			for (int i = 0; i < 5; i++)
			{
				// Each entry is 700000 characters, large next to FileSize=1, so files turn over.
				// With NrOfFiles=2 the oldest of three files is expected to be deleted.
				LogFile.AddLog(new string('x', 700000), LogEvents.error);
				string file = ini.ReadValue("LOG SETTINGS", "FileName", "");
				if (!files.Contains(file))
					files.Add(file);
			}
			LogFile.Close();
			// The name is read after each entry, and five entries are expected to spread over
			// three files.
			Assert.AreEqual(3, files.Count);
			Assert.IsFalse(File.Exists(files[0]));
			Assert.IsTrue(File.Exists(files[1]) && File.Exists(files[2]));
			Assert.AreEqual(2, Directory.GetFiles(Path.GetDirectoryName(files[2]), "*.log").Length);
		}
	}
}
