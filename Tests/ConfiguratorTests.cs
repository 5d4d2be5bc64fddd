/*
 * Builds the main configuration window from prepared INI files and checks what its report shows.
 * One test puts the INI in the working folder. The other names the INI through the assembly's
 * .config file, which the window reads first.
 */
extern alias configurator;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using configurator::SMSConfigurator;

namespace SMSServer.Tests
{
	[TestFixture]
	public class ConfiguratorTests
	{
		[Test]
		public void MainWindowShowsTheSettingsOfTheIniAndTheServiceStatus()
		{
			string folder = TestDatabase.NewFolder();
			string database = TestDatabase.Create(folder);
			File.WriteAllText(Path.Combine(folder, "DorvaLia.ini"), "[DATABASE]\nSMSServerDBName=" + database +
				"\n[COM PORT]\nPortName=/dev/ttyUSB0\n[Modem]\nPIN=1234\nSMSService=+421903333000\n");
			string current = Directory.GetCurrentDirectory();
			// The working folder is process-wide, so finally restores it even if the constructor
			// throws. The INI is read only during construction.
			Directory.SetCurrentDirectory(folder);
			Form1 form;
			try
			{
				form = new Form1();
			}
			finally
			{
				Directory.SetCurrentDirectory(current);
			}
			Control report = form.Controls["smsServiceReport1"];
			Assert.AreEqual("Not installed", report.Controls["serviceStatusTextBox"].Text);
			Assert.AreEqual(database, report.Controls["dataSourceTextBox"].Text);
			Assert.AreEqual("/dev/ttyUSB0", report.Controls["serialPortNameTextBox"].Text);
			Assert.AreEqual("1234", report.Controls["pinCodeTextBox"].Text);
			// The PIN box is expected to be masked.
			Assert.IsTrue(((TextBox)report.Controls["pinCodeTextBox"]).UseSystemPasswordChar);
			Assert.AreEqual("+421903333000", report.Controls["smsCentreTextBox"].Text);
			Assert.AreEqual("Test connection", report.Controls["btnTestConnection"].Text);
			form.Dispose();
		}

		[Test]
		public void TheWindowsOpenWithAMissingOrUnknownLanguage()
		{
			string ini = Path.Combine(TestDatabase.NewFolder(), "settings.ini");
			File.WriteAllText(ini, "[DATABASE]\nSMSServerDBName=/srv/sms/SMSServer.mdb\n");
			// Written next to the assembly so OpenExeConfiguration picks it up, and deleted in
			// finally so later tests fall back to the working folder.
			string config = typeof(Form1).Assembly.Location + ".config";
			try
			{
				// Runs once without a Language key and once with a language the window has no
				// resources for; the data source must load both times.
				foreach (string language in new string[] { "", "<add key=\"Language\" value=\"German\" />" })
				{
					File.WriteAllText(config, "<configuration><appSettings><add key=\"ini file\" value=\"" + ini + "\" />" + language + "</appSettings></configuration>");
					Form1 form = new Form1();
					Assert.AreEqual("/srv/sms/SMSServer.mdb", form.Controls["smsServiceReport1"].Controls["dataSourceTextBox"].Text);
					form.Dispose();
					new TestModemForm().Dispose();
				}
			}
			finally
			{
				File.Delete(config);
			}
		}
	}
}
