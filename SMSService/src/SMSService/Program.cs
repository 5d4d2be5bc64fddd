/*
 * Entry point that runs one Service1 as a Windows service through ServiceBase.Run.
 */
using System.ServiceProcess;

namespace SMSService
{
	internal static class Program
	{
		static void Main()
		{
			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[]
			{
				new Service1()
			};
			ServiceBase.Run(ServicesToRun);
		}
	}
}
