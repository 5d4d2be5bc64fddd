/*
 * Runs an SMS gateway over a GSM modem on a serial port, backed by an OLE DB database.
 * StartSMSServer loads INI settings, checks the database, opens the port and initialises the
 * modem. RunSMSServer then loops: it sends queued group and single messages, stores received
 * messages and delivery reports, and purges old rows. Database helpers open one shared
 * OleDbConnection and close it in finally. Modem helpers share one SerialPort and the modemAnswer
 * buffer, so these calls must run one at a time. Every modem exchange goes through
 * SendATCommandAndReceiveAnswer, which writes a command and collects the reply through
 * ReadModemAnswer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Data.OleDb;
using System.Globalization;
using System.Threading;
using System.Collections;
using System.Reflection;
using System.Configuration;
using System.Diagnostics;
using SMSService.Properties;
using SMSConfigurator;

namespace SMSService
{
    /// <summary>
    /// Holds the modem port, the database connection and the settings read from the INI file.
    /// StartSMSServer must succeed before RunSMSServer has a protection object, loaded settings and
    /// an open port to work with.
    /// </summary>
    public class GSMModem
    {
        /// <summary>
        /// One GroupSMSList row as read by GetAllGroupSMS. groupID comes either from a numeric
        /// prefix of the text or from recGroupID, and smsText is the text without that prefix.
        /// </summary>
        internal struct GroupSMSStruct
        {
            public int ID;
            public int groupID;
            public string smsText;
            public string timestamp; // cas naplanovaneho odoslania
        }

        /// <summary>
        /// One SimpleSMSList row. SendAllCustomSMS sends smsText to senderPhone and records
        /// computerName with the send state.
        /// </summary>
        internal struct CustomSMSStruct
        {
            public int ID;
            public string senderPhone;  // phone number or computer address (host name)
            public string smsText;     // content of the sms
            public string computerName;  // name of the computer or device (usable for signing
            public string timeStamp;     // cas naplanovaneho odoslania
        }

        /// <summary>
        /// One state row written after a send attempt. smsState is 0 when SendSMS returned a
        /// message reference and 1 when it returned -1. messageReference holds the returned number
        /// as text, so a failed send stores "-1".
        /// </summary>
        internal struct SMSStateStruct
        {
            public int recordID;   // ID zaznamu v GroupSMSList, SimpleSMSList
            public string phoneNumberOrComputerName;
            public int smsState;
            public string timestamp;     // cas odoslania
            /// <summary>
            /// Later matched by WriteSMSDeliveryStatus against the reference number carried in an
            /// incoming status report.
            /// </summary>
            public string messageReference;
        }

        /// <summary>
        /// Recipient row from RecipientList, joined through RecipientGroupRelations. phoneNumber is
        /// stored after GetRecipientsInGroup strips parentheses and edge characters.
        /// </summary>
        internal struct RecipientData
        {
            public int ID;
            public string name;
            public string surname;
            public string phoneNumber;
            public string description;
        }


        /// <summary>
        /// Filled by ReadSMS from the decoded PDU. smsType decides whether ReadAllReceivedSMS
        /// stores the message as received or as a delivery report. messageReferenceNumber links a
        /// report to the state row of the sent message.
        /// </summary>
        public struct ReceivedSMSStruct
        {
            public int ID;
            public int smsType;
            public string senderPhoneNumber;
            public string timeStamp;
            public string smsText;
            public int messageReferenceNumber;
            public string serviceCenterAddress;
            public string serviceCenterTimestamp;
            public int receivedSMSStatus;
            public string smsStatusDescription;
        }


        /// <summary>
        /// Pairs a state row ID with the ID of the list row it belongs to, so the cleanup methods
        /// can delete both rows.
        /// </summary>
        public struct RemoveSMSStruct
        {
            public int statusID;   
            public int sentID;
        }

        #region *** Methods ***
        /// <summary>
        /// Written only by ReadModemAnswer and consumed right after it by
        /// SendATCommandAndReceiveAnswer. Two modem exchanges must not overlap, or one reply would
        /// overwrite the other.
        /// </summary>
        private string modemAnswer;
        /// <summary>
        /// Becomes true only when InitGSMModem succeeds inside StartSMSServer, and StopSMSServer
        /// clears it. The send and read loops check it before each message.
        /// </summary>
        private bool smsServerRun;
        /// <summary>
        /// OLE DB connection string of the form "Provider=...; Data Source='name'". LoadSettings
        /// and initDatabaseConnection both build it from the same INI keys.
        /// </summary>
        private string databasePath;
        /// <summary>
        /// Created once by LoadSettings and read again by initDatabaseConnection and by each
        /// cleanup method, so LoadSettings must run before any of them.
        /// </summary>
        private SMSConfigurator.IniFile iniFile;
        /// <summary>
        /// LoadSettings requires both values to be non-empty. PINCode is sent only when the SIM
        /// reports that it needs its PIN. ServiceCenterAddress is written only when querying the
        /// modem's address returns an error.
        /// </summary>
        private string PINCode;
        private string ServiceCenterAddress;
        /// <summary>
        /// Created once in StartSMSServer. RunSMSServer pings it at the start of each pass and
        /// stops when the ping throws.
        /// </summary>
        private ProSrvLib.ProtectionClass protection;

        /// <summary>
        /// Pulls the numeric code out of a +CME or +CMS error reply and logs its description.
        /// Example: "+CMS ERROR: 500\r" is cut to the text after "+CM", then after its first ":",
        /// giving " 500\r". Trimming spaces, CR and LF leaves "500", so CMS code 500 is logged. A
        /// reply with no "+CM" logs nothing.
        /// </summary>
        public void ShowLastError(string errorString)
        {
            int index = errorString.IndexOf("+CM");
            if (index < 0)
                return;
            string error = errorString.Remove(0, index);
            index = error.IndexOf(":");
            error = error.Remove(0, index + 1);
            char[] charsToTrim = { ' ', '\r', '\n' };
            error = error.Trim(charsToTrim);
            int number = Convert.ToInt32(error);

            // The two tests are independent; a reply holding both markers would log the same
            // number twice, once per table.
            if (errorString.IndexOf("+CME ERROR:") > -1)
            {
                LogFile.AddLog(string.Format("CME Error {0}: {1}", number, GetCMEErrorDescription(number)), LogEvents.error);
            }

            if ((errorString.IndexOf("+CMS ERROR:")) > -1)
            {
                LogFile.AddLog(string.Format("CMS Error {0}: {1}", number, GetCMSErrorDescription(number)), LogEvents.error);
            }
        }

        /// <summary>
        /// Vrati anglicky chybovy popis podla kodu CMS chyby 
        /// </summary>
        protected string GetCMSErrorDescription(int errorCode)
        {
            // Maps a +CMS ERROR code to a Resources string, which follows the thread's UI culture
            // set from the Language setting. A code with no case, such as 2 or 400, gives the
            // generic unknown text.
            switch (errorCode)
            {
                case 1:		// Unassigned (unallocated) number
                    return Resources.error_cms_1;
                case 8:		// Operator determined barring
                    return Resources.error_cms_8;
                case 10:	// Call barred
                    return Resources.error_cms_10;

                case 21:	// Short message transfer rejected
                    return Resources.error_cms_21;
                case 27:	// Destination out of service
                    return Resources.error_cms_27;
                case 28:	// Unindentified subscriber
                    return Resources.error_cms_28;
                case 29:	// Facility rejected
                    return Resources.error_cms_29;
                case 30:	// Unknown subscriber
                    return Resources.error_cms_30;
                case 38:	// Network out of order
                    return Resources.error_cms_38;
                case 41:	// Temporary failure
                    return Resources.error_cms_41;
                case 42:	// Congestion
                    return Resources.error_cms_42;
                case 47:	// Resources unavailable, unspecified
                    return Resources.error_cms_47;
                case 50:	// Requested facility not subscriber
                    return Resources.error_cms_50;
                case 69:	// Requested facility not implemented
                    return Resources.error_cms_69;
                case 81: // Invalid short message transfer reference value
                    return Resources.error_cms_81;
                case 95:	// Invalid message, unspecified
                    return Resources.error_cms_95;
                case 96:	// Invalid mandatory information
                    return Resources.error_cms_96;
                case 97:	// Message type non-existant or not implemented
                    return Resources.error_cms_97;
                case 98:	// Message not compatible with short message protocol state
                    return Resources.error_cms_98;
                case 99:	// Information element nonexisting or not implemented
                    return Resources.error_cms_99;

                case 111:	// Protocol error, unspecified
                    return Resources.error_cms_111;
                case 127:	// Interworking, unspecified
                    return Resources.error_cms_127;
                case 128:	// Telematic interworking not suppoerted
                    return Resources.error_cms_128;
                case 129:	// Short message type 0 not supported
                    return Resources.error_cms_129;
                case 130:	// Cannot relplace short message
                    return Resources.error_cms_130;

                case 143:	// Unspecified TP-PID error
                    return Resources.error_cms_143;
                case 144:	// Unspecified TP-DCS error
                    return Resources.error_cms_144;
                case 145:	// Command cannot be actioned
                    return Resources.error_cms_145;
                case 159:	// Unspecified TP-Command error
                    return Resources.error_cms_159;
                case 160:	// TPDU not supported
                    return Resources.error_cms_160;
                case 161:	// SC busy
                    return Resources.error_cms_161;
                case 175:	// No SC subscription
                    return Resources.error_cms_175;
                case 176:	// SC System failure
                    return Resources.error_cms_176;

                case 192:	// Invalid SME address
                    return Resources.error_cms_192;
                case 193:	// Destination SME barred
                    return Resources.error_cms_193;
                case 194:	// SM Rejected-duplicate SM
                    return Resources.error_cms_194;
                case 195:	// TP-VPF not supported
                    return Resources.error_cms_195;
                case 196:	// TP-VP not supported
                    return Resources.error_cms_196;
                case 197:	// SIM SMS storage full
                    return Resources.error_cms_197;
                case 198:	// No SMS storage capability in SIM
                    return Resources.error_cms_198;
                case 199:	// Error in MS
                    return Resources.error_cms_199;

                case 208:	// SIM not inserted
                    return Resources.error_cms_208;
                case 209:	// SIM PIN required
                    return Resources.error_cms_209;
                case 210:	// PH-SIM PIN required
                    return Resources.error_cms_210;
                case 211:	// SIM failure
                    return Resources.error_cms_211;
                case 212:	// SIM busy
                    return Resources.error_cms_212;
                case 213:	// SIM wrong
                    return Resources.error_cms_213;
                case 255:	// Memory capacity exceeded
                    return Resources.error_cms_255;

                case 300:	//phone failure
                    return Resources.error_cms_300;
                case 301:	// SMS service of phone reserved
                    return Resources.error_cms_301;
                case 302:	// Operation not allowed
                    return Resources.error_cms_302;
                case 303:	// Operation not supported
                    return Resources.error_cms_303;
                case 304:	// Invalid PDU mode parameter
                    return Resources.error_cms_304;
                case 305:	// Inalid text mode parameter
                    return Resources.error_cms_305;

                case 310:	// voice call not enabled
                    return Resources.error_cms_310;
                case 311:	// Network busy
                    return Resources.error_cms_311;
                case 312:	// No connection to phone
                    return Resources.error_cms_312;
                case 313:	// phone adaptor link reserved
                    return Resources.error_cms_313;
                case 314:	// operation not allowed
                    return Resources.error_cms_314;
                case 315:	// operation not supported
                    return Resources.error_cms_315;
                case 316:	// PH-SIM PIN required
                    return Resources.error_cms_316;
                case 317:	// phone is not attached
                    return Resources.error_cms_317;
                case 318:	// phone is not functioning
                    return Resources.error_cms_318;

                case 320:	// device fail
                    return Resources.error_cms_320;
                case 321:	// invalid memory index
                    return Resources.error_cms_321;
                case 322:	// memory full
                    return Resources.error_cms_322;

                case 330:	// service center address unknown
                    return Resources.error_cms_330;
                case 331:	// no network service
                    return Resources.error_cms_331;
                case 332:	// network timeout
                    return Resources.error_cms_332;

                case 340:	// voice mail service not set
                    return Resources.error_cms_340;

                case 500:	// unknown error
                    return Resources.error_cms_500;

                case 512:	// ME failure (Only in TELIT GM862-GPS)
                    return Resources.error_cms_512;
                case 513:	// SMS service of ME reserved (Only in TELIT GM862-GPS)
                    return Resources.error_cms_513;
                case 514:	// operation not allowed (Only in TELIT GM862-GPS)
                    return Resources.error_cms_514;
                case 515:	// operation not supported (Only in TELIT GM862-GPS)
                    return Resources.error_cms_515;
                case 516:	// invalid PDU mode parameter (Only in TELIT GM862-GPS)
                    return Resources.error_cms_516;
                case 517:	// invalid Text mode parameter (Only in TELIT GM862-GPS)
                    return Resources.error_cms_517;
                case 518:	// USIM not inserted (Only in TELIT GM862-GPS)
                    return Resources.error_cms_518;
                case 519:	// USIM PIN required (Only in TELIT GM862-GPS)
                    return Resources.error_cms_519;
                case 520:	// PH-USIM PIN required (Only in TELIT GM862-GPS)
                    return Resources.error_cms_520;
                case 521:	// USIM failure (Only in TELIT GM862-GPS)
                    return Resources.error_cms_521;
                case 522:	// USIM busy (Only in TELIT GM862-GPS)
                    return Resources.error_cms_522;
                case 532:	// Service provider number unknown (Only in TELIT GM862-GPS)
                    return Resources.error_cms_532;
                case 534:	// Network timeout (Only in TELIT GM862-GPS)
                    return Resources.error_cms_534;
                case 535:	// Text mode not supported (Only in TELIT GM862-GPS)
                    return Resources.error_cms_535;
                case 538:	// Voice mail service not set (Only in TELIT GM862-GPS)
                    return Resources.error_cms_538;
                default:
                    return Resources.error_cms_unknown;
            }
        }

        /// <summary>
        /// Vrati anglicky chybovy popis podla kodu CME chyby 
        /// </summary>
        protected string GetCMEErrorDescription(int errorCode)
        {
            // Maps a +CME ERROR code to a Resources string in the same way. Unlisted codes, for
            // example 8 or 19, fall to the unknown-error text.
            switch (errorCode)
            {
                case 0:         // phone failure
                    return Resources.error_cme_0;
                case 1:         // no connection to phone
                    return Resources.error_cme_1;
                case 2:         // phone adaptor link reserved
                    return Resources.error_cme_2;
                case 3:         // operation not allowed
                    return Resources.error_cme_3;
                case 4:         // operation not supported
                    return Resources.error_cme_4;
                case 5:         // phone sim pin required
                    return Resources.error_cme_5;
                case 6:         // phone fsim pin required
                    return Resources.error_cme_6;
                case 7:         //phone fsim puk required
                    return Resources.error_cme_7;
                case 10:        // sim not inserted
                    return Resources.error_cme_10;
                case 11:        // sim pin required
                    return Resources.error_cme_11;
                case 12:        // sim puk required
                    return Resources.error_cme_12;
                case 13:        // sim failure
                    return Resources.error_cme_13;
                case 14:        // sim busy
                    return Resources.error_cme_14;
                case 15:        // sim wrong
                    return Resources.error_cme_15;
                case 16:        // incorrect password
                    return Resources.error_cme_16;
                case 17:        // sim pin2 required
                    return Resources.error_cme_17;
                case 18:        // sim puk2 required
                    return Resources.error_cme_18;
                case 20:        // memory full
                    return Resources.error_cme_20;
                case 21:        // invalid index
                    return Resources.error_cme_21;
                case 22:        // not found
                    return Resources.error_cme_22;
                case 23:        // memory failure
                    return Resources.error_cme_23;
                case 24:        // text string too long
                    return Resources.error_cme_24;
                case 25:        //  invalid characters
                    return Resources.error_cme_25;
                case 26:        // dial string too long
                    return Resources.error_cme_26;
                case 27:        // invalid characters in dial string
                    return Resources.error_cme_27;
                case 30:        // no network service
                    return Resources.error_cme_30;
                case 31:        // network timeout
                    return Resources.error_cme_31;
                case 32:        // network not allowed
                    return Resources.error_cme_32;
                case 40:        // network personalization required
                    return Resources.error_cme_40;
                case 41:        // network personalization pin required
                    return Resources.error_cme_41;
                case 42:        // network personalization puk required
                    return Resources.error_cme_42;
                case 43:
                    return Resources.error_cme_43;
                case 44:
                    return Resources.error_cme_44;
                case 45:
                    return Resources.error_cme_45;
                case 46:
                    return Resources.error_cme_46;
                case 47:
                    return Resources.error_cme_47;
                case 48:
                    return Resources.error_cme_48;
                case 100:       //ans not supported
                    return Resources.error_cme_100;
                case 103:       //illegal ms
                    return Resources.error_cme_103;
                case 106:       //illegal me
                    return Resources.error_cme_106;
                case 107:       // gprs services not allowed
                    return Resources.error_cme_107;
                case 111:       // ps service not allowed
                    return Resources.error_cme_111;
                case 112:
                    return Resources.error_cme_112;
                case 113:       // plmn not allowed
                    return Resources.error_cme_113;
                case 126:       // operation temporary not allowed
                    return Resources.error_cme_126;
                case 132:       // service not supported
                    return Resources.error_cme_132;
                case 133:       // requested service option not subscribe
                    return Resources.error_cme_133;
                case 134:       // service option temporary out of order
                    return Resources.error_cme_134;
                case 148:       // unspecified gprs error
                    return Resources.error_cme_148;
                case 149:       //pdp authentication failure
                    return Resources.error_cme_149;
                case 150:       // invalid mobile class
                    return Resources.error_cme_150;

                case 256:       // operation not allowed
                    return Resources.error_cme_256;
                case 257:       // call barred
                    return Resources.error_cme_257;
                case 258:       // phone is busy
                    return Resources.error_cme_258;
                case 259:       // user abort
                    return Resources.error_cme_259;
                case 260:       // invalid dial string
                    return Resources.error_cme_260;
                case 261:       // ss not executed
                    return Resources.error_cme_261;
                case 262:       //sim blocked
                    return Resources.error_cme_262;
                case 263:       //invalid block
                    return Resources.error_cme_263;
                case 772:       //sim powered down
                    return Resources.error_cme_772;
                default:
                    return Resources.error_cme_unknown;
            }
        }

        #region *** Database Communication ***
        /// <summary>
        /// Vytvori sa objekt OleDbConnection pre komunikaciu s databazou 
        /// </summary>
        private OleDbConnection oleDbConnection = new OleDbConnection();

        /// <summary>
        /// The constructor sets its timeouts and handshake lines, and OpenCOMPort sets the port
        /// parameters. Every AT exchange in the class reads and writes through it.
        /// </summary>
        private SerialPort modemSerialPort = new SerialPort();

        /// <summary>
        /// Holds the port settings LoadSettings reads from the INI file until OpenCOMPort copies
        /// them onto modemSerialPort.
        /// </summary>
        private COMPort comPort = new COMPort();

        /// <summary>
        /// Builds the connection string again from the INI file and checks the schema with
        /// ValidDatabase; a false result stops StartSMSServer. It reads iniFile, so LoadSettings
        /// must come first. Example: name "sms.accdb" with no provider key gives the default
        /// provider and Data Source='sms.accdb'.
        /// </summary>
        private bool initDatabaseConnection()
        {
            string databaseName = iniFile.ReadValue("DATABASE", "SMSServerDBName", string.Empty);
            if (databaseName.Length == 0)
            {
                LogFile.AddLog(Resources.error_database_select, LogEvents.error);
                return false;
            }
            databasePath = "Provider=" + iniFile.ReadValue("DATABASE", "SMSServerDBProvider", "Microsoft.ACE.OLEDB.12.0");
            databasePath += "; Data Source='" + databaseName + "'";
            oleDbConnection.ConnectionString = databasePath;

            if (!ValidDatabase.Validate(oleDbConnection))
            {
                LogFile.AddLog(Resources.error_text_no_valid_database, LogEvents.error);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Ziska z databazy vsetky SMS na odoslanie uzivatelom a vlozi ich do pola sms
        /// </summary>
        /// <returns>
        /// 0...NO AVAILABLE SMS FOR SENDING
        /// -1...ERROR
        /// n...COUNT
        /// </returns>
        private int GetAllGroupSMS(out GroupSMSStruct[] sms)
        {
            // The first query counts unsent rows to size the array, and the second reads them.
            // Each row is flagged smsSent = 1 as soon as it is read, before any SMS goes out, so
            // the next call does not return it again. If the second query returns more rows than
            // counted (count 3, four rows), writing sms[3] throws. The general catch then keeps 3
            // entries, and the fourth row, never flagged, waits for the next pass.
            int smsCount = 0, i = 0;
            sms = null;
            try
            {
                OleDbCommand oleDbCommand = oleDbConnection.CreateCommand();
                oleDbCommand.CommandText = string.Format("SELECT COUNT(*) AS SMSCount FROM GroupSMSList WHERE smsSent = 0");
                oleDbConnection.Open();

                OleDbDataReader reader = oleDbCommand.ExecuteReader();
                if (reader.Read())
                    smsCount = reader.GetInt32(0);
                reader.Close();

                // With a count of 0, an empty array is returned with result 0, which callers treat
                // as nothing to send.
                sms = new GroupSMSStruct[smsCount];

                if (smsCount > 0)
                {
                    oleDbCommand.CommandText = string.Format("SELECT * FROM GroupSMSList WHERE smsSent = 0");
                    reader = oleDbCommand.ExecuteReader();

                    if (reader.HasRows)
                    {
                        // A second command is needed for the updates, because the first command's
                        // reader stays open for the whole loop.
                        OleDbCommand oleDbCommand2 = oleDbConnection.CreateCommand();
                        while (reader.Read())
                        {
                            sms[i].ID = reader.GetInt32(reader.GetOrdinal("ID"));
                            string text = reader.GetValue(reader.GetOrdinal("egSMSText")).ToString().Trim();
                            // Text of the form "groupID;message" overrides recGroupID; e.g.
                            // "12;Hello" gives group 12 and text "Hello". Text whose part before
                            // the first ";" is not a number is sent whole to recGroupID.
                            int delimiterIndex = text.IndexOf(";");
                            int textGroupID;
                            // TryParse rejects a prefix such as "abc" or an empty one, so "abc;x"
                            // and ";x" both keep their full text and use recGroupID.
                            if (delimiterIndex > -1 && int.TryParse(text.Substring(0, delimiterIndex), out textGroupID))
                            {
                                sms[i].groupID = textGroupID;
                                text = text.Remove(0, delimiterIndex + 1);
                            }
                            else
                                sms[i].groupID = reader.GetInt32(reader.GetOrdinal("recGroupID")); // cislo skupiny
                            sms[i].smsText = text; //text SMS spravy
                            sms[i].timestamp = reader.GetValue(reader.GetOrdinal("egTimestamp")).ToString();
                            oleDbCommand2.CommandText = string.Format("UPDATE GroupSMSList SET smsSent = 1 WHERE ID = {0}", sms[i].ID);
                            oleDbCommand2.Transaction = oleDbConnection.BeginTransaction();
                            if (oleDbCommand2.ExecuteNonQuery() > 0)
                                oleDbCommand2.Transaction.Commit();
                            ++i;
                        }
                    }

                    reader.Close();
                }
            }
            catch (OleDbException ex)
            {
                LogFile.AddLog("DE1: " + ex.Message, LogEvents.error);
                // -1 makes SendAllGroupSMS skip this pass entirely.
                return -1;
            }
            catch (Exception ex)
            {
                // Non-database errors are logged and only the rows read before the error are
                // returned; they are already marked sent, the rest stay queued.
                LogFile.AddLog("DE1_1: " + ex.Message, LogEvents.error);
                // Array.Resize also copes with a null sms when the error came before the array was
                // created, and yields an empty array.
                Array.Resize(ref sms, i);
                smsCount = i;
            }
            finally
            {
                // Closing in finally leaves the shared connection closed, so the next helper can
                // open it again.
                oleDbConnection.Close();
            }
            return smsCount;
        }
        /// <summary>
        /// Ziska informacie o prijemcoch z databazy phoneBook
        /// </summary>
        private int GetRecipientsInGroup(int groupID, out RecipientData[] recipients)
        {
            // Counts the group's relation rows to size the array, then reads the joined recipient
            // rows in a separate query. A group with no members gives 0 and an empty array, so
            // SendAllGroupSMS sends nothing for it.
            int recipientCount = 0;
            recipients = null;
            try
            {

                OleDbCommand oleDbCommand = oleDbConnection.CreateCommand();
                oleDbCommand.CommandText = string.Format(@"SELECT COUNT(*) AS RecipientCount FROM RecipientGroupRelations WHERE groupID={0}", groupID);
                oleDbConnection.Open();

                OleDbDataReader reader;
                reader = oleDbCommand.ExecuteReader();

                if (reader.Read() && !reader.IsDBNull(reader.GetOrdinal("RecipientCount")))
                    recipientCount = reader.GetInt32(reader.GetOrdinal("RecipientCount"));
                reader.Close();

                recipients = new RecipientData[recipientCount];

                oleDbCommand.CommandText = string.Format(@"SELECT RecipientList.ID, RecipientList.usName, RecipientList.usSurname, RecipientList.usPhoneNumber, RecipientList.usDescription FROM RecipientGroupRelations INNER JOIN RecipientList ON RecipientGroupRelations.recipientID = RecipientList.ID WHERE (((RecipientGroupRelations.groupID)={0}))", groupID);
                reader = oleDbCommand.ExecuteReader();
                // Example: " (0905) 123-456 " is trimmed to "(0905) 123-456". TrimStart drops the
                // leading "(", and then all remaining parentheses go, giving "0905 123-456". Inner
                // spaces and dashes are kept.
                char[] chars = { ' ', '-', '(', ')' };
                int i = 0;
                while (reader.Read())
                {
                    recipients[i].ID = reader.GetInt32(reader.GetOrdinal("ID"));
                    recipients[i].name = reader.GetValue(reader.GetOrdinal("usName")).ToString();
                    recipients[i].surname = reader.GetValue(reader.GetOrdinal("usSurname")).ToString();
                    string phoneNumber = reader.GetValue(reader.GetOrdinal("usPhoneNumber")).ToString().Trim();

                    // v oznacenom kode musia byt nahradene znaky minus, zatvorka otvor a zatvor
                    phoneNumber = phoneNumber.TrimStart(chars);
                    phoneNumber = phoneNumber.TrimEnd(chars);
                    phoneNumber = phoneNumber.Replace("(", "");
                    phoneNumber = phoneNumber.Replace(")", "");
                    recipients[i].phoneNumber = phoneNumber;
                    recipients[i].description = reader.GetValue(reader.GetOrdinal("usDescription")).ToString();
                    ++i;
                }
                reader.Close();
            }
            catch (OleDbException ex)
            {
                LogFile.AddLog("DE2: " + ex.Message, LogEvents.error);
                // Both are reset so the caller sees a count of zero instead of a partly filled
                // array.
                recipientCount = 0;
                recipients = null;
            }
            catch (Exception ex)
            {
                LogFile.AddLog("DE2_1: " + ex.Message, LogEvents.error);
            }
            finally
            {
                oleDbConnection.Close();
            }
            return recipientCount;
        }
        /// <summary>
        /// Zapise informacie o stave SMS pri hromadnom rozoslani SMS
        /// </summary>
        private bool WriteSMSStateForGroupSMS(SMSStateStruct sms)
        {
            // OLE DB binds the ? placeholders by position, so the AddWithValue calls must stay in
            // the column order of the INSERT; the @ names are only labels. Null strings are
            // replaced by empty strings before binding.
            try
            {
                OleDbCommand oleDbCommand = oleDbConnection.CreateCommand();
                oleDbCommand.CommandText = "INSERT INTO GroupSMSStates (recordID,usPhoneNumber,smsState,smsTimestamp,smsMsgRef) VALUES(?,?,?,?,?)";
                oleDbCommand.Parameters.AddWithValue("@recordID", sms.recordID);
                oleDbCommand.Parameters.AddWithValue("@usPhoneNumber", sms.phoneNumberOrComputerName ?? string.Empty);
                oleDbCommand.Parameters.AddWithValue("@smsState", sms.smsState);
                oleDbCommand.Parameters.AddWithValue("@smsTimestamp", sms.timestamp ?? string.Empty);
                oleDbCommand.Parameters.AddWithValue("@smsMsgRef", sms.messageReference ?? string.Empty);

                // The connection is opened only after the command is built, and finally closes it
                // even when the insert throws. A false return makes SendAllGroupSMS log a write
                // error but keep sending.
                oleDbConnection.Open();
                oleDbCommand.Transaction = oleDbConnection.BeginTransaction();
                if (oleDbCommand.ExecuteNonQuery() == -1)
                {
                    oleDbCommand.Transaction.Rollback();
                }
                oleDbCommand.Transaction.Commit();
            }
            catch (OleDbException ex)
            {
                LogFile.AddLog("DE3: " + ex.Message, LogEvents.error);
                return false;
            }
            catch (Exception ex)
            {
                LogFile.AddLog("DE3_1: " + ex.Message, LogEvents.error);
                return false;
            }
            finally
            {
                oleDbConnection.Close();
            }
            return true;
        }
        /// <summary>
        /// Ziska vsetky bezne odosielane SMS spravy a vlozi ich do pola sms
        /// </summary>
        /// <returns>
        /// 0...NO AVAILABLE SMS FOR SENDING
        /// -1...ERROR
        /// n...COUNT
        /// </returns>
        private int GetCustomSMS(out CustomSMSStruct[] sms)
        {
            // Same two-step read as GetAllGroupSMS, applied to SimpleSMSList: count, allocate,
            // then read and flag each row smsSent = 1 as it is read. IsDBNull guards against a
            // null count. The result is -1 on a database error, 0 for none, or the number of rows
            // read.
            sms = null;
            int smsCount = 0, i = 0;
            try
            {
                OleDbCommand oleDbCommand = oleDbConnection.CreateCommand();
                oleDbCommand.CommandText = string.Format("SELECT COUNT(*) AS SMSCount FROM SimpleSMSList WHERE smsSent = 0");
                oleDbConnection.Open();
                OleDbDataReader reader = oleDbCommand.ExecuteReader();
                if (reader.Read() && !reader.IsDBNull(0))
                    smsCount = reader.GetInt32(0);
                reader.Close();

                sms = new CustomSMSStruct[smsCount];
                if (smsCount > 0)
                {
                    oleDbCommand.CommandText = string.Format("SELECT * FROM SimpleSMSList WHERE smsSent = 0");
                    reader = oleDbCommand.ExecuteReader();
                    // A separate command runs the updates, since the first command's reader stays
                    // open during the loop.
                    OleDbCommand oleDbCommand2 = oleDbConnection.CreateCommand();
                    while (reader.Read())
                    {
                        sms[i].ID = reader.GetInt32(reader.GetOrdinal("ID"));
                        // SendAllCustomSMS passes usSenderPhone to SendSMS as the destination
                        // number.
                        sms[i].senderPhone = reader.GetValue(reader.GetOrdinal("usSenderPhone")).ToString().Trim();
                        sms[i].smsText = reader.GetValue(reader.GetOrdinal("usSMSText")).ToString().Trim();
                        // Not trimmed, unlike the number and the text. It is written back
                        // unchanged into SimpleSMSStates.
                        sms[i].computerName = reader.GetValue(reader.GetOrdinal("usComputerName")).ToString();
                        sms[i].timeStamp = reader.GetValue(reader.GetOrdinal("usTimeStamp")).ToString();
                        oleDbCommand2.CommandText = string.Format("UPDATE SimpleSMSList SET smsSent = 1 WHERE ID = {0}", sms[i].ID);
                        oleDbCommand2.Transaction = oleDbConnection.BeginTransaction();
                        if (oleDbCommand2.ExecuteNonQuery() > 0)
                            oleDbCommand2.Transaction.Commit();
                        ++i;
                    }
                }
                reader.Close();
            }
            catch (OleDbException ex)
            {
                LogFile.AddLog("DE4: " + ex.Message, LogEvents.error);
                return -1;
            }
            catch (Exception ex)
            {
                LogFile.AddLog("DE4_1: " + ex.Message, LogEvents.error);
                // Same recovery as in GetAllGroupSMS: the array shrinks to the i completed rows
                // and the count becomes i.
                Array.Resize(ref sms, i);
                smsCount = i;
            }
            finally
            {
                oleDbConnection.Close();
            }
            return smsCount;
        }
        /// <summary>
        /// Zapise informacie o stave SMS pri bezeom rozoslani SMS
        /// </summary>
        private bool WriteSMSStateForUserSMS(SMSStateStruct sms)
        {
            // Like WriteSMSStateForGroupSMS, but for SimpleSMSStates. It stores the computer name
            // instead of a phone number and starts smsDeliveryStatus as the text "False", which
            // WriteSMSDeliveryStatus later replaces with the report's description.
            try
            {
                OleDbCommand oleDbCommand = oleDbConnection.CreateCommand();
                oleDbCommand.CommandText = "INSERT INTO SimpleSMSStates (recordID,usComputerName,smsState,smsTimestamp,smsMsgRef,smsDeliveryStatus) VALUES(?,?,?,?,?, ?)";
                oleDbCommand.Parameters.AddWithValue("@recordID", sms.recordID);
                oleDbCommand.Parameters.AddWithValue("@usComputerName", sms.phoneNumberOrComputerName ?? string.Empty);
                oleDbCommand.Parameters.AddWithValue("@smsState", sms.smsState);
                oleDbCommand.Parameters.AddWithValue("@smsTimestamp", sms.timestamp ?? string.Empty);
                oleDbCommand.Parameters.AddWithValue("@smsMsgRef", sms.messageReference ?? string.Empty);
                oleDbCommand.Parameters.AddWithValue("@smsDeliveryStatus", "False");

                oleDbConnection.Open();
                oleDbCommand.Transaction = oleDbConnection.BeginTransaction();
                if (oleDbCommand.ExecuteNonQuery() == -1)
                {
                    oleDbCommand.Transaction.Rollback();
                }
                oleDbCommand.Transaction.Commit();
            }
            catch (OleDbException ex)
            {
                LogFile.AddLog("DE5: " + ex.Message, LogEvents.error);
                return false;
            }
            catch (Exception ex)
            {
                LogFile.AddLog("DE5_1: " + ex.Message, LogEvents.error);
                return false;
            }
            finally
            {
                oleDbConnection.Close();
            }
            return true;
        }
        /// <summary>
        /// Zapise information o precitanej delivery SMS spravy
        /// </summary>
        private bool WriteSMSDeliveryStatus(int msgRef, string timestamp, string status)
        {
            try
            {
                OleDbCommand oleDbCommand = oleDbConnection.CreateCommand();
                // A reference found in GroupSMSStates picks that table; otherwise SimpleSMSStates
                // is used. Message references repeat over time, so only the newest row with that
                // value is updated.
                oleDbCommand.CommandText = string.Format("SELECT ID FROM GroupSMSStates WHERE smsMsgRef = {0}", msgRef);
                oleDbConnection.Open();
                OleDbDataReader reader = oleDbCommand.ExecuteReader();
                // This table is the default whenever no group state row has the reference. If
                // SimpleSMSStates has none either, the update below matches no row and the method
                // still returns true.
                string databaseTable = "SimpleSMSStates";
                if (reader.Read())
                    databaseTable = "GroupSMSStates";
                reader.Close();
                // The parameters are added after the SELECT has run, so that query uses only its
                // formatted text. They bind by position to the timestamp, the status and the
                // reference in the subquery. Example: reference 45 found in GroupSMSStates rows
                // with IDs 10 and 80 updates only row 80.
                oleDbCommand.CommandText = string.Format("UPDATE {0} SET smsDeliveryTimestamp=?, smsDeliveryStatus=? WHERE ID = (SELECT MAX(ID) FROM {0} WHERE smsMsgRef = ?)", databaseTable);
                oleDbCommand.Parameters.AddWithValue("@smsDeliveryTimestamp", timestamp ?? string.Empty);
                oleDbCommand.Parameters.AddWithValue("@smsDeliveryStatus", status ?? string.Empty);
                oleDbCommand.Parameters.AddWithValue("@smsMsgRef", msgRef);
                oleDbCommand.Transaction = oleDbConnection.BeginTransaction();
                if (oleDbCommand.ExecuteNonQuery() == -1)
                {
                    oleDbCommand.Transaction.Rollback();
                }
                oleDbCommand.Transaction.Commit();
            }
            catch (OleDbException ex)
            {
                LogFile.AddLog("DE6: " + ex.Message, LogEvents.error);
                return false;
            }
            catch (Exception ex)
            {
                LogFile.AddLog("DE6_1: " + ex.Message, LogEvents.error);
                return false;
            }
            finally
            {
                oleDbConnection.Close();
            }
            return true;
        }
        /// <summary>
        /// Zapise SMS spravu do databazy
        /// </summary>
        private bool WriteReceivedSMS(ReceivedSMSStruct sms)
        {
            // Stores only the sender, the service center timestamp and the text. recSendTimeStamp
            // gets serviceCenterTimestamp, which RemoveOldReceivedSMS later compares against its
            // cutoff date. A false result makes ReadAllReceivedSMS end its pass and leave the
            // message on the modem.
            try
            {
                OleDbCommand oleDbCommand = oleDbConnection.CreateCommand();

                oleDbCommand.CommandText = "INSERT INTO ReceivedSMSList ( recSenderPhoneNumber, recSendTimeStamp, recSMSText ) VALUES (?,?,?)";
                oleDbCommand.Parameters.AddWithValue("@recSenderPhoneNumber", sms.senderPhoneNumber ?? string.Empty);
                oleDbCommand.Parameters.AddWithValue("@recSendTimeStamp", sms.serviceCenterTimestamp ?? string.Empty);
                oleDbCommand.Parameters.AddWithValue("@recSMSText", sms.smsText ?? string.Empty);

                oleDbConnection.Open();
                oleDbCommand.Transaction = oleDbConnection.BeginTransaction();
                if (oleDbCommand.ExecuteNonQuery() == -1)
                {
                    oleDbCommand.Transaction.Rollback();
                }
                oleDbCommand.Transaction.Commit();
            }
            catch (OleDbException ex)
            {
                LogFile.AddLog("DE7: " + ex.Message, LogEvents.error);
                return false;
            }
            catch (Exception ex)
            {
                LogFile.AddLog("DE7_1: " + ex.Message, LogEvents.error);    
                return false;
            }
            finally
            {
                oleDbConnection.Close();
            }
            return true;
        }

        /// <summary>
        /// Runs only when AutomaticallyRemove is true. It deletes GroupSMSStates rows older than
        /// IntervalSentSMS days, together with their GroupSMSList rows. The reads and deletes share
        /// one transaction, committed after the loop. Failures are logged, and the method returns
        /// true in every case.
        /// </summary>
        protected bool RemoveOldSentGroupSMS()
        {
            try
            {
                // Convert.ToBoolean accepts "true" or "false" in any letter case. Any other value
                // throws FormatException, which the outer catch logs, and then no cleanup runs.
                bool removeSentSms = Convert.ToBoolean(iniFile.ReadValue("DATABASE", "AutomaticallyRemove", "false"));
                if (removeSentSms == false)
                    return true;

                // A number of days. With 99, the cutoff is the moment 99 days before now.
                // DateTime's default ToString uses the current culture, so the database must be
                // able to read that text inside CDate.
                int removeInterval = Convert.ToInt32(iniFile.ReadValue("DATABASE", "IntervalSentSMS", "99"));
                OleDbCommand oleDbCommand = oleDbConnection.CreateCommand();
                ArrayList removeList  = new ArrayList();

                try
                {
                    oleDbCommand.CommandText = string.Format("SELECT * FROM GroupSMSStates WHERE smsTimestamp < CDate(\"{0}\")", DateTime.Now - new TimeSpan(removeInterval, 0, 0, 0));
                    oleDbConnection.Open();
                    oleDbCommand.Transaction = oleDbConnection.BeginTransaction();
                    // IDs are collected into removeList first and deleted after the reader closes,
                    // since the command cannot run other statements while its reader is open.
                    OleDbDataReader reader = oleDbCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        RemoveSMSStruct deleteItem = new RemoveSMSStruct();
                        deleteItem.statusID = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("ID")));
                        deleteItem.sentID = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("recordID")));
                        removeList.Add(deleteItem);
                    }
                    reader.Close();
                }
                catch (OleDbException ex)
                {
                    LogFile.AddLog("DB8_DB1: " + ex.Message, LogEvents.error);
                }
                // A GroupSMSList record sent to several recipients has one state row per
                // recipient, so its ID can appear more than once. After the first delete, later
                // ones match no row and return 0, which is not treated as a failure.
                foreach (RemoveSMSStruct item in removeList)
                {
                    try
                    {
                        oleDbCommand.CommandText = string.Format("DELETE FROM GroupSMSStates WHERE ID = {0}", item.statusID);
                        if (oleDbCommand.ExecuteNonQuery() == -1)
                            oleDbCommand.Transaction.Rollback();
                    }
                    catch (OleDbException ex)
                    {
                        LogFile.AddLog("DB8_DB2: " + ex.Message, LogEvents.error);
                    }
                    try
                    {
                        oleDbCommand.CommandText = string.Format("DELETE FROM GroupSMSList WHERE ID = {0}", item.sentID);
                        if (oleDbCommand.ExecuteNonQuery() == -1)
                            oleDbCommand.Transaction.Rollback();
                    }
                    catch (OleDbException ex)
                    {
                        LogFile.AddLog("DB8_DB3: " + ex.Message, LogEvents.error);
                    }
                }
                oleDbCommand.Transaction.Commit();
                removeList.Clear();
            }
            catch (OleDbException ex)
            {
                LogFile.AddLog("DE8: " + ex.Message, LogEvents.error);
            }
            catch (Exception ex)
            {
                LogFile.AddLog("DE8_1: " + ex.Message, LogEvents.error); 
            }
            finally
            {
                oleDbConnection.Close();
            }
            return true;
        }

        /// <summary>
        /// Same cleanup as RemoveOldSentGroupSMS, applied to SimpleSMSStates and SimpleSMSList,
        /// gated by the same AutomaticallyRemove and IntervalSentSMS keys.
        /// </summary>
        protected bool RemoveOldSentSimpleSMS()
        {
            try
            {
                bool removeSentSms = Convert.ToBoolean(iniFile.ReadValue("DATABASE", "AutomaticallyRemove", "false"));
                if (removeSentSms == false)
                    return true;

                int removeInterval = Convert.ToInt32(iniFile.ReadValue("DATABASE", "IntervalSentSMS", "99"));

                ArrayList removeList = new ArrayList();
                OleDbCommand oleDbCommand = oleDbConnection.CreateCommand();

                try
                {
                    oleDbCommand.CommandText = string.Format("SELECT * FROM SimpleSMSStates WHERE smsTimestamp < CDate(\"{0}\")", DateTime.Now - new TimeSpan(removeInterval, 0, 0, 0));
                    oleDbConnection.Open();
                    oleDbCommand.Transaction = oleDbConnection.BeginTransaction();
                    OleDbDataReader reader = oleDbCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        RemoveSMSStruct deleteItem = new RemoveSMSStruct();
                        deleteItem.statusID = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("ID")));
                        deleteItem.sentID = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("recordID")));
                        removeList.Add(deleteItem);
                    }
                    reader.Close();
                }
                catch (OleDbException ex)
                {
                    LogFile.AddLog("DB9_DB1: " + ex.Message, LogEvents.error);
                }

                foreach (RemoveSMSStruct item in removeList)
                {
                    try
                    {
                        oleDbCommand.CommandText = string.Format("DELETE FROM SimpleSMSStates WHERE ID = {0}", item.statusID);
                        if (oleDbCommand.ExecuteNonQuery() == -1)
                            oleDbCommand.Transaction.Rollback();
                    }
                    catch (OleDbException ex)
                    {
                        LogFile.AddLog("DB9_DB2: " + ex.Message, LogEvents.error);
                    }
                    try
                    {
                        oleDbCommand.CommandText = string.Format("DELETE FROM SimpleSMSList WHERE ID = {0}", item.sentID);

                        if (oleDbCommand.ExecuteNonQuery() == -1)
                            oleDbCommand.Transaction.Rollback();
                    }
                    catch (OleDbException ex)
                    {
                        LogFile.AddLog("DB9_DB3: " + ex.Message, LogEvents.error);
                    }
                }
                oleDbCommand.Transaction.Commit();
                removeList.Clear();
            }
            catch (OleDbException ex)
            {
                LogFile.AddLog("DE9: " + ex.Message, LogEvents.error);
            }
            catch (Exception ex)
            {
                LogFile.AddLog("DE9_1: " + ex.Message, LogEvents.error);
            }
            finally
            {
                oleDbConnection.Close();
            }
            return true;
        }
        
        /// <summary>
        /// Deletes ReceivedSMSList rows whose recSendTimeStamp is older than IntervalReceivedSMS
        /// days, again gated by AutomaticallyRemove. Only IDs are collected, as there is no second
        /// table to clean.
        /// </summary>
        protected bool RemoveOldReceivedSMS()
        {
            try
            {
                bool removeSentSms = Convert.ToBoolean(iniFile.ReadValue("DATABASE", "AutomaticallyRemove", "false"));
                if (removeSentSms == false)
                    return true;

                int removeInterval = Convert.ToInt32(iniFile.ReadValue("DATABASE", "IntervalReceivedSMS", "99"));
                ArrayList removeList = new ArrayList();
                OleDbCommand oleDbCommand = oleDbConnection.CreateCommand();

                try
                {
                    oleDbCommand.CommandText = string.Format("SELECT * FROM ReceivedSMSList WHERE recSendTimeStamp < CDate(\"{0}\")", DateTime.Now - new TimeSpan(removeInterval, 0, 0, 0));
                    oleDbConnection.Open();
                    oleDbCommand.Transaction = oleDbConnection.BeginTransaction();
                    OleDbDataReader reader = oleDbCommand.ExecuteReader();
                    while (reader.Read())
                    {
                        removeList.Add(Convert.ToInt32(reader.GetValue(reader.GetOrdinal("ID"))));
                    }
                    reader.Close();
                }
                catch (OleDbException ex)
                {
                    LogFile.AddLog("DB10_DB1: " + ex.Message, LogEvents.error);
                }
                foreach (int item in removeList)
                {
                    try
                    {
                        oleDbCommand.CommandText = string.Format("DELETE FROM ReceivedSMSList WHERE ID = {0}", item);
                        if (oleDbCommand.ExecuteNonQuery() == -1)
                            oleDbCommand.Transaction.Rollback();
                    }
                    catch (OleDbException ex)
                    {
                        LogFile.AddLog("DB10_DB2: " + ex.Message, LogEvents.error);
                    }
                }
                oleDbCommand.Transaction.Commit();
                removeList.Clear();
            }
            catch (OleDbException ex)
            {
                LogFile.AddLog("DE10: " + ex.Message, LogEvents.error);
            }
            catch (Exception ex)
            {
                LogFile.AddLog("DE10_1: " + ex.Message, LogEvents.error);
            }
            finally
            {
                oleDbConnection.Close();
            }
            return true;
        }
        #endregion
        #endregion
        #region >>>> GSMModem Constructors <<<<<

        /// <summary>
        /// Constructor of GSMModem class
        /// </summary>
        public GSMModem()
        {
            #region *** Loading culture info ***
            // The UI culture follows the "Language" app setting; a missing setting or a name other
            // than "Slovak" or "English" keeps the current culture.
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
            if (config.AppSettings.Settings["Language"] != null)
            {
                Hashtable LanguageHashTable = new Hashtable();
                LanguageHashTable.Add("Slovak", new CultureInfo("sk"));
                LanguageHashTable.Add("English", new CultureInfo("en"));

                string language = config.AppSettings.Settings["Language"].Value;
                Thread.CurrentThread.CurrentUICulture = (CultureInfo)LanguageHashTable[language] ?? Thread.CurrentThread.CurrentUICulture;
            }

            #endregion

            // Reads time out after 5 s and writes after 3 s; ReadModemAnswer's retry count works
            // in units of this read timeout.
            modemSerialPort.ReadTimeout = 5000;
            modemSerialPort.WriteTimeout = 3000;
            // DTR and RTS are raised for the modem's handshake lines. OpenCOMPort later changes
            // only the name, speed, data bits, stop bits and parity, so these settings remain.
            modemSerialPort.DtrEnable = true;
            modemSerialPort.RtsEnable = true;
        }
        #endregion
        #region *** Public Methods ***

        /// <summary>
        /// Checked once per RunSMSServer pass, right after the protection ping. When true, the loop
        /// ends with true at that check.
        /// </summary>
        private bool closeMainThread;

        public bool CloseMainThread
        {
            get { return closeMainThread; }
            set { closeMainThread = value; }
        }


        /// <summary>
        /// Startup runs in a fixed order: culture; protection object; LoadSettings, which creates
        /// iniFile and fills comPort; initDatabaseConnection, which reads iniFile; OpenCOMPort,
        /// which uses comPort; a modem check; InitGSMModem. Each step needs state set up by the
        /// ones before it. The first failing step returns false, and smsServerRun becomes true only
        /// when modem initialisation succeeds.
        /// </summary>
        public bool StartSMSServer()
        {
            
            try {
                #region *** Loading culture info ***
                System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
                if (config.AppSettings.Settings["Language"] != null)
                {
                    Hashtable LanguageHashTable = new Hashtable();
                    LanguageHashTable.Add("Slovak", new CultureInfo("sk"));
                    LanguageHashTable.Add("English", new CultureInfo("en"));

                    string language = config.AppSettings.Settings["Language"].Value;
                    Thread.CurrentThread.CurrentUICulture = (CultureInfo)LanguageHashTable[language] ?? Thread.CurrentThread.CurrentUICulture;
                }
                
                #endregion
            } catch (System.Exception e)
            {
                // A culture failure is only written to the event log; startup carries on with the
                // current culture.
                SMSService.Service1.WriteToEventLog("Start: " + e.Message, EventLogEntryType.Error);
            }

            try
            {
                // The protection object is kept across restarts. If creating it fails, startup
                // ends before any settings are read.
                if (protection == null)
                    protection = new ProSrvLib.ProtectionClass();
            }
            catch (Exception ex)
            {
                SMSService.Service1.WriteToEventLog("Protection: " + ex.Message, EventLogEntryType.Error);
                return false;
            }

            try
            {

                if (!LoadSettings())
                    return false;

                if (!initDatabaseConnection())
                    return false;

                if (!OpenCOMPort())
                    return false;

                if (!IsModemAvailable)
                {
                    LogFile.AddLog(Resources.modem_no_available, LogEvents.error);
                    return false;
                }

                // ModemDescription sends two more commands, so this line also talks to the device.
                LogFile.AddLog(string.Format("{0} {1}", Resources.modem_found, ModemDescription), LogEvents.always);
                bool ret = InitGSMModem();
                if (!ret)
                {
                    LogFile.AddLog(Resources.error_modem_init, LogEvents.error);
                    smsServerRun = false;
                }
                else
                    smsServerRun = true;
                return ret;
            }
            catch (System.Exception e2)
            {
                // Exceptions from any step reach the event log, for example a non-numeric INI
                // value passed to Convert.ToInt32, and startup returns false.
                SMSService.Service1.WriteToEventLog("Start: " + e2.Message, EventLogEntryType.Error);
            }
            return false;
        }

        /// <summary>
        /// Metoda zastavi SMS server
        /// </summary>
        public bool StopSMSServer()
        {
            // Clearing the flag first lets SendAllGroupSMS, SendAllCustomSMS and
            // ReadAllReceivedSMS stop at their next per-message check, and lets RunSMSServer end
            // at its next pass. The log is closed before the port.
            smsServerRun = false;
            LogFile.Close();
            if (modemSerialPort.IsOpen)
                modemSerialPort.Close();
            return true;
        }

        /// <summary>
        /// Metoda inicializuje GSM modem
        /// </summary>
        protected bool InitGSMModem()
        {
            // Each of the first three commands must answer with OK, or initialisation stops. The
            // sequence then unlocks the SIM, makes sure a service center address is set and
            // selects format 0. SendSMS and ReadSMS exchange PDU strings with the modem.
            string ret = SendATCommandAndReceiveAnswer(GSMModemCommands.ModemReset());
            if (ret.IndexOf("OK") == -1)
                return false;
            ret = SendATCommandAndReceiveAnswer(GSMModemCommands.Echo(true));
            if (ret.IndexOf("OK") == -1)
                return false;
            ret = SendATCommandAndReceiveAnswer(GSMModemCommands.ReportMobileEquipementErrors(true));
            if (ret.IndexOf("OK") == -1)
                return false;
            if (!SetPINCode())
                return false;
            LogFile.AddLog(Resources.pin_code_isOK, LogEvents.normal);
            if (!SetServiceCenterAddress())
            {
                LogFile.AddLog(Resources.error_sms_centre_setting, LogEvents.error);
                return false;
            }
            if (!SetPreferredMessageFormat(0))
                return false;

            // SignalIntensity queries the modem; when the reply has no usable value, an empty
            // string is logged.
            LogFile.AddLog(SignalIntensity, LogEvents.normal);

            return true;
        }

        /// <summary>
        /// Runs until a check ends it. A throwing protection ping returns false, CloseMainThread
        /// returns true, and a cleared smsServerRun or a modem that stops answering OK returns
        /// false. Each pass sends group messages, then single messages, reads incoming ones and
        /// purges old rows, with 500 ms pauses between steps. A pass therefore lasts at least about
        /// two seconds plus modem waits.
        /// </summary>
        public bool RunSMSServer()
        {
            bool ret = true;
            while (true)
            {
                try
                {
                    // If StartSMSServer failed before creating protection, this call on null
                    // throws and is caught here as well, ending the loop with false.
                    protection.Ping();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                    LogFile.AddLog(Resources.software_protection_unavailable, LogEvents.error);
                    ret = false;
                    break;
                }
                
                if (CloseMainThread == true)
                {
                    ret = true;
                    break;
                }

                if (!IsSMSServerRunning)
                {
                    ret = false;
                    break;
                }
                
                if (!IsModemAvailable)
                {
                    LogFile.AddLog(Resources.modem_no_available, LogEvents.error);
                    ret = false;
                    break;
                }
                // Queried on every pass, so the log gets one signal line per pass.
                LogFile.AddLog(SignalIntensity, LogEvents.normal);
                Thread.Sleep(500);
                /// Odosielanie hromadnych SMS
                SendAllGroupSMS();
                Thread.Sleep(500);
                /// Odosielanie bezneho SMS
                SendAllCustomSMS();
                Thread.Sleep(500);
                /// precitanie prijatych SMS
                ReadAllReceivedSMS();
                Thread.Sleep(500);

                RemoveOldSentGroupSMS();
                RemoveOldSentSimpleSMS();
                RemoveOldReceivedSMS();
                // na 20 milisekund
                Thread.Sleep(20);
            }
            return ret;
        }

        /// <summary>
        /// File name used in the current directory when the app settings give no INI path.
        /// </summary>
        private static string iniFileName = "DorvaLia.ini";

        #region *** Database ***
        
        /// <summary>
        /// Metoda zistuje, ci SMS server je spusteny
        /// </summary>
        public bool IsSMSServerRunning
        {
            get { return smsServerRun; }
        }

        protected bool LoadSettings()
        {

            // Zistujeme, ci v app.configu bola zadany cesta a nazov INI suboru
            // Ak nebola, cesta je nastavena v aktualnom adresari
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
            // The INI object is built only once; later calls reuse it and only re-read the values.
            // When appSettings has entries, the "ini file" key is read, and an empty value falls
            // back to the current directory.
            if (iniFile == null)
            {
                if (config.AppSettings.Settings.Count > 0)
                {
                    string fileName = config.AppSettings.Settings["ini file"].Value;
                    if (fileName.Length > 0)
                        iniFile = new SMSConfigurator.IniFile(fileName);
                    else
                        iniFile = new SMSConfigurator.IniFile(Path.Combine(Directory.GetCurrentDirectory(), iniFileName));
                }
                else
                    iniFile = new SMSConfigurator.IniFile(Path.Combine(Directory.GetCurrentDirectory(), iniFileName));
            }
            // LogFile takes its settings from the same INI file before the checks below, so their
            // errors are logged under those settings.
            LogFile.LoadAllSettings(iniFile);
            string databaseName = iniFile.ReadValue("DATABASE", "SMSServerDBName", string.Empty);
            if (databaseName.Length == 0)
            {
                LogFile.AddLog(Resources.error_database_connect, LogEvents.error);
                return false;
            }
            databasePath = "Provider=" + iniFile.ReadValue("DATABASE", "SMSServerDBProvider", "Microsoft.ACE.OLEDB.12.0");
            databasePath += "; Data Source='" + databaseName + "'";

            // The COM PORT defaults are COM1, 9600 baud, 8 data bits, stop bits 1 and parity 0.
            // The stop-bit and parity numbers stay in comPort until OpenCOMPort asks for them as
            // enum values.
            comPort.PortName = iniFile.ReadValue("COM PORT", "PortName", "COM1");
            comPort.BaudRate = Convert.ToInt32(iniFile.ReadValue("COM PORT", "BaudRate", "9600"));
            comPort.DataBits = Convert.ToInt32(iniFile.ReadValue("COM PORT", "DataBits", "8"));
            comPort.SetStopBits(Convert.ToInt32(iniFile.ReadValue("COM PORT", "StopBits", "1")));
            comPort.SetParity(Convert.ToInt32(iniFile.ReadValue("COM Port", "Parity", "0")));

            // An empty PIN or service center address stops startup, even when the modem would not
            // ask for either.
            PINCode = iniFile.ReadValue("Modem", "PIN", "");
            ServiceCenterAddress = iniFile.ReadValue("Modem", "SMSService", "");
            if (PINCode.Length == 0)
            {
                LogFile.AddLog(Resources.error_pin_setting, LogEvents.error);
                return false;
            }
            if (ServiceCenterAddress.Length == 0)
            {
                LogFile.AddLog(Resources.error_sms_centre_setting, LogEvents.error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Metoda otvara COM prot a nasledne kontroluje, ci je modem dostupny
        /// </summary>
        private bool OpenCOMPort()
        {

            // Returns the port's IsOpen state rather than a flag from the catches. Each open
            // failure is logged with the com_port_open text and the exception message, and the
            // port then reports not open.
            modemSerialPort.PortName = comPort.PortName;
            modemSerialPort.BaudRate = comPort.BaudRate;
            modemSerialPort.DataBits = comPort.DataBits;
            // Stop bits and parity go through comPort methods, which leave the port's current
            // values in place for settings they don't know.
            StopBits stopBits = modemSerialPort.StopBits;
            comPort.GetStopBits(ref stopBits);
            modemSerialPort.StopBits = stopBits;
            Parity parity = modemSerialPort.Parity;
            comPort.GetParity(ref parity);
            modemSerialPort.Parity = parity;

            try
            {
                modemSerialPort.Open();
            }
            catch (InvalidOperationException ex)
            {
                LogFile.AddLog(Resources.com_port_open + ex.Message, LogEvents.error);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                LogFile.AddLog(Resources.com_port_open + ex.Message, LogEvents.error);
            }
            catch (ArgumentException ex)
            {
                LogFile.AddLog(Resources.com_port_open + ex.Message, LogEvents.error);
            }
            catch (System.IO.IOException ex)
            {
                LogFile.AddLog(Resources.com_port_open + ex.Message, LogEvents.error);
            }
            catch (UnauthorizedAccessException ex)
            {
                LogFile.AddLog(Resources.com_port_open + ex.Message, LogEvents.error);
            }
            catch (Exception ex)
            {
                LogFile.AddLog(Resources.com_port_open + ex.Message, LogEvents.error);
            }
            return modemSerialPort.IsOpen;
        }
        #endregion
        #endregion

        #region >>>> Methods <<<<

        /// <summary>
        /// Metoda zistuje, ci modem je pripraveny
        /// </summary>
        public bool IsModemAvailable
        {
            get
            {
                // Each read sends a command and waits at least 700 ms: 500 ms after writing and
                // 200 ms before the first read. Any reply containing OK counts as available. A
                // timeout leaves an empty answer and gives false.
                string ret = SendATCommandAndReceiveAnswer(GSMModemCommands.IsModemAvailable());
                if (ret.IndexOf("OK") > -1)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Get information about modem
        /// </summary>
        private string ModemDescription
        {
            get
            {
                // The manufacturer and model replies are each cut at their OK and stripped of CR
                // and LF. Example: replies "\r\nMAKER\r\n\r\nOK" and "\r\nM1\r\n\r\nOK" give
                // "MAKER M1". A reply without OK keeps all its text.
                string ret = SendATCommandAndReceiveAnswer(GSMModemCommands.ModemManufacturerIdentification());
                int index = -1;
                if ((index = ret.IndexOf("OK")) > -1)
                    ret = ret.Remove(index);
                ret = ret.Replace("\r", "");
                ret = ret.Replace("\n", "");

                string ret2 = SendATCommandAndReceiveAnswer(GSMModemCommands.ModemModelIdentification());
                if ((index = ret2.IndexOf("OK")) > -1)
                    ret2 = ret2.Remove(index);
                ret2 = ret2.Replace("\r", "");
                ret2 = ret2.Replace("\n", "");

                return string.Format("{0} {1}", ret, ret2);

            }
        }

        /// <summary>
        /// Zisti intensitu signalu GSM modemu
        /// </summary>
        private string SignalIntensity
        {
            get
            {
                // The reply is cut down to the number between ":" and the first ",". Values 0 to
                // 32 become a percentage of 32: "+CSQ: 16,99" gives 16, which becomes 50%, logged
                // as the resource text followed by "50%". Values above 32 and replies without ":"
                // give an empty string.
                string ret = SendATCommandAndReceiveAnswer(GSMModemCommands.ModemIntensitySignal());
                int index = ret.IndexOf(":");
                if (index > -1)
                {
                    ret = ret.Remove(0, index + 1);
                    index = ret.IndexOf(",");
                    ret = ret.Remove(index, ret.Length - index);
                    char[] charsToTrim = { ' ' };
                    ret.TrimStart(charsToTrim);
                    ret.TrimEnd(charsToTrim);
                    double value, percent;
                    value = Convert.ToDouble(ret);
                    if ((value >= 0) && (value <= 32))
                    {
                        percent = (value / 32) * 100;
                        return string.Format("{1} {0}%", percent, Resources.text_signal_intesity);
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Metoda odosle PIN kod najprv na modem
        /// </summary>
        protected bool SetPINCode()
        {
            // Reads the SIM state first. READY needs nothing, and only the plain SIM PIN state
            // makes the method send PINCode. The PIN2, PUK and PUK2 states are logged for manual
            // action and return false.
            Thread.Sleep(50);
            string ret = SendATCommandAndReceiveAnswer(GSMModemCommands.IsPINCodeNeeded());
            if (ret.IndexOf("+CPIN: READY") > -1)
                return true;
            if (ret.IndexOf("ERROR:") > -1)
            {
                ShowLastError(ret);
                return false;
            }

            // The PIN2 reply also contains "+CPIN: SIM PIN", hence the second test; the PUK test
            // below guards against PUK2 in the same way.
            if (ret.IndexOf("+CPIN: SIM PIN") > -1 && ret.IndexOf("+CPIN: SIM PIN2") == -1)
            {
                // Three retries allow up to four 5-second read timeouts for the SIM to answer. A
                // reply with neither ERROR nor OK falls through to the checks below, which test
                // the first reply and end with false.
                string ret2 = SendATCommandAndReceiveAnswer(GSMModemCommands.SetPINCode(PINCode), 3);
                if (ret2.IndexOf("ERROR") > -1)
                {
                    ShowLastError(ret2);
                    return false;
                }
                if (ret2.IndexOf("OK") > -1)
                {
                    LogFile.AddLog(Resources.pin_code_enter_success, LogEvents.always);
                    return true;
                }
            }
            if (ret.IndexOf("+CPIN: SIM PUK") > -1 && ret.IndexOf("+CPIN: SIM PUK2") == -1)
            {
                LogFile.AddLog(Resources.puk_code_setting, LogEvents.always);
                return false;
            }
            if (ret.IndexOf("+CPIN: SIM PIN2") > -1)
            {
                LogFile.AddLog(Resources.pin2_code_setting, LogEvents.always);
                return false;
            }
            if (ret.IndexOf("+CPIN: SIM PUK2") > -1)
            {
                LogFile.AddLog(Resources.puk2_code_setting, LogEvents.always);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Metoda vlozi kod odosielajuceho smsMesageCenter
        /// </summary>
        protected bool SetServiceCenterAddress()
        {
            // The address is written only when querying it returns ERROR; any other reply is taken
            // as an address already set, and the method returns true. After writing, an ERROR
            // reply returns false and anything else returns true.
            string ret = SendATCommandAndReceiveAnswer(GSMModemCommands.IsServiceCenterAddressNeeded());
            if (ret.IndexOf("ERROR") > -1)
            {
                ret = SendATCommandAndReceiveAnswer(GSMModemCommands.SetServiceCenterAddress(ServiceCenterAddress));
                if (ret.IndexOf("ERROR") > -1)
                {
                    ShowLastError(ret);
                    return false;
                }
                if (ret.IndexOf("OK") > -1)
                {
                    LogFile.AddLog(Resources.sms_center_enter_success, LogEvents.normal);
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Method for sending all user sms
        /// </summary>
        protected bool SendAllGroupSMS()
        {
            // Vytvorime pole, ktore bude obsahovat data o odosielanych sms
            GroupSMSStruct[] sms;
            // Only a positive count is processed; -1 from a database error and 0 both skip this
            // pass.
            int result = GetAllGroupSMS(out sms);
            if (result > 0)
            {
                foreach (GroupSMSStruct smsItem in sms)
                {
                    // GetAllGroupSMS has already flagged the whole batch as sent, so messages left
                    // over when the server stops stay flagged and are not read again.
                    if (IsSMSServerRunning == false)
                        return true;

                    int groupId = smsItem.groupID;
                    string smsText = smsItem.smsText;
                    string timestamp = smsItem.timestamp;

                    RecipientData[] recipients;
                    // After a database error the count is 0 and recipients is null, so the message
                    // goes to nobody.
                    result = GetRecipientsInGroup(groupId, out recipients);
                    if (result > 0)
                    {
                        foreach (RecipientData recipient in recipients)
                        {
                            // Empty numbers and empty texts are only warned about; SendSMS is
                            // still called and its result recorded.
                            if (recipient.phoneNumber.Length == 0)
                            {
                                LogFile.AddLog(Resources.error_no_phone_number, LogEvents.warning);
                            }
                            if (smsText.Length == 0)
                                LogFile.AddLog(Resources.error_no_sms_text, LogEvents.warning);

                            // SMS will be sent
                            int messageRef = SendSMS(recipient.phoneNumber, smsText, timestamp);
                            // One state row per recipient: state 0 with the returned reference, or
                            // state 1 with "-1". The stored timestamp is the egTimestamp value
                            // from GroupSMSList.
                            SMSStateStruct smsState = new SMSStateStruct();
                            smsState.recordID = smsItem.ID;
                            smsState.phoneNumberOrComputerName = recipient.phoneNumber;
                            smsState.timestamp = smsItem.timestamp;
                            smsState.messageReference = messageRef.ToString();
                            if (messageRef > -1)
                            {
                                smsState.smsState = 0;
                            }
                            else
                            {
                                smsState.smsState = 1;
                                LogFile.AddLog(Resources.error_send_sms, LogEvents.error);
                            }
                            if (WriteSMSStateForGroupSMS(smsState) == false)
                                LogFile.AddLog(Resources.error_write_sent_sms, LogEvents.error);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Method for sending all common sms
        /// </summary>
        protected bool SendAllCustomSMS()
        {
            CustomSMSStruct[] sms;

            // Same flow as SendAllGroupSMS, with one recipient per row. The state row records
            // computerName instead of the number.
            int result = GetCustomSMS(out sms);
            if (result > 0)
            {
                foreach (CustomSMSStruct smsItem in sms)
                {
                    if (IsSMSServerRunning == false)
                        return true;

                    if (smsItem.senderPhone.Length == 0)
                        LogFile.AddLog(Resources.error_no_phone_number, LogEvents.warning);
                    if (smsItem.smsText.Length == 0)
                        LogFile.AddLog(Resources.error_no_sms_text, LogEvents.warning);

                    int messageRef = SendSMS(smsItem.senderPhone, smsItem.smsText, smsItem.timeStamp);

                    SMSStateStruct smsState = new SMSStateStruct();
                    smsState.recordID = smsItem.ID;
                    smsState.phoneNumberOrComputerName = smsItem.computerName;
                    smsState.timestamp = smsItem.timeStamp;
                    smsState.messageReference = messageRef.ToString();
                    if (messageRef > -1)
                    {
                        smsState.smsState = 0;
                    }
                    else
                    {
                        smsState.smsState = 1;
                        LogFile.AddLog(Resources.error_send_sms, LogEvents.error);
                    }
                    if (WriteSMSStateForUserSMS(smsState) == false)
                        LogFile.AddLog(Resources.error_write_sent_sms, LogEvents.error);
                }
            }
            return true;
        }

        /// <summary>
        /// Metoda precita vsetky SMS spravy a vlozi ich do databazy
        /// </summary>
        protected bool ReadAllReceivedSMS()
        {
            // Loops until the modem lists no more stored messages, since each message is deleted
            // once stored.
            while (true)
            {
                if (IsSMSServerRunning == false)
                    return true;
                int smsPos = -1;
                // A message that cannot be read or stored stays on the modem and ends this pass, as
                // the same index would come back at once; the next pass tries it again.
                if (GetSMSIndex(out smsPos))
                {
                    ReceivedSMSStruct sms;
                    // ReadSMS decodes the PDU. smsType 6 or 2 routes the message to
                    // WriteSMSDeliveryStatus, keyed by its reference number; any other type is
                    // stored in ReceivedSMSList. DeleteSMS runs only after storing succeeds, so a
                    // failed write leaves the message on the modem.
                    if (ReadSMS(smsPos, out sms))
                    {

                        // Regular SMS
                        if (sms.smsType != 6 && sms.smsType != 2) // 0x01000 nazaj odoslany a zacachovany v SC
                        {
                            if (WriteReceivedSMS(sms) == false)
                            {
                                LogFile.AddLog(Resources.error_write_received_sms, LogEvents.error);
                                break;
                            }
                        }
                        // SMS Status Report
                        else
                            if (WriteSMSDeliveryStatus(sms.messageReferenceNumber, sms.timeStamp, sms.smsStatusDescription) == false)
                            {
                                LogFile.AddLog(Resources.error_write_delivery, LogEvents.error);
                                break;
                            }
                        // The delete result is not checked; the next GetSMSIndex call lists
                        // whatever is still stored.
                        DeleteSMS(smsPos);
                    }
                    else
                        break;

                }
                else
                    break;
            }
            return true;
        }

        /// <summary>
        /// Metoda zasle textovu SMS spravu
        /// </summary>
        protected int SendSMS(string phoneNumber, string smsText, string timestamp)
        {
            // Converts the number and text into a PDU. The returned length is the value +CMGS
            // needs, and pdu.SMSTextInPDUFormat holds the string sent after the prompt.
            PduSMSformat pdu = new PduSMSformat();
            pdu.SenderNumber = phoneNumber;
            pdu.SMSText = smsText;
            int dataLength = pdu.ConvertToPDUFormat();
            Thread.Sleep(500);
            // The length passed to +CMGS comes from the PDU conversion; the modem then answers
            // with a prompt, which ReadModemAnswer detects.
            string s = SendATCommandAndReceiveAnswer(string.Format("AT+CMGS={0}\r", dataLength));
            Thread.Sleep(1000);
            s += SendATCommandAndReceiveAnswer(string.Format("{0}\u001A", pdu.SMSTextInPDUFormat), 3);
            // Both replies are joined, so "+CMGS:" and "OK" may come from either. Example:
            // "...+CMGS: 45\r\n\r\nOK" is cut after "+CMGS:" to " 45\r...", then at the first CR
            // to " 45". Convert.ToInt32 gives 45, the reference that status reports later carry.
            if (s.IndexOf("+CMGS:") > -1 && s.IndexOf("OK") > -1)
            {
                int index = s.IndexOf("+CMGS:");
                s = s.Remove(0, index + 6);
                index = s.IndexOf("\r");
                s = s.Remove(index, s.Length - index);
                int messageRef = Convert.ToInt32(s);
                LogFile.AddLog(string.Format("{2} {0} \n {1}", phoneNumber, smsText, Resources.text_sent_sms), LogEvents.sendSMS);
                return messageRef;
            }
            else
            {
                // Any other reply returns -1, including an empty one after a timeout; only an
                // ERROR reply is decoded and logged through ShowLastError.
                if (s.IndexOf("ERROR") > -1)
                {
                    ShowLastError(s);
                    return -1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Metoda precita SMS spravu na modeme v poradi zadanou v smsPos
        /// </summary>
        protected bool ReadSMS(int smsPos, out ReceivedSMSStruct smsStruct)
        {
            // Strips the +CMGR header to leave the bare PDU. Example: "+CMGR:
            // 0,,24\r\n<pdu>\r\n\r\nOK" loses the text up to ":", then two comma-separated fields,
            // then the rest of that line. Removing every CR, LF and "OK" leaves "<pdu>". The PDU
            // itself is hexadecimal, with no O or K, so the "OK" removal cannot touch it.
            smsStruct = new ReceivedSMSStruct();
            string s = SendATCommandAndReceiveAnswer(GSMModemCommands.ReadSMS(smsPos));
            if (s.IndexOf("+CMGR:") > -1 && s.IndexOf("OK") > -1)
            {
                int index = s.IndexOf(":");
                s = s.Remove(0, index + 1);
                index = s.IndexOf(",");
                if (index > -1)
                {
                    s = s.Remove(0, index + 1);
                }
                index = s.IndexOf(",");
                if (index > -1)
                {
                    s = s.Remove(0, index + 1);
                }

                index = s.IndexOf("\r");
                if (index > -1)
                {
                    s = s.Remove(0, index + 1);
                }

                s = s.Replace("\r", "");
                s = s.Replace("\n", "");
                s = s.Replace("OK", "");

                PduSMSformat pdu = new PduSMSformat();
                pdu.SMSTextInPDUFormat = s;

                // ConvertToTextFormat decodes the PDU set above and returns the message type; the
                // fields below are read from pdu only after that call.
                smsStruct.smsType = pdu.ConvertToTextFormat();
                smsStruct.serviceCenterAddress = pdu.ServiceCenterAddress;
                smsStruct.senderPhoneNumber = pdu.SenderNumber;
                smsStruct.serviceCenterTimestamp = pdu.ServiceTimeStamp;
                smsStruct.smsText = pdu.SMSText;
                smsStruct.timeStamp = pdu.DeliverServiceTimeStamp;
                smsStruct.receivedSMSStatus = pdu.SMSStatusReport;
                smsStruct.smsStatusDescription = pdu.SMSStatusReportDescription;
                smsStruct.messageReferenceNumber = pdu.MessageReferenceNumber;
                // Loggovanie
                // Regular SMS
                if (smsStruct.smsType != 6 && smsStruct.smsType != 2)
                    LogFile.AddLog(
                        string.Format("{3} \n {4} {0} \n {5} {1} \n {2}",
                        smsStruct.senderPhoneNumber,
                        smsStruct.serviceCenterTimestamp,
                        smsStruct.smsText,
                        Resources.text_received_sms,
                        Resources.text_from,
                        Resources.text_timestamp
                        ),
                        LogEvents.receiveSMS);
                else
                    LogFile.AddLog(
                        string.Format("{0}\n {1} ({3} {2})",
                        Resources.text_delivery_report,
                        smsStruct.smsStatusDescription,
                        smsStruct.timeStamp,
                        Resources.text_timestamp
                        ),
                        LogEvents.receiveSMS);
                // The caller deletes the message from modem storage once it is stored.
                return true;
            }
            // Replies with neither +CMGR:/OK nor ERROR also return false, such as an empty answer
            // after a timeout, and that ends the pass in ReadAllReceivedSMS.
            if (s.IndexOf("ERROR") > -1)
            {
                ShowLastError(s);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Metoda vymaze SMS spravu z modemu v prislusnej pamati v poradi stanovenej v smsPos
        /// </summary>
        protected bool DeleteSMS(int smsPos)
        {
            // Returns true only for an OK reply. ERROR and any other reply give false without
            // decoding the error.
            string ret = SendATCommandAndReceiveAnswer(GSMModemCommands.DeleteSMS(smsPos));
            if (ret.IndexOf("OK") > -1)
                return true;
            if (ret.IndexOf("ERROR") > -1)
                return false;
            return false;
        }

        /// <summary>
        /// Metoda nastavuje format odosielania a prijimania SMS
        /// </summary>
        /// <param name="smsFormat">0 ==> PDU FORMAT</param>
        protected bool SetPreferredMessageFormat(int smsFormat)
        {
            // The format number is passed as text; only an ERROR reply is decoded through
            // ShowLastError.
            string ret = SendATCommandAndReceiveAnswer(GSMModemCommands.PreferredMessageFormat(smsFormat.ToString()));
            if (ret.IndexOf("OK") > -1)
                return true;
            if (ret.IndexOf("ERROR") > -1)
            {
                ShowLastError(ret);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Metoda najde index citanej SMS v poradi stanovenom v smsIndex parametri
        /// </summary>
        protected bool GetSMSIndex(out int smsIndex)
        {
            // Takes the index of the first listed message only: the digits between the first ":"
            // and the next ",". Example: "+CMGL: 3,1,,24..." gives 3. Each call lists storage
            // again, which is why ReadAllReceivedSMS deletes a message before asking for the next.
            // With nothing listed and no ERROR, false means no message is waiting.
            smsIndex = -1;
            string s = SendATCommandAndReceiveAnswer(GSMModemCommands.SMSIndex());
            if (s.IndexOf("+CMGL") > -1)
            {
                int index = s.IndexOf(":");
                int index2 = s.IndexOf(",", index);
                smsIndex = Convert.ToInt32(s.Substring((index + 1), (index2 - index - 1)));
                return true;
            }
            if (s.IndexOf("ERROR") > -1)
            {
                ShowLastError(s);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Metoda odosle dany AT Command na modem a precita jeho odpoved
        /// po precitani odpovede sa vrati subor ako string, bez posledneho riadka, v ktorom sa odosielal prikaz
        /// </summary>
        private string SendATCommandAndReceiveAnswer(string ATCommand)
        {
            // Zero retries: a single read timeout ends the wait, so the reply may be empty.
            return SendATCommandAndReceiveAnswer(ATCommand, 0);
        }

        /// <summary>
        /// Metoda odosle dany AT Command na modem a precita jeho odpoved
        /// po precitani odpovede sa vrati subor ako string, bez posledneho riadka, v ktorom sa odosielal prikaz
        /// </summary>
        private string SendATCommandAndReceiveAnswer(string ATCommand, byte repeatReadingAfterTimeout)
        {
            // commandlength is the command plus one character, the least text a reply must exceed
            // before the echoed command is stripped.
            int commandlength = ATCommand.Length + 1;
            // Stale input from an earlier exchange is discarded so it cannot be mixed into this
            // reply.
            modemSerialPort.DiscardInBuffer();
            modemSerialPort.DiscardOutBuffer();

            try
            {
                // A failed write is only logged. The method still waits and reads, so the caller
                // gets an empty or unrelated answer, not an exception.
                modemSerialPort.WriteLine(ATCommand);
                LogFile.AddLog(">> " + ATCommand, LogEvents.modemCommands);
            }
            catch (ArgumentNullException ex)
            {
                LogFile.AddLog(Resources.com_port_write + ex.Message, LogEvents.error);
            }
            catch (InvalidOperationException ex)
            {
                LogFile.AddLog(Resources.com_port_write + ex.Message, LogEvents.error);
            }
            catch (TimeoutException ex)
            {
                LogFile.AddLog(Resources.com_port_write + ex.Message, LogEvents.error);
            }

            // Gives the modem 500 ms to start answering before reading begins.
            Thread.Sleep(500);

            ReadModemAnswer(repeatReadingAfterTimeout);
            string ret = modemAnswer;

            LogFile.AddLog("<< " + modemAnswer, LogEvents.modemCommands);

            int index;
            if (ret.Length > commandlength)
            {
                // Replace removes every occurrence of the command text, not only the echo at the
                // start.
                index = ret.IndexOf(ATCommand);
                if (index > -1)
                    ret = ret.Replace(ATCommand, "");
            }

            int count = -1;

            // Everything from the last CR on is dropped. Example: "\r\nOK\r\n" becomes "\r\nOK",
            // so the line ending after the final result never reaches callers.
            if ((count = ret.LastIndexOf("\r")) != -1)
                ret = ret.Remove(count);

            return ret;
        }
        // Citacia metoda
        protected void ReadModemAnswer(byte repeatReadingAfterTimeout)
        {
            // Collects a reply into modemAnswer until it holds "OK" or "ERROR" followed by a CR,
            // or both the echoed "+CMGS=" and the ">" prompt. Each timeout adds to count, and
            // reading stops once count reaches repeatReadingAfterTimeout. A value of 3 therefore
            // allows four timeouts, about 20 s at the 5 s read timeout. A closed port ends the
            // read at once.
            modemAnswer = string.Empty;
            byte count = 0;
            while (true)
            {
                Thread.Sleep(200);
                string str;
                try
                {
                    // ReadLine waits up to the 5 s read timeout for a newline and drops it from
                    // the returned text. A blank line returns empty, and only the terminator
                    // checks below run.
                    str = modemSerialPort.ReadLine();
                    // ReadLine returns the first line, then ReadExisting drains whatever is
                    // buffered (only when bytes are buffered, as ReadExisting on an empty buffer
                    // waits out the read timeout); the 100 ms pause gives the modem time to send
                    // the rest before the buffer is seen as empty.
                    while (str.Length > 0)
                    {
                        Thread.Sleep(100);
                        modemAnswer += str;
                        str = modemSerialPort.BytesToRead > 0 ? modemSerialPort.ReadExisting() : string.Empty;
                    }

                }
                catch (InvalidOperationException ex)
                {
                    LogFile.AddLog(Resources.com_port_read + ex.Message, LogEvents.error);
                    break; // Exception pri chybe a port nie je potom ani otvoreny.
                }
                catch (TimeoutException ex)
                {
                    LogFile.AddLog(Resources.com_port_read + ex.Message, LogEvents.error);
                    if (count == repeatReadingAfterTimeout)
                        break;
                    count++;
                    Thread.Sleep(100);
                    continue;
                }
                // A terminator counts only when a CR follows it in the collected text, so a reply
                // cut off mid-line keeps the loop reading.
                int index = modemAnswer.IndexOf("OK");
                if (index > -1)
                {
                    int index2 = modemAnswer.IndexOf("\r", index);
                    if (index2 > -1)
                        break;
                }
                int index3 = modemAnswer.IndexOf("ERROR");
                if (index3 > -1)
                {
                    int index4 = modemAnswer.IndexOf("\r", index3);
                    if (index4 > -1)
                        break;
                }
                // The prompt check relies on the raw answer still holding the echoed command text,
                // since SendATCommandAndReceiveAnswer strips the echo only after this loop
                // returns.
                if (modemAnswer.IndexOf("+CMGS=") > -1 && modemAnswer.IndexOf(">") > -1)
                    break;
            }
        }
        #endregion
    }
}
