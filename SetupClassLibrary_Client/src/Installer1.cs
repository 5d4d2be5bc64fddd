/*
 * Custom setup action for the SMS client that runs after the standard install and uninstall steps,
 * with both reading the install folder from the "targetdir" context parameter. On install it
 * writes the database provider into an INI file, creates a log folder and rewrites the appSettings
 * of the client executable's config with the INI path, two help file paths and a language picked
 * from the "lang" parameter. On uninstall it removes that log folder and INI file.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using SMSConfigurator;




namespace SetupClassLibrary_Client
{
    /// <summary>
    /// RunInstaller(true) lets installer tools find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        public Installer1()
        {
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // Path.Combine below throws if the setup does not pass this parameter.
            string InstDir = this.Context.Parameters["targetdir"];
            string path4ini = @"SMS Client\SAEAUTSMSService.ini";
            string fullPath4ini = System.IO.Path.Combine(InstDir, path4ini);
            IniFile INI = new IniFile(fullPath4ini);
            INI.WriteValue("DATABASE", "SMSServerDBProvider", "Microsoft.Jet.OLEDB.4.0");
            System.IO.Directory.CreateDirectory(InstDir + @"\SMS Client\Log");

            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.IO.Path.Combine(InstDir, @"SMS Client\SMSClient.exe"));

            // Clearing first drops any earlier keys, so the config holds only the entries added
            // below.
            config.AppSettings.Settings.Clear();

            config.AppSettings.Settings.Add("ini file", fullPath4ini);
            config.AppSettings.Settings.Add("help_file_en", System.IO.Path.Combine(InstDir, @"Help\SAEAUTSMSServiceEN.chm"));
            config.AppSettings.Settings.Add("help_file_sk", System.IO.Path.Combine(InstDir, @"Help\SAEAUTSMSServiceSK.chm"));
          
             // "1" selects English and "2" Slovak, while a missing or unknown value falls back to
             // English.
             switch (this.Context.Parameters["lang"])
             {
                  case "1":
                      { config.AppSettings.Settings.Add("Language", "English"); break; }
                  case "2":
                      { config.AppSettings.Settings.Add("Language", "Slovak"); break; }
                  default:
                      { config.AppSettings.Settings.Add("Language", "English"); break; }

            }

            // None of the appSettings changes reach the file until Save runs.
            config.Save();
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);

            string InstDir = this.Context.Parameters["targetdir"];

            if (Directory.Exists(InstDir))
            {
                // Directory.Delete throws if the log folder no longer exists.
                Directory.Delete(InstDir + @"\SMS Client\Log", true);
                File.Delete(InstDir + @"\SMS Client\SAEAUTSMSService.ini");
            }
        }
    }
}
