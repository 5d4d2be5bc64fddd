using System;

namespace SMSConfigurator
{
	/// <summary>
	/// Summary description for ApplicationMessages.
	/// </summary>
	internal static class ApplicationMessages
	{
		/// <summary>
		/// Members of these enums take implicit values from 0, so ProtectionError and
		/// OpenSerialPort are both 0. The enum type tells codes apart, and reordering shifts the
		/// numbers.
		/// </summary>
		public enum ApplicationError  
		{        
			ProtectionError,	// error type
			DatabasePathError, 
			DatabaseNameError,
			PINCodeError,
			ServiceCenterAddressError,	
			UnspecifiedError
		}
		public enum SerialPortError 
        { 
			OpenSerialPort,		// error type
			WriteToSerialPort,
			ReadFromSerialPort,
			ClosePort,
			UnspecifiedError
        }

		public enum OpenSerialPortError //of  SerialPortError error types
		{ 
			InvalidOperationException,
			ArgumentOutOfRangeException,
			ArgumentException,
			IOException,
			UnauthorizedAccessException
		}
		public enum WriteToSerialPortError //of SerialPortError error types
		{ 
			ArgumentNullException,
			InvalidOperationException,
		    TimeoutException
		}

		public enum ReadFromSerialPortError //of SerialPortError error types
		{
			InvalidOperationException,
			TimeoutException
		}

		
		public enum GSMModemError //of SerialPortError and ApplicationError error types
		{ 
			NoModemAvailable,       
			InitModemError,
			PINCodeError,
			ServiceCenterAddressError,	
			SendSMSError,
			UnspecifiedError
		}

		/// <summary>
		/// Consecutive top-level codes: 0xA000 is 40960, so GSMModemError is 40961 and
		/// ApplicationError is 40962.
		/// </summary>
		public enum ErrorCodes {	//Error enumeration
			SerialPortError = 0xA000,
			GSMModemError = 0xA001,
            ApplicationError = 0xA002
        }

	}
}
