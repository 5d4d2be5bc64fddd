/*
 * Builds the AT command strings that the service writes to a GSM modem; each method only formats
 * text and sends nothing. Every command ends in a carriage return except SendSMS, whose text ends
 * with Ctrl-Z.
 */
using System;

namespace SMSService
{
	static class GSMModemCommands
	{
		public static string IsModemAvailable()
		{
			return "AT\r";
		}

		public static string Echo(bool turnOn)
		{
			if (turnOn)
				return "ATE1\r";
			return "ATE0\r";
		}

		public static string ModemReset()
		{
			return "ATZ\r";
		}

		public static string ReportMobileEquipementErrors(bool bEnable)
		{
			if (bEnable)
				return "AT+CMEE=1\r";
			return "AT+CMEE=0\r";
		}

		public static string IsPINCodeNeeded()
		{
			return "AT+CPIN?\r";
		}

		public static string SetPINCode(string code)
		{
			// The code is inserted as given, so "1234" yields "AT+CPIN=1234\r".
			return String.Format("AT+CPIN={0}\r", code);			
		}

		public static string SendSMS(int smsLength, string text)
		{
			// After the \r the modem takes body text, and the trailing 0x1A (Ctrl-Z) ends the
			// body. smsLength is inserted unchanged, so 12 gives "AT+CMGS=12\r" before the text.
			return String.Format("AT+CMGS={0}\r{1}\u001A", smsLength, text);			
		}

		public static string ReadSMS(int position)
		{
			return String.Format("AT+CMGR={0}\r", position);
		}

		public static string DeleteSMS(int position)
		{
			return String.Format("AT+CMGD={0}\r", position);
		}
	
		public static string SMSIndex()
		{
			return String.Format("AT+CMGL={0}\r", 4);
		}

		public static string PreferredMessageFormat(string SMSFormat)
		{			
			// SMSFormat is passed through unchanged as the CMGF value.
			return String.Format("AT+CMGF={0}\r", SMSFormat);
		}

		public static string IsServiceCenterAddressNeeded()
		{
			return "AT+CSCA?\r";
		}

		public static string SetServiceCenterAddress(string address)
		{
			return String.Format("AT+CSCA={0}\r", address);
		}
		
		public static string NetworkOperatorNameFormat()
		{
			return "AT+COPS=0,2\r";
		}
		
		public static string NetworkOperatorName()
		{
			return "AT+COPS?\r";
		}

		public static string ModemManufacturerIdentification()
		{
			return "AT+CGMI\r";
		}

		public static string ModemModelIdentification()
		{
			return "AT+CGMM\r";
		}

		public static string ModemIntensitySignal()
		{
			return "AT+CSQ\r";
		}
	}
}
