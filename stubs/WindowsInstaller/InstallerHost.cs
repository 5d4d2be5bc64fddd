// Stand-in for the Windows Installer host that runs a setup's custom actions: loads an installer
// assembly, creates each [RunInstaller(true)] class, puts each /name=value argument into
// Context.Parameters and calls Install with a new state dictionary, or Uninstall with /u.
// Usage: mono InstallerHost.exe <assembly> [/u] [/name=value ...]
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace WindowsInstaller
{
	public static class InstallerHost
	{
		public static int Main(string[] args)
		{
			try
			{
				Assembly assembly = Assembly.LoadFrom(args[0]);
				bool uninstall = false;
				InstallContext context = new InstallContext();
				for (int i = 1; i < args.Length; i++)
				{
					int index = args[i].IndexOf('=');
					if (args[i] == "/u")
						uninstall = true;
					else if (args[i].StartsWith("/") && index > 1)
						context.Parameters[args[i].Substring(1, index - 1)] = args[i].Substring(index + 1);
				}
				foreach (Type type in assembly.GetTypes())
				{
					RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
					if (run == null || !run.RunInstaller)
						continue;
					Installer installer = (Installer)Activator.CreateInstance(type);
					installer.Context = context;
					if (uninstall)
						installer.Uninstall(new Hashtable());
					else
						installer.Install(new Hashtable());
				}
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
		}
	}
}
