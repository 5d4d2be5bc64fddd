/*
 * Registers ASP.NET script maps for an IIS virtual directory during setup. Install reads the site
 * and virtual directory from the installer parameters, rejects a missing site, trims a leading
 * /LM/, then RegisterScriptMaps runs aspnet_regiis -s on the combined path.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Diagnostics;

namespace WebSMSClientClassLibrary
{
    [System.ComponentModel.RunInstaller(true)]
    public class ScriptMapInstaller : System.Configuration.Install.Installer
    {
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);

            string targetSite = Context.Parameters["targetsite"];
            string targetVDir = Context.Parameters["targetvdir"];
            
            if (targetSite == null)
                throw new System.Configuration.Install.InstallException("IIS Site name is not specified!");

            // A metabase path such as /LM/W3SVC/1 becomes W3SVC/1, which yields the argument
            // W3SVC/1/ROOT/vdir below.
            if (targetSite.StartsWith("/LM/"))
                targetSite = targetSite.Substring(4);

            RegisterScriptMaps(targetSite, targetVDir);
        }


        protected void RegisterScriptMaps(string targetSite , string targetVDir)
        {
            
            string sysRootFolder = Environment.GetEnvironmentVariable(@"SystemRoot");
            ProcessStartInfo p = new ProcessStartInfo();
            p.FileName = Path.Combine(sysRootFolder, @"Microsoft.NET\Framework\v2.0.50727\aspnet_regiis.exe");
            // Quotes are stripped so neither value can end the quoted argument early; a null vdir
            // formats as empty, giving -s "W3SVC/1/ROOT/".
            p.Arguments = string.Format("-s \"{0}/ROOT/{1}\"" , StripQuotes(targetSite) , StripQuotes(targetVDir));
            p.CreateNoWindow = true;
            p.UseShellExecute = false;

            // The process is started without waiting on it or reading its exit code, so Install
            // returns while aspnet_regiis may still be running.
            Process.Start(p);
        }

        private static string StripQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", string.Empty);
        }
    }
}
