/*
 * Defines numeric error codes: a top-level category enum plus one detail enum per category. It
 * holds only constants and no methods.
 */
using System;

namespace SMSConfigurator
{
	static class ApplicationMessages
	{
		public enum ErrorCodes : int
		{
			/// <summary>
			/// Later members count up from here, so GSMModemError is 0xA001 and ApplicationError is
			/// 0xA002.
			/// </summary>
			SerialPortError = 0xA000,
			GSMModemError,
			ApplicationError
		}

		// status for Serial Port functions
		public enum SerialPortError : int
		{
			OpenSerialPort,
			WriteToSerialPort,
			ReadFromSerialPort,
			ClosePort,
			UnspecifiedError
		}

		/// <summary>
		/// Members name the exceptions a port open can raise. Like the other detail enums here,
		/// values start at zero.
		/// </summary>
		public enum OpenSerialPortError : int
		{
			InvalidOperationException,
			ArgumentOutOfRangeException,
			ArgumentException,
			IOException,
			UnauthorizedAccessException
		}

		public enum WriteToSerialPortError : int
		{
			ArgumentNullException,
			InvalidOperationException,
			TimeoutException
		}

		public enum ReadFromSerialPortError : int
		{
			InvalidOperationException,
			TimeoutException
		}

		// status for GSM Modem
		public enum GSMModemError : int
		{
			NoModemAvailable,
			InitModemError,
			PINCodeError,
			ServiceCenterAddressError,
			SendSMSError,
			UnspecifiedError
		}

		public enum ApplicationError : int
		{
			ProtectionError,
			DatabasePathError,
			DatabaseNameError,
			PINCodeError,
			ServiceCenterAddressError,
			UnspecifiedError
		}
	}
}
