using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace SMSService
{
	/// <summary>
	/// The Windows service: OnStart starts the SMS server and runs its loop on its own thread,
	/// OnStop ends the loop and stops the server.
	/// </summary>
	public class Service1 : ServiceBase
	{
		private GSMModem gsmModem;

		public Service1()
		{
			this.ServiceName = "SMSService";
		}

		protected override void OnStart(string[] args)
		{
			gsmModem = new GSMModem();
			if (!gsmModem.StartSMSServer())
				throw new System.InvalidOperationException("SMS server start failed");
			Thread thread = new Thread(new ThreadStart(delegate { gsmModem.RunSMSServer(); }));
			thread.IsBackground = true;
			thread.Start();
		}

		protected override void OnStop()
		{
			if (gsmModem == null)
				return;
			gsmModem.CloseMainThread = true;
			gsmModem.StopSMSServer();
		}

		public static void WriteToEventLog(string message, EventLogEntryType type)
		{
			EventLog.WriteEntry("SMSService", message, type);
		}
	}
}
