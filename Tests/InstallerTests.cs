/*
 * Runs the install custom actions of the client and web setups directly. Parameters go in through
 * Context as the installer host would pass them. The client test installs three times into one
 * folder and then uninstalls. The web tests check the script-map registration and the refusal when
 * no site is given.
 */
extern alias setupclasslibrary;
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Threading;
using NUnit.Framework;
using setupclasslibrary::SetupClassLibrary_Client;
using WebSMSClientClassLibrary;

namespace SMSServer.Tests
{
	/// <summary>
	/// The setups' custom actions as the installer host runs them: Context parameters, then
	/// Install or Uninstall.
	/// </summary>
	[TestFixture]
	public class InstallerTests
	{
		/// <summary>
		/// Takes name and value pairs in order; an odd count throws at parameters[i + 1].
		/// </summary>
		private static T WithParameters<T>(T installer, params string[] parameters) where T : Installer
		{
			installer.Context = new InstallContext();
			for (int i = 0; i < parameters.Length; i += 2)
				installer.Context.Parameters[parameters[i]] = parameters[i + 1];
			return installer;
		}

		[Test]
		public void ClientSetupWritesTheIniAndConfigurationAndUninstallRemovesThem()
		{
			string target = TestDatabase.NewFolder();
			string client = Path.Combine(target, "SMS Client");
			Directory.CreateDirectory(client);
			File.Copy(Path.Combine(TestDatabase.Root, "SMSConfigurator/bin/SMSClient.exe"), Path.Combine(client, "SMSClient.exe"));
			// Pairs of lang parameter and expected Language value. Null means no lang parameter at
			// all, which is expected to give English.
			string[] languages = { "2", "Slovak", "1", "English", null, "English" };
			for (int i = 0; i < languages.Length; i += 2)
			{
				Installer1 installer = languages[i] == null ? WithParameters(new Installer1(), "targetdir", target)
					: WithParameters(new Installer1(), "targetdir", target, "lang", languages[i]);
				installer.Install(new Hashtable());
				string config = File.ReadAllText(Path.Combine(client, "SMSClient.exe.config"));
				StringAssert.Contains("<add key=\"Language\" value=\"" + languages[i + 1] + "\" />", config);
				// Only the start of the ini file path is checked, because it must lie under the
				// target folder.
				StringAssert.Contains("<add key=\"ini file\" value=\"" + target, config);
				StringAssert.Contains("help_file_en", config);
				StringAssert.Contains("help_file_sk", config);
			}
			// Checked after all three installs, so repeated installs must leave exactly this
			// content.
			Assert.AreEqual("[DATABASE]\nSMSServerDBProvider=Microsoft.Jet.OLEDB.4.0\n", File.ReadAllText(Path.Combine(client, "SAEAUTSMSService.ini")));
			Assert.IsTrue(Directory.Exists(Path.Combine(client, "Log")));

			WithParameters(new Installer1(), "targetdir", target).Uninstall(new Hashtable());
			Assert.IsFalse(Directory.Exists(Path.Combine(client, "Log")));
			Assert.IsFalse(File.Exists(Path.Combine(client, "SAEAUTSMSService.ini")));
		}

		[Test]
		public void WebSetupRegistersTheScriptMapsOfTheSiteFolder()
		{
			string systemRoot = Path.Combine(TestDatabase.Root, "stubs/SystemRoot");
			string record = Path.Combine(systemRoot, "Microsoft.NET/Framework/v2.0.50727/aspnet_regiis.log");
			File.Delete(record);
			// This process variable points the installer at the test folder, where its
			// aspnet_regiis call is expected to leave a record. It is not restored afterwards.
			Environment.SetEnvironmentVariable("SystemRoot", systemRoot);
			WithParameters(new ScriptMapInstaller(), "targetsite", "/LM/W3SVC/1", "targetvdir", "SMS").Install(new Hashtable());
			// The registration can finish after Install returns, so the test polls up to 50 times
			// at 100 ms and then waits 200 ms more for the write to finish.
			for (int i = 0; i < 50 && !File.Exists(record); i++)
				Thread.Sleep(100);
			Thread.Sleep(200);
			// The site and folder parameters are expected to turn into this path, without the /LM/
			// prefix and with ROOT inserted.
			Assert.AreEqual("W3SVC/1/ROOT/SMS\n", File.ReadAllText(record));
		}

		[Test]
		public void WebSetupWithoutASiteIsRefused()
		{
			InstallException error = Assert.Throws<InstallException>(delegate
			{
				WithParameters(new ScriptMapInstaller(), "targetvdir", "SMS").Install(new Hashtable());
			});
			Assert.AreEqual("IIS Site name is not specified!", error.Message);
		}
	}
}
