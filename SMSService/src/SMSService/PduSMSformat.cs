/*
 * Converts between SMS text with phone numbers and the hex PDU strings exchanged with the modem.
 * ConvertToPDUFormat reads SenderNumber and SMSText and fills SMSTextInPDUFormat.
 * ConvertToTextFormat reads SMSTextInPDUFormat and fills the number, text, timestamp, reference
 * and status fields. Both share static helpers for septet packing, semi-octet swapping and hex
 * conversion. An instance keeps the fields of its last conversion, so reusing it can leave values
 * from an earlier message wherever the new one sets nothing.
 */
using System;
using System.Globalization;
using System.Text;

namespace SMSService
{
	/// <summary>
	/// SMS in PDU mode (GSM 03.40, alphabet after GSM 03.38): encodes an SMS-SUBMIT for AT+CMGS
	/// and decodes what AT+CMGR reads, an SMS-DELIVER or an SMS-STATUS-REPORT.
	/// </summary>
	public class PduSMSformat
	{
		// GSM 7-bit default alphabet; index is the septet value. 0x1B escapes to the extension
		// table below.
		private const string gsmAlphabet =
			"@\u00a3$\u00a5\u00e8\u00e9\u00f9\u00ec\u00f2\u00c7\n\u00d8\u00f8\r\u00c5\u00e5" +
			"\u0394_\u03a6\u0393\u039b\u03a9\u03a0\u03a8\u03a3\u0398\u039e\u001b\u00c6\u00e6\u00df\u00c9" +
			" !\"#\u00a4%&'()*+,-./0123456789:;<=>?" +
			"\u00a1ABCDEFGHIJKLMNOPQRSTUVWXYZ\u00c4\u00d6\u00d1\u00dc\u00a7" +
			"\u00bfabcdefghijklmnopqrstuvwxyz\u00e4\u00f6\u00f1\u00fc\u00e0";
		/// <summary>
		/// Characters reached through the 0x1B escape. Each sits at the same index as its code in
		/// gsmExtensionCodes, so the two strings must stay parallel.
		/// </summary>
		private const string gsmExtension = "\f^{}\\[~]|\u20ac";
		private const string gsmExtensionCodes = "\u000a\u0014\u0028\u0029\u002f\u003c\u003d\u003e\u0040\u0065";

		/// <summary>
		/// Used as the destination address when encoding. After decoding it holds the originating
		/// address of a deliver or the recipient address of a status report.
		/// </summary>
		private string senderNumber = string.Empty;
		private string smsText = string.Empty;
		private string smsTextInPDUFormat = string.Empty;
		private string serviceCenterAddress = string.Empty;
		private string serviceTimeStamp = string.Empty;
		private string deliverServiceTimeStamp = string.Empty;
		/// <summary>
		/// messageReferenceNumber and smsStatusReport are set only when a status report is decoded.
		/// </summary>
		private int messageReferenceNumber;
		private int smsStatusReport;

		public string SenderNumber { get { return senderNumber; } set { senderNumber = value; } }
		public string SMSText { get { return smsText; } set { smsText = value; } }
		public string SMSTextInPDUFormat { get { return smsTextInPDUFormat; } set { smsTextInPDUFormat = value; } }
		public string ServiceCenterAddress { get { return serviceCenterAddress; } }
		public string ServiceTimeStamp { get { return serviceTimeStamp; } }
		public string DeliverServiceTimeStamp { get { return deliverServiceTimeStamp; } }
		public int MessageReferenceNumber { get { return messageReferenceNumber; } }
		public int SMSStatusReport { get { return smsStatusReport; } }

		/// <summary>
		/// Builds the SMS-SUBMIT (status report requested) into SMSTextInPDUFormat, with SMSC length
		/// 00 so the modem uses its own SMS centre. Returns the TPDU length in octets for AT+CMGS.
		/// </summary>
		public int ConvertToPDUFormat()
		{
			// The leading 00 is the SMSC length octet. It is not part of the TPDU, which is why
			// the returned length leaves out one octet.
			StringBuilder pdu = new StringBuilder("00");
			pdu.Append("21");    // SMS-SUBMIT, status report requested, no validity period
			pdu.Append("00");    // message reference set by the modem
			string number = senderNumber.Trim();
			bool international = number.StartsWith("+");
			// Only the digits are sent; spaces and dashes of a written number are dropped.
			number = new string(Array.FindAll(number.ToCharArray(), char.IsDigit));
			// The address length counts digits after filtering, not octets: "+1 (234) 5" becomes
			// "12345", written as 05 with type 91.
			pdu.Append(number.Length.ToString("X2"));
			pdu.Append(international ? "91" : "81");
			pdu.Append(SwapSemiOctets(number));
			pdu.Append("00");    // protocol identifier
			// Null means some character has no GSM form. The whole text then goes as UCS-2, so one
			// such character switches all of it.
			byte[] septets = ToGsmSeptets(smsText);
			if (septets != null)
			{
				pdu.Append("00");
				// For the default alphabet the length is in septets, so an extension character
				// counts twice.
				pdu.Append(septets.Length.ToString("X2"));
				pdu.Append(ToHex(PackSeptets(septets)));
			}
			else
			{
				byte[] ucs2 = Encoding.BigEndianUnicode.GetBytes(smsText);
				pdu.Append("08");
				// For UCS-2 the length is in octets, two per UTF-16 unit.
				pdu.Append(ucs2.Length.ToString("X2"));
				pdu.Append(ToHex(ucs2));
			}
			smsTextInPDUFormat = pdu.ToString();
			// Example: the text "hi" to "123" gives 00 21 00 03 81 21F3 00 00 02 plus 2 packed
			// octets. That is 12 octets in all, so the call returns 11.
			return smsTextInPDUFormat.Length / 2 - 1;
		}

		/// <summary>
		/// Decodes SMSTextInPDUFormat. Returns the low three bits of the first TPDU octet: an
		/// SMS-STATUS-REPORT gives 2 or 6, an SMS-DELIVER 0 or 4.
		/// </summary>
		public int ConvertToTextFormat()
		{
			// FromHex throws on a non-hex pair, and a string too short for its fields throws when
			// a field is read past the end of the array.
			byte[] data = FromHex(smsTextInPDUFormat.Trim());
			int pos = 0;
			// The SMSC length counts octets including its type octet, which leaves (length-1)*2
			// digit slots: 07 means one type octet and 12 semi-octets.
			int smscLength = data[pos++];
			if (smscLength > 0)
				serviceCenterAddress = DecodeAddress(data, pos + 1, data[pos], (smscLength - 1) * 2);
			pos += smscLength;
			int firstOctet = data[pos++];
			int messageType = firstOctet & 0x03;
			// Types 1 and 3 are not decoded. Only the return value reflects them, and every field
			// keeps its earlier value.
			if (messageType == 2)
			{
				messageReferenceNumber = data[pos++];
				pos = ReadAddress(data, pos, out senderNumber);
				serviceTimeStamp = DecodeTimeStamp(data, pos);
				// A status report carries two 7-octet timestamps back to back, service centre time
				// then discharge time, and the status octet follows at pos + 14.
				deliverServiceTimeStamp = DecodeTimeStamp(data, pos + 7);
				smsStatusReport = data[pos + 14];
			}
			else if (messageType == 0)
			{
				pos = ReadAddress(data, pos, out senderNumber);
				pos++;    // protocol identifier
				int dcs = data[pos++];
				serviceTimeStamp = DecodeTimeStamp(data, pos);
				pos += 7;
				// Bit 0x40 of the first octet says that the user data begins with a header, which
				// DecodeUserData skips.
				smsText = DecodeUserData(data, pos, dcs, (firstOctet & 0x40) != 0);
			}
			// Bit 2 is kept in the result, which is why each message type has two possible values.
			return firstOctet & 0x07;
		}

		/// <summary>
		/// The meaning of the status report's TP-Status (GSM 03.40 9.2.3.15).
		/// </summary>
		public string SMSStatusReportDescription
		{
			get
			{
				// Exact codes are tried first. Any other value falls to the range checks below, so
				// for example 0x30 reads as a temporary error that is still being retried.
				switch (smsStatusReport)
				{
					case 0x00: return "Short message received by the SME";
					case 0x01: return "Short message forwarded by the SC to the SME but the SC is unable to confirm delivery";
					case 0x02: return "Short message replaced by the SC";
					case 0x20: case 0x60: return "Congestion";
					case 0x21: case 0x61: return "SME busy";
					case 0x22: case 0x62: return "No response from SME";
					case 0x23: case 0x63: return "Service rejected";
					case 0x24: case 0x44: case 0x64: return "Quality of service not available";
					case 0x25: case 0x65: return "Error in SME";
					case 0x40: return "Remote procedure error";
					case 0x41: return "Incompatible destination";
					case 0x42: return "Connection rejected by SME";
					case 0x43: return "Not obtainable";
					case 0x45: return "No interworking available";
					case 0x46: return "SM validity period expired";
					case 0x47: return "SM deleted by originating SME";
					case 0x48: return "SM deleted by SC administration";
					case 0x49: return "SM does not exist";
				}
				if (smsStatusReport < 0x20)
					return "Short message transaction completed";
				if (smsStatusReport < 0x40)
					return "Temporary error, SC still trying to transfer SM";
				if (smsStatusReport < 0x60)
					return "Permanent error, SC is not making any more transfer attempts";
				return "Temporary error, SC is not making any more transfer attempts";
			}
		}

		private static int ReadAddress(byte[] data, int pos, out string address)
		{
			// Returns the position after the address: one length octet, one type octet and
			// (digits+1)/2 digit octets. So 11 digits take 6 octets, and the whole field takes 8.
			int digits = data[pos];
			address = DecodeAddress(data, pos + 2, data[pos + 1], digits);
			return pos + 2 + (digits + 1) / 2;
		}

		private static string DecodeAddress(byte[] data, int pos, int type, int digits)
		{
			// For alphanumeric senders the length still counts semi-octets, so digits*4/7 gives
			// the septet count: 14 semi-octets hold 8 septets.
			if ((type & 0x70) == 0x50)    // alphanumeric, 7-bit packed
				return FromGsmSeptets(UnpackSeptets(data, pos, digits * 4 / 7));
			StringBuilder number = new StringBuilder((type & 0x70) == 0x10 ? "+" : "");
			for (int i = 0; i < digits; i++)
			{
				// Digits are stored low nibble first. A 0xF nibble pads an odd count and ends the
				// number.
				int semiOctet = i % 2 == 0 ? data[pos + i / 2] & 0x0F : data[pos + i / 2] >> 4;
				if (semiOctet == 0x0F)
					break;
				number.Append("0123456789*#abc"[semiOctet]);
			}
			return number.ToString();
		}

		private static string DecodeTimeStamp(byte[] data, int pos)
		{
			int[] v = new int[6];
			for (int i = 0; i < 6; i++)
				v[i] = (data[pos + i] & 0x0F) * 10 + (data[pos + i] >> 4);
			// The year is taken as 2000 plus the two digits, and the seventh octet, the time zone,
			// is not read.
			return string.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}", 2000 + v[0], v[1], v[2], v[3], v[4], v[5]);
		}

		private static string DecodeUserData(byte[] data, int pos, int dcs, bool header)
		{
			int length = data[pos++];
			// The header length octet plus the header itself: a UDHL of 5 gives 6 octets.
			int headerOctets = header ? data[pos] + 1 : 0;
			// Coding group 00xx takes bits 2-3, group 1111 only bit 2, and group 1110 means UCS-2.
			// Anything else is taken as the default alphabet. Below, 0 is read as GSM 7-bit, 2 as
			// UCS-2 and any other value as ISO-8859-1.
			int alphabet = (dcs & 0xC0) == 0 ? (dcs >> 2) & 0x03 : (dcs & 0xF0) == 0xF0 ? (dcs >> 2) & 0x01 : (dcs & 0xF0) == 0xE0 ? 2 : 0;
			if (alphabet == 0)
			{
				// For 7-bit data the UDL counts septets, header included.
				byte[] septets = UnpackSeptets(data, pos, length);
				// The header is padded to a septet boundary: 6 header octets are 48 bits, which
				// round up to 7 septets.
				int skip = (headerOctets * 8 + 6) / 7;
				byte[] text = new byte[septets.Length - skip];
				Array.Copy(septets, skip, text, 0, text.Length);
				return FromGsmSeptets(text);
			}
			if (alphabet == 2)
				return Encoding.BigEndianUnicode.GetString(data, pos + headerOctets, length - headerOctets);
			return Encoding.GetEncoding("iso-8859-1").GetString(data, pos + headerOctets, length - headerOctets);
		}

		/// <summary>
		/// The text as GSM default alphabet septets, or null when it holds a character outside it.
		/// </summary>
		private static byte[] ToGsmSeptets(string text)
		{
			System.Collections.Generic.List<byte> septets = new System.Collections.Generic.List<byte>();
			foreach (char c in text)
			{
				int index = gsmAlphabet.IndexOf(c);
				// A literal escape character in the text is not matched in the main table, and it
				// is not in the extension table either, so it sends the text to UCS-2.
				if (index > -1 && c != '\u001b')
					septets.Add((byte)index);
				else if ((index = gsmExtension.IndexOf(c)) > -1)
				{
					septets.Add(0x1B);
					// An extension character becomes two septets: the escape and then its code.
					septets.Add((byte)gsmExtensionCodes[index]);
				}
				else
					return null;
			}
			return septets.ToArray();
		}

		private static string FromGsmSeptets(byte[] septets)
		{
			StringBuilder text = new StringBuilder();
			for (int i = 0; i < septets.Length; i++)
			{
				// A lone 0x1B at the end is looked up in the main table, and an escape followed by
				// an unknown code becomes a space.
				if (septets[i] == 0x1B && i + 1 < septets.Length)
				{
					int index = gsmExtensionCodes.IndexOf((char)septets[++i]);
					text.Append(index > -1 ? gsmExtension[index] : ' ');
				}
				else
					text.Append(gsmAlphabet[septets[i]]);
			}
			return text.ToString();
		}

		private static byte[] PackSeptets(byte[] septets)
		{
			// The size is n*7/8 rounded up: 10 septets need 9 octets.
			byte[] packed = new byte[(septets.Length * 7 + 7) / 8];
			for (int i = 0; i < septets.Length; i++)
			{
				int bit = i * 7;
				packed[bit / 8] |= (byte)(septets[i] << (bit % 8));
				// A septet fits in its octet only when it starts at bit 0 or 1; otherwise its top
				// bits spill into the next octet. Example: 'h' 0x68 then 'e' 0x65 give E8 (0x68
				// with the low bit of 0x65 shifted to the top) and then 32 (0x65 >> 1).
				if (bit % 8 > 1)
					packed[bit / 8 + 1] |= (byte)(septets[i] >> (8 - bit % 8));
			}
			return packed;
		}

		private static byte[] UnpackSeptets(byte[] data, int pos, int count)
		{
			byte[] septets = new byte[count];
			for (int i = 0; i < count; i++)
			{
				int bit = i * 7;
				int value = data[pos + bit / 8] >> (bit % 8);
				// This is the same rule as in packing: the next octet is read only when the septet
				// crosses the boundary.
				if (bit % 8 > 1)
					value |= data[pos + bit / 8 + 1] << (8 - bit % 8);
				septets[i] = (byte)(value & 0x7F);
			}
			return septets;
		}

		private static string SwapSemiOctets(string digits)
		{
			// An odd digit count is padded with F, then each pair is swapped, so "0905123" becomes
			// "905021F3".
			if (digits.Length % 2 == 1)
				digits += "F";
			StringBuilder swapped = new StringBuilder();
			for (int i = 0; i < digits.Length; i += 2)
				swapped.Append(digits[i + 1]).Append(digits[i]);
			return swapped.ToString();
		}

		private static string ToHex(byte[] data)
		{
			// BitConverter gives dash-separated uppercase pairs, and removing the dashes leaves
			// plain hex.
			return BitConverter.ToString(data).Replace("-", "");
		}

		private static byte[] FromHex(string hex)
		{
			// A trailing odd character is ignored.
			byte[] data = new byte[hex.Length / 2];
			for (int i = 0; i < data.Length; i++)
				data[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
			return data;
		}
	}
}
