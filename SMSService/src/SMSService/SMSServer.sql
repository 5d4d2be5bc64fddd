-- Schema of the SMS server database (sqlite3 SMSServer.mdb < SMSServer.sql).
-- Timestamps are ISO text yyyy-MM-dd HH:mm:ss.
CREATE TABLE GroupSMSList (ID INTEGER PRIMARY KEY AUTOINCREMENT, recGroupID INTEGER, egSMSText TEXT, egTimestamp TEXT, smsSent INTEGER DEFAULT 0);
CREATE TABLE RecipientList (ID INTEGER PRIMARY KEY AUTOINCREMENT, usName TEXT, usSurname TEXT, usPhoneNumber TEXT, usDescription TEXT);
CREATE TABLE RecipientGroupRelations (recipientID INTEGER, groupID INTEGER);
CREATE TABLE GroupSMSStates (ID INTEGER PRIMARY KEY AUTOINCREMENT, recordID INTEGER, usPhoneNumber TEXT, smsState INTEGER, smsTimestamp TEXT, smsMsgRef TEXT, smsDeliveryTimestamp TEXT, smsDeliveryStatus TEXT);
CREATE TABLE SimpleSMSList (ID INTEGER PRIMARY KEY AUTOINCREMENT, usSenderPhone TEXT, usSMSText TEXT, usComputerName TEXT, usTimeStamp TEXT, smsSent INTEGER DEFAULT 0);
CREATE TABLE SimpleSMSStates (ID INTEGER PRIMARY KEY AUTOINCREMENT, recordID INTEGER, usComputerName TEXT, smsState INTEGER, smsTimestamp TEXT, smsMsgRef TEXT, smsDeliveryTimestamp TEXT, smsDeliveryStatus TEXT);
CREATE TABLE ReceivedSMSList (ID INTEGER PRIMARY KEY AUTOINCREMENT, recSenderPhoneNumber TEXT, recSendTimeStamp TEXT, recSMSText TEXT);
CREATE TABLE UserList (ID INTEGER PRIMARY KEY AUTOINCREMENT, usNick TEXT, usFullName TEXT, usPassword TEXT);
