/*
 * Runs GSMModem against an external modem process once, in the fixture setup, and each test then
 * checks the outcome: log text, database rows and the PDUs the modem wrote to its outbox. The
 * setup order matters. First comes a failing start with PIN 9999. Then a real start is followed by
 * group send, single send, two receive passes, two purges and a failing group send, and finally
 * stop. The tests of a start without a database build their own INI in a new folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;
using SMSConfigurator;
using SMSService;

namespace SMSServer.Tests
{
	/// <summary>
	/// The service against the modem stand-in: a start with a wrong PIN, then a start with the right
	/// one, and behind the licence check the jobs of the run loop, called in its order.
	/// </summary>
	[TestFixture]
	public class ServiceTests
	{
		/// <summary>
		/// This subclass exists only to reach the run loop's protected jobs, so the setup can call
		/// them one at a time without RunSMSServer.
		/// </summary>
		private class ServiceUnderTest : GSMModem
		{
			public void SendGroup() { SendAllGroupSMS(); }
			public void SendSingle() { SendAllCustomSMS(); }
			public void Receive() { ReadAllReceivedSMS(); }
			public void Purge() { RemoveOldSentGroupSMS(); RemoveOldSentSimpleSMS(); RemoveOldReceivedSMS(); }
		}

		private string folder, database, outbox, wrongPinLog, log, portSettings;
		private bool wrongPinStarted, started;
		/// <summary>
		/// Each entry joins three table counts as text, taken before and after purging is switched
		/// on.
		/// </summary>
		private string[] counts = new string[2];
		private IniFile ini;
		private Process modem;

		private string Count(string table)
		{
			return TestDatabase.Scalar(database, "SELECT COUNT(*) FROM " + table);
		}

		private string LogText()
		{
			// The log path is read back from the INI, where the server records the file it chose.
			return File.ReadAllText(ini.ReadValue("LOG SETTINGS", "FileName", ""));
		}

		[TestFixtureSetUp]
		public void RunTheServiceAgainstTheModem()
		{
			folder = TestDatabase.NewFolder();
			database = TestDatabase.Create(folder);
			outbox = Path.Combine(folder, "outbox.txt");
			string inbox = Path.Combine(folder, "inbox.txt");
			File.WriteAllText(inbox, PduSMSformatTests.Deliver + "\n" +
				"0791249130330300040C912491502143650008622131010203400400" + "41010D\n");
			string port = Path.Combine(folder, "ttyGSM");
			// Started expecting PIN 1234, with the inbox and outbox files named on its command
			// line.
			modem = TestDatabase.StartModem(port, string.Format("--pin 1234 --inbox {0} --outbox {1}", inbox, outbox));
			ini = new IniFile(Path.Combine(folder, "DorvaLia.ini"));
			ini.WriteValue("DATABASE", "SMSServerDBName", database);
			ini.WriteValue("COM PORT", "PortName", port);
			// Two stop bits; stty later checks this on the live port.
			ini.WriteValue("COM PORT", "StopBits", "2");
			// A wrong PIN for the first start.
			ini.WriteValue("Modem", "PIN", "9999");
			ini.WriteValue("Modem", "SMSService", "+421903333000");
			ini.WriteValue("LOG SETTINGS", "NormalMsg", "True");
			ini.WriteValue("LOG SETTINGS", "WarningMsg", "True");
			// Left empty so the server picks a log file and writes its name here.
			ini.WriteValue("LOG SETTINGS", "FileName", "");
			// The server finds its INI in the working folder.
			Directory.SetCurrentDirectory(folder);

			ServiceUnderTest wrongPin = new ServiceUnderTest();
			wrongPinStarted = wrongPin.StartSMSServer();
			wrongPin.StopSMSServer();
			// Captured before the second start, so later checks can look only at what follows it.
			wrongPinLog = LogText();

			ini.WriteValue("Modem", "PIN", "1234");
			string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			// Three recipients, one of them with no phone number. The rows dated 2000-01-01 are
			// the ones purging should remove. The three ? parameters take now for the pending
			// group and single messages.
			TestDatabase.Execute(database,
				"INSERT INTO RecipientList (usName, usSurname, usPhoneNumber, usDescription) VALUES ('Jan', 'Novak', '+421 (905) 000001', ''), (NULL, 'Mala', '0905000002', NULL), ('Ivan', 'Bez', '', '');" +
				"INSERT INTO RecipientGroupRelations VALUES (1, 1), (2, 1), (3, 2);" +
				"INSERT INTO GroupSMSList (recGroupID, egSMSText, egTimestamp, smsSent) VALUES (1, 'Meeting; at ten', ?, 0), (1, '2;To group two', ?, 0);" +
				"INSERT INTO SimpleSMSList (usSenderPhone, usSMSText, usComputerName, usTimeStamp, smsSent) VALUES ('+421905000004', 'Single one', 'PC1', ?, 0);" +
				"INSERT INTO SimpleSMSList (usSenderPhone, usSMSText, usComputerName, usTimeStamp, smsSent) VALUES ('0905', 'Old', 'PC1', '2000-01-01 00:00:00', 1);" +
				"INSERT INTO SimpleSMSStates (recordID, usComputerName, smsState, smsTimestamp, smsMsgRef) VALUES (2, 'PC1', 0, '2000-01-01 00:00:00', '77');" +
				"INSERT INTO GroupSMSList (recGroupID, egSMSText, egTimestamp, smsSent) VALUES (1, 'Old', '2000-01-01 00:00:00', 1);" +
				"INSERT INTO GroupSMSStates (recordID, usPhoneNumber, smsState, smsTimestamp, smsMsgRef) VALUES (3, '0905', 0, '2000-01-01 00:00:00', '78');" +
				"INSERT INTO ReceivedSMSList (recSenderPhoneNumber, recSendTimeStamp, recSMSText) VALUES ('0905', '2000-01-01 00:00:00', 'Old');",
				now, now, now);

			ServiceUnderTest service = new ServiceUnderTest();
			started = service.StartSMSServer();
			// Read while the server still holds the port open, so the reported flags are the ones
			// it set.
			Process stty = Process.Start(new ProcessStartInfo("stty", "-F " + port + " -a") { UseShellExecute = false, RedirectStandardOutput = true });
			portSettings = stty.StandardOutput.ReadToEnd();
			service.SendGroup();
			service.SendSingle();
			// While received SMS can't be stored they stay in the modem for the next pass.
			TestDatabase.Execute(database, "ALTER TABLE ReceivedSMSList RENAME TO Away");
			service.Receive();
			TestDatabase.Execute(database, "ALTER TABLE Away RENAME TO ReceivedSMSList");
			service.Receive();
			// The first purge runs while the INI has no purge settings, and it is expected to
			// remove nothing.
			service.Purge();
			// For example "423" means 4 group states, 2 single states and 3 received messages.
			counts[0] = Count("GroupSMSStates") + Count("SimpleSMSStates") + Count("ReceivedSMSList");
			ini.WriteValue("DATABASE", "AutomaticallyRemove", "true");
			ini.WriteValue("DATABASE", "IntervalSentSMS", "3650");
			ini.WriteValue("DATABASE", "IntervalReceivedSMS", "3650");
			// Now switched on with 3650-day intervals, so only the rows dated 2000 are old enough.
			service.Purge();
			counts[1] = Count("GroupSMSStates") + Count("SimpleSMSStates") + Count("ReceivedSMSList");
			// A group whose recipients can't be read gets nothing.
			TestDatabase.Execute(database, "INSERT INTO GroupSMSList (recGroupID, egSMSText, smsSent) VALUES (1, 'Nobody', 0); ALTER TABLE RecipientList RENAME TO Away");
			service.SendGroup();
			// Restored, and the extra message removed, so the table counts checked later are
			// unaffected.
			TestDatabase.Execute(database, "ALTER TABLE Away RENAME TO RecipientList; DELETE FROM GroupSMSList WHERE egSMSText = 'Nobody'");
			service.StopSMSServer();
			log = LogText();
		}

		[TestFixtureTearDown]
		public void StopTheModem()
		{
			modem.Kill();
		}

		[Test]
		public void StartFindsAndInitialisesTheModem()
		{
			Assert.IsTrue(started);
			StringAssert.Contains("GSM modem found: SIMULATED GSM MODEM", log);
			StringAssert.Contains("PIN code entered successfully", log);
			StringAssert.Contains("SMS centre number set successfully", log);
			StringAssert.Contains("Signal intensity: 62.5%", log);
			// Only the part after the wrong-PIN run is checked; this assumes both runs appended to
			// one file.
			StringAssert.DoesNotContain("Cannot read from COM port", log.Substring(wrongPinLog.Length));
			// stty prints cstopb when two stop bits are set.
			StringAssert.Contains(" cstopb", portSettings);
		}

		[Test]
		public void StartWithAWrongPinLogsTheModemErrorAndFails()
		{
			Assert.IsFalse(wrongPinStarted);
			StringAssert.Contains("CME Error 16: Incorrect password", wrongPinLog);
		}

		[Test]
		public void StartWithoutADatabaseNameFails()
		{
			string other = TestDatabase.NewFolder();
			// This INI has a PIN but no database name.
			new IniFile(Path.Combine(other, "DorvaLia.ini")).WriteValue("Modem", "PIN", "1234");
			string current = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(other);
			try
			{
				Assert.IsFalse(new GSMModem().StartSMSServer());
				StringAssert.Contains("no database name", File.ReadAllText(new IniFile(Path.Combine(other, "DorvaLia.ini")).ReadValue("LOG SETTINGS", "FileName", "")));
			}
			finally
			{
				Directory.SetCurrentDirectory(current);
			}
		}

		[Test]
		public void StartReadsTheIniOfTheAppSettingWhateverTheLanguage()
		{
			string iniFile = Path.Combine(TestDatabase.NewFolder(), "settings.ini");
			new IniFile(iniFile).WriteValue("Modem", "PIN", "1234");
			string config = typeof(GSMModem).Assembly.Location + ".config";
			try
			{
				foreach (string language in new string[] { "", "<add key=\"Language\" value=\"German\" />" })
				{
					// The config next to the assembly names the INI, and the unknown language must
					// not stop it from being read.
					File.WriteAllText(config, "<configuration><appSettings><add key=\"ini file\" value=\"" + iniFile + "\" />" + language + "</appSettings></configuration>");
					GSMModem service = new GSMModem();
					// Each start is expected to fail for the missing database, which shows that
					// the INI named in the config was read.
					Assert.IsFalse(service.StartSMSServer());
					service.StopSMSServer();
				}
			}
			finally
			{
				File.Delete(config);
			}
			StringAssert.Contains("no database name", File.ReadAllText(new IniFile(iniFile).ReadValue("LOG SETTINGS", "FileName", "")));
		}

		[Test]
		public void GroupSMSGoesToEveryRecipientOfItsGroup()
		{
			string[] sent = File.ReadAllLines(outbox);
			Assert.AreEqual("0021000C9124915000001000000FCD72999E769F77A0301D442FBB01", sent[0]);
			Assert.AreEqual("0021000A81905000002000000FCD72999E769F77A0301D442FBB01", sent[1]);
			Assert.AreEqual("0", TestDatabase.Scalar(database, "SELECT COUNT(*) FROM GroupSMSList WHERE smsSent = 0"));
			// The stored number is expected with its parentheses dropped but its spaces kept.
			Assert.AreEqual("1|0|1", TestDatabase.Scalar(database, "SELECT smsMsgRef || '|' || smsState || '|' || recordID FROM GroupSMSStates WHERE usPhoneNumber = '+421 905 000001'"));
			Assert.AreEqual("2|0|1", TestDatabase.Scalar(database, "SELECT smsMsgRef || '|' || smsState || '|' || recordID FROM GroupSMSStates WHERE usPhoneNumber = '0905000002'"));
			// The second group row is expected to get reference -1 and state 1, with a modem error
			// in the log.
			Assert.AreEqual("-1|1", TestDatabase.Scalar(database, "SELECT smsMsgRef || '|' || smsState FROM GroupSMSStates WHERE recordID = 2"));
			StringAssert.Contains("Recipient has no phone number", log);
			StringAssert.Contains("CMS Error 304: Invalid PDU mode parameter", log);
		}

		[Test]
		public void SingleSMSIsSentWithItsState()
		{
			// The third outbox line, after the two group messages.
			Assert.AreEqual("0021000C9124915000004000000AD3B4FBCC2E83DEEE32", File.ReadAllLines(outbox)[2]);
			Assert.AreEqual("1", TestDatabase.Scalar(database, "SELECT smsSent FROM SimpleSMSList WHERE usSMSText = 'Single one'"));
			Assert.AreEqual("PC1|0|3", TestDatabase.Scalar(database, "SELECT usComputerName || '|' || smsState || '|' || smsMsgRef FROM SimpleSMSStates WHERE recordID = 1"));
		}

		[Test]
		public void ReceivedSMSAndDeliveryReportsAreStored()
		{
			StringAssert.Contains("DE7: ", log);
			// Both inbox messages must be stored, including those left in the modem during the
			// pass when the table was renamed.
			Assert.AreEqual("+421905123456|2026-12-13 10:20:30|hellohello;+421905123456|2026-12-13 10:20:30|A\u010d",
				TestDatabase.Scalar(database, "SELECT group_concat(recSenderPhoneNumber || '|' || recSendTimeStamp || '|' || recSMSText, ';') FROM ReceivedSMSList WHERE recSMSText <> 'Old'"));
			Assert.AreEqual("Short message received by the SME", TestDatabase.Scalar(database, "SELECT smsDeliveryStatus FROM GroupSMSStates WHERE smsMsgRef = '2'"));
			Assert.IsNotNull(TestDatabase.Scalar(database, "SELECT smsDeliveryTimestamp FROM SimpleSMSStates WHERE smsMsgRef = '3'"));
		}

		[Test]
		public void PurgeRemovesOnlyOldRowsAndOnlyWhenSwitchedOn()
		{
			// 4,2,3 before and 3,1,2 after: each table lost only its one row dated 2000.
			Assert.AreEqual("423", counts[0]);
			Assert.AreEqual("312", counts[1]);
			// GroupSMSList keeps its two pending rows and SimpleSMSList its one, so the old parent
			// rows were removed as well.
			Assert.AreEqual("2", Count("GroupSMSList"));
			Assert.AreEqual("1", Count("SimpleSMSList"));
		}
	}
}
