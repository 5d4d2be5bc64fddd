/*
 * Encodes two SMS-SUBMIT cases and decodes two deliver messages and one status report, checking
 * each field. ServiceTests also feeds the Deliver constant into the modem's inbox.
 */
using NUnit.Framework;
using SMSService;

namespace SMSServer.Tests
{
	[TestFixture]
	public class PduSMSformatTests
	{
		public const string Deliver = "0791249130330300040C9124915021436500006221310102034" + "00AE8329BFD4697D9EC37";

		[Test]
		public void SevenBitTextIsPackedForAnInternationalNumber()
		{
			PduSMSformat pdu = new PduSMSformat();
			pdu.SenderNumber = "+421905123456";
			pdu.SMSText = "hellohello";
			// 22 is the octet count without the SMSC octet: the expected string has 46 hex digits,
			// which make 23 octets, minus one.
			Assert.AreEqual(22, pdu.ConvertToPDUFormat());
			Assert.AreEqual("0021000C912491502143650000" + "0AE8329BFD4697D9EC37", pdu.SMSTextInPDUFormat);
		}

		[Test]
		public void TextOutsideTheGsmAlphabetGoesAsUcs2ToANationalNumber()
		{
			PduSMSformat pdu = new PduSMSformat();
			pdu.SenderNumber = "0905123";
			// The last character is outside the GSM alphabet, so all six characters go as UCS-2:
			// 12 octets, written 0C.
			pdu.SMSText = "Ahoj \u010d";
			// 48 hex digits make 24 octets; minus the SMSC octet, that gives 23.
			Assert.AreEqual(23, pdu.ConvertToPDUFormat());
			Assert.AreEqual("0021000781905021F30008" + "0C00410068006F006A0020010D", pdu.SMSTextInPDUFormat);
		}

		[Test]
		public void DeliverIsDecodedFieldByField()
		{
			PduSMSformat pdu = new PduSMSformat();
			pdu.SMSTextInPDUFormat = Deliver;
			int type = pdu.ConvertToTextFormat();
			// A deliver must not come back as either status report value.
			Assert.AreNotEqual(2, type);
			Assert.AreNotEqual(6, type);
			Assert.AreEqual("+421903333000", pdu.ServiceCenterAddress);
			Assert.AreEqual("+421905123456", pdu.SenderNumber);
			Assert.AreEqual("2026-12-13 10:20:30", pdu.ServiceTimeStamp);
			Assert.AreEqual("hellohello", pdu.SMSText);
		}

		[Test]
		public void Ucs2DeliverWithAUserDataHeaderSkipsTheHeader()
		{
			PduSMSformat pdu = new PduSMSformat();
			// The first octet sets the user data header bit, so the header octets must be skipped
			// before the UCS-2 text.
			pdu.SMSTextInPDUFormat = "00440B912491502143F500086221310102034" + "00A050003010201" + "0041010D";
			pdu.ConvertToTextFormat();
			Assert.AreEqual("+42190512345", pdu.SenderNumber);
			Assert.AreEqual("A\u010d", pdu.SMSText);
		}

		[Test]
		public void StatusReportIsDecodedFieldByField()
		{
			PduSMSformat pdu = new PduSMSformat();
			pdu.SMSTextInPDUFormat = "07912491303303000605" + "0C91249150214365" + "62213101020340" + "62213101025340" + "00";
			// 6 is a status report whose first octet also has bit 2 set.
			Assert.AreEqual(6, pdu.ConvertToTextFormat());
			Assert.AreEqual(5, pdu.MessageReferenceNumber);
			Assert.AreEqual("+421905123456", pdu.SenderNumber);
			Assert.AreEqual("2026-12-13 10:20:30", pdu.ServiceTimeStamp);
			Assert.AreEqual("2026-12-13 10:20:35", pdu.DeliverServiceTimeStamp);
			Assert.AreEqual(0, pdu.SMSStatusReport);
			Assert.AreEqual("Short message received by the SME", pdu.SMSStatusReportDescription);
		}
	}
}
