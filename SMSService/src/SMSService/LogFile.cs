/*
 * Writes a rotating text log for the service and mirrors selected events to the Windows event log
 * through Service1.WriteToEventLog. LoadAllSettings must run first: it stores the IniFile, reads
 * the file count, size limit and last file name, and builds the logMode bitmask that AddLog
 * consults. AddLog holds the cs lock while it re-reads the mask, reopens the stored file or starts
 * a new one under a Log folder beside the assembly, writes one entry and flushes. Starting a new
 * file prunes the oldest .log files, records the new name back in the ini file and writes a system
 * and product header.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using SMSConfigurator;

namespace SMSService
{
	/// <summary>
	/// Flags combine by OR. logOn marks logging as enabled, and always has every bit set, so it
	/// passes the category test whenever logging is on.
	/// </summary>
	public enum LogEvents : uint
	{
		logOff      = 0x00000000, /* log off */
		logOn       = 0x80000000, /* log on */
		error       = 0x00000001, /* errors */
		warning     = 0x00000002, /* warning messages */
		normal      = 0x00000004, /* normal messages */
		sendSMS     = 0x00000008, /* send SMS */
		receiveSMS  = 0x00000010, /* receive SMS */
		modemCommands = 0x00000020, /* modem commands */
		always      = 0xFFFFFFFF  /* always */
	}

	public class LogFile
	{
		/// <summary>
		/// Lock shared by AddLog and Close so that opening, rotating, writing and closing swLog do
		/// not interleave between threads.
		/// </summary>
		private static object cs = new object();
		private static LogEvents logMode = LogEvents.logOff;
		private static string fileName;
		/// <summary>
		/// Size limit in megabytes, converted to bytes by isFileSizeLarge.
		/// </summary>
		private static int fileSize;
		/// <summary>
		/// Number of .log files the Log folder is pruned toward by deleteOldFiles.
		/// </summary>
		private static int filesCount;
		private static IniFile iniFile = null;
		private static StreamWriter swLog = null;
		private static string currentDirectory;

		public static void LoadAllSettings(IniFile settings)
		{
			iniFile = settings;
			// Missing keys fall back to 5 files of 5 MB and an empty name. An empty name makes
			// AddLog skip reopening and start a new file.
			filesCount = Convert.ToInt32(iniFile.ReadValue("LOG SETTINGS", "NrOfFiles", "5"));
			fileSize = Convert.ToInt32(iniFile.ReadValue("LOG SETTINGS", "FileSize", "5"));
			fileName = iniFile.ReadValue("LOG SETTINGS", "FileName", "");
			LoadLogMode();
			currentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		}

		protected static void LoadLogMode()
		{
			// Missing keys turn on logging, errors and sent and received SMS, and leave warning,
			// normal and modem-command entries off. Text other than true or false makes
			// Convert.ToBoolean throw, which also propagates out of AddLog.
			bool Log = Convert.ToBoolean(iniFile.ReadValue("LOG SETTINGS", "LogON", Boolean.TrueString));
			bool error = Convert.ToBoolean(iniFile.ReadValue("LOG SETTINGS", "ErrorMsg", Boolean.TrueString));
			bool warning = Convert.ToBoolean(iniFile .ReadValue("LOG SETTINGS", "WarningMsg", Boolean.FalseString));
			bool normal = Convert.ToBoolean(iniFile.ReadValue("LOG SETTINGS", "NormalMsg", Boolean.FalseString));
			bool sendSMS = Convert.ToBoolean(iniFile.ReadValue("LOG SETTINGS", "SendSMS", Boolean.TrueString));
			bool receiveSMS = Convert.ToBoolean(iniFile.ReadValue("LOG SETTINGS", "ReadSMS", Boolean.TrueString));
			bool modemCommand = Convert.ToBoolean(iniFile.ReadValue("LOG SETTINGS", "ModemCommand", Boolean.FalseString));
			// The mask is rebuilt from logOff on each call, so a category switched off in the
			// settings is cleared. With LogON false it stays logOff. Example: LogON, ErrorMsg and
			// SendSMS true and the rest false gives 0x80000009.
			logMode = LogEvents.logOff;
			if (Log)
			{
				logMode |= LogEvents.logOn;
				if (error) logMode |= LogEvents.error;
				if (warning) logMode |= LogEvents.warning;
				if (normal) logMode |= LogEvents.normal;
				if (sendSMS) logMode |= LogEvents.sendSMS;
				if (receiveSMS) logMode |= LogEvents.receiveSMS;
				if (modemCommand) logMode |= LogEvents.modemCommands;
			}
		}

		public static void Close()
		{
			// swLog is cleared even when Close throws, so the next AddLog reopens the file named
			// in fileName instead of reusing that writer.
			lock (cs)
			{
				try
				{
					if (swLog != null)
					{
						swLog.Close();
					}
				}
				catch (Exception e)
				{
					Service1.WriteToEventLog("Close log file: " + e.Message, EventLogEntryType.Error);
				}
				swLog = null;
			}
		}

		public static bool AddLog(string msg, LogEvents logEvent)
		{
			// maybe it's too much to write for every error in the application
			// an entry in Windows log too.
			switch(logEvent)
			{
				// The switch matches exact values, so combined flags, normal and modemCommands
				// reach only the file. This mirroring happens before the mask check, even when
				// file logging is off.
				case LogEvents.error:
					Service1.WriteToEventLog(msg, EventLogEntryType.Error);
					break;
				case LogEvents.warning:
					Service1.WriteToEventLog(msg, EventLogEntryType.Warning);
					break;
				case LogEvents.sendSMS :
				case LogEvents.receiveSMS:
				case LogEvents.always:
					Service1.WriteToEventLog(msg, EventLogEntryType.Information);
					break;
			}

			// write entry in Log file
			lock (cs)
			{
				// Re-reading the flags on each call, inside the lock, lets any change returned by
				// iniFile.ReadValue apply to the very next entry.
				LoadLogMode();
				if (!isEnabledLogMode(logEvent))
				    return false;
				// Only the first write after start-up or Close reopens the stored file, and names
				// of one character or less count as absent.
				if (swLog == null && fileName.Length > 1) 
					openLastLogFile();
				// A failed reopen or a file past the size limit both lead to a fresh file; if that
				// also fails, the entry is dropped.
				if (swLog == null || isFileSizeLarge()) 
					createNewLogFile();
				if (swLog == null)
					return false;
				// Line breaks become spaces so each message stays on the single line after its
				// type label.
				msg = msg.Replace("\r", " ");
				msg = msg.Replace("\n", " ");
				// Entry layout: a blank line, "Log Entry : " with time and date, "type: message",
				// then a dashed separator.
				swLog.Write("\r\nLog Entry : ");
				swLog.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
				swLog.WriteLine("{0}: {1}", getLogType(logEvent), msg);
				swLog.WriteLine("-------------------------------");
				// Update the underlaying file.
				swLog.Flush();
			}
			return true;
		}

		/******* PRIVATE FUNCTION *******/
		protected static bool openLastLogFile()
		{
			// Any open writer is closed first so that only one StreamWriter from this class holds
			// a log file.
			if (swLog != null)
			{
				swLog.Close();
				swLog = null;
			}
			// Appends to the file, creating it if absent. Failures go to the event log and return
			// false, so that AddLog starts a new file.
			try
			{
				swLog = new StreamWriter(fileName, true);
			}
			catch (Exception e)
			{
				Service1.WriteToEventLog("OpenLastLogFile: " + e.Message, EventLogEntryType.Error);
			}
			if (swLog != null)
				return true; // log file is OK; we can continue work
			return false;
		}

		/// <summary>
		/// Instance property, unlike the static ones below, so it needs a LogFile object. An empty
		/// or absent title falls back to the assembly's file name without extension.
		/// </summary>
		protected internal string AssemblyTitle
		{
			get
			{
				object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
				if (attributes.Length > 0)
				{
					AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
					if (titleAttribute.Title != "")
					{
						return titleAttribute.Title;
					}
				}
				return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
			}
		}

		/// <summary>
		/// This and the attribute readers below return an empty string when the attribute is
		/// absent; writeSystemInfo prints them in the header.
		/// </summary>
		protected static string AssemblyDescription
		{
			get
			{
				object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
				if (attributes.Length == 0)
				{
					return "";
				}
				return ((AssemblyDescriptionAttribute)attributes[0]).Description;
			}
		}
		
		protected static string AssemblyProduct
		{
			get
			{
				object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
				if (attributes.Length == 0)
				{
					return "";
				}
				return ((AssemblyProductAttribute)attributes[0]).Product;
			}
		}
		
		protected static string AssemblyCopyright
		{
			get
			{
				object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
				if (attributes.Length == 0)
				{
					return "";
				}
				return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
			}
		}
		
		protected static string AssemblyCompany
		{
			get
			{
				object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
				if (attributes.Length == 0)
				{
					return "";
				}
				return ((AssemblyCompanyAttribute)attributes[0]).Company;
			}
		}
		
		public static string AssemblyVersion
		{
			get
			{
				return String.Format("{0}.{1}.{2} Build: {3}",
					Assembly.GetExecutingAssembly().GetName().Version.Major,
					Assembly.GetExecutingAssembly().GetName().Version.Minor,
					Assembly.GetExecutingAssembly().GetName().Version.Build,
					Assembly.GetExecutingAssembly().GetName().Version.Revision
					);
			}
		}

		/// <summary>
		/// Matches single flags only, so always or a combined value gets the generic "Message"
		/// label.
		/// </summary>
		private static string getLogType(LogEvents logEvent)
		{
			switch(logEvent)
			{
				case LogEvents.error: return "Error message";
				case LogEvents.normal: return "Normal message";
				case LogEvents.warning: return "Warning message";
				case LogEvents.modemCommands: return "Command";
				case LogEvents.sendSMS: return "Send SMS";
				case LogEvents.receiveSMS: return "Receive SMS";
				default: return "Message";
			}
		}

		/// <summary>
		/// Header written at the top of each new file. It returns false only when no writer is
		/// open.
		/// </summary>
		private static bool writeSystemInfo()
		{
			if (swLog == null) 
				return false;
			swLog.WriteLine("-------------------------------------------------------------------------------");
			swLog.WriteLine("SYSTEM INFORMATION");
			swLog.WriteLine("-------------------------------------------------------------------------------");
			swLog.WriteLine("\tUser name     : {0}", System.Environment.UserName);
			swLog.WriteLine("\tMachine name  : {0}", System.Environment.MachineName);
			swLog.WriteLine("\tDomain name   : {0}", System.Environment.UserDomainName);
			swLog.WriteLine("\tOS Version    : {0}", System.Environment.OSVersion.ToString());
			swLog.WriteLine("-------------------------------------------------------------------------------");
			swLog.WriteLine("PRODUCT INFORMATION");
			swLog.WriteLine("-------------------------------------------------------------------------------");
			swLog.WriteLine("\tName          : {0}", AssemblyProduct);
			swLog.WriteLine("\tCompany       : {0}", AssemblyCompany);
			swLog.WriteLine("\tCopyright     : {0}", AssemblyCopyright);
			swLog.WriteLine("\tVersion       : {0}", LogFile.AssemblyVersion);
			swLog.WriteLine("\tDescription   : {0}", AssemblyDescription);
			swLog.WriteLine("-------------------------------------------------------------------------------");
			swLog.Flush();
			return true;
		}
		
		/// <summary>
		/// Exceptions at any step are reported to the event log and give false. A failure before
		/// CreateText leaves swLog null, so AddLog drops the entry.
		/// </summary>
		private static bool createNewLogFile()
		{
			try
			{
				if (swLog != null)
				{
					swLog.Close();
					swLog = null;
				}

				// create Log dir for new file log
				string newDirLog = Path.Combine(currentDirectory, "Log");
				if (!Directory.Exists(newDirLog))
				{
					Directory.CreateDirectory(newDirLog);
				}
				// Pruning runs before the new file exists, so when it succeeds with a positive
				// filesCount, at most filesCount .log files remain afterwards.
				deleteOldFiles(newDirLog, "*.log");
				// create a unique file name
				fileName = Path.Combine(newDirLog, Path.ChangeExtension(Path.GetRandomFileName(), "log"));
				// save file name in the ini file:
				if (iniFile != null)
				{
					// LoadAllSettings reads this key back, so a later start can append to this
					// file through openLastLogFile.
					iniFile.WriteValue("LOG SETTINGS", "FileName", fileName);
				}
				// create file log and add text:
				FileInfo file = new FileInfo(fileName);
				swLog = file.CreateText();
				return writeSystemInfo();
			}
			catch (Exception e)
			{
				Service1.WriteToEventLog("CreateNewLogFile: " + e.Message, EventLogEntryType.Error);
			}
			return false;
		}
		
		/// <summary>
		/// Example: with logMode 0x80000009, error (0x1) passes and warning (0x2) fails, while
		/// always passes because its bits overlap logOn.
		/// </summary>
		private static bool isEnabledLogMode(LogEvents logEvent)
		{
			// check if log is on
			if (logMode == LogEvents.logOff) 
				return false;
			// check if log type is on
			if ((logMode & logEvent) == 0)
				return false;
			return true;
		}
		
		private static bool isFileSizeLarge()
		{
			FileInfo file = new FileInfo(fileName);
			// Example: fileSize 5 gives a limit of 5242880 bytes. Each entry is flushed, so the
			// length on disk counts all earlier entries.
			if (file.Length > (fileSize*1048576)) // to MB size
				return true;
			return false;
		}
				
		private static void deleteOldFiles(string directoryPath, string extensionFiles)
		{
			try
			{
				FileInfo[] files;
				// count log files; if count is not less than nrOfFilesSetting then delete
				// the oldest file
				while (true)
				{
					// Each pass re-lists the folder and deletes the file with the earliest
					// CreationTime until fewer than filesCount remain. Example: filesCount 5 with
					// 6 files deletes two, leaving 4 for the new file. A null from getFiles throws
					// inside the try and is reported to the event log.
					files = getFiles(directoryPath, extensionFiles);
					if (filesCount > files.Length)
						break;
					DateTime dateOfFile = DateTime.MaxValue;
					FileInfo fi = null;
					// find a oldest file
					foreach (FileInfo file in files)
					{
						if (DateTime.Compare(dateOfFile, file.CreationTime) > 0)
						{
							dateOfFile = file.CreationTime;
							fi = file;
						}
					}
					// Ends the loop once the folder is empty, which is how it stops when
					// filesCount is zero or negative.
					if (fi == null)
						break;
					// delete the oldest file
					fi.Delete();
				}
			}
			catch (Exception e)
			{
				Service1.WriteToEventLog("deleteOldFiles: "+e.Message, EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// Returns null on any failure, such as a missing or inaccessible directory.
		/// </summary>
		private static FileInfo[] getFiles(string directoryPath, string extensionFiles)
		{
			try
			{
				DirectoryInfo dir = new DirectoryInfo(directoryPath);
				return dir.GetFiles(extensionFiles);
			}
			catch (Exception )
			{
			}
			return null;
		}
	}
}
