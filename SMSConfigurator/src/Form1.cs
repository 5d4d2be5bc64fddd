/*
 * Shows the SMS service's settings and status in a report control and lets the user change them.
 * The constructor finds the INI file, builds the controls and calls LoadReport. Each edit action
 * writes to the INI through IniFile and then calls LoadReport again, so the report is refilled
 * from the file rather than from the dialog. The INI path is fixed for the form's lifetime.
 */
using System;
using System.Configuration;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;

namespace SMSConfigurator
{
	/// <summary>
	/// Main window: the SMS service report filled from the INI file the service uses, and the
	/// settings that its buttons edit and save there.
	/// </summary>
	public class Form1 : Form
	{
		/// <summary>
		/// Created in InitializeComponent, so it is null until that has run.
		/// </summary>
		private SMSServiceReport smsServiceReport1;
		private IniFile iniFile;

		public Form1()
		{
			// The INI file is found as the service finds it: the "ini file" setting, else
			// DorvaLia.ini in the working folder.
			System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
			KeyValueConfigurationElement iniSetting = config.AppSettings.Settings["ini file"];
			// An empty value counts as unset and falls back to the file in the working folder.
			if (iniSetting != null && iniSetting.Value.Length > 0)
				iniFile = new IniFile(iniSetting.Value);
			else
				iniFile = new IniFile(Path.Combine(Directory.GetCurrentDirectory(), "DorvaLia.ini"));
			// Must run before LoadReport, which writes into smsServiceReport1; iniFile must
			// already be set for the same reason.
			InitializeComponent();
			LoadReport();
		}

		/// <summary>
		/// Rereads every shown value from the INI on each call, so it picks up outside edits as
		/// well as the dialogs' writes. A missing key gets the default passed to ReadValue, and a
		/// failing service lookup ends in the catch below.
		/// </summary>
		public void LoadReport()
		{
			string dataSource = iniFile.ReadValue("DATABASE", "SMSServerDBName", string.Empty);
			smsServiceReport1.Database_DataSource = dataSource;
			// The data source is wrapped in single quotes so a path with spaces stays one value.
			// The provider falls back to the default when its key is absent. The connection is
			// only built here, never opened.
			smsServiceReport1.DatabaseConnection = new OleDbConnection("Provider=" + iniFile.ReadValue("DATABASE", "SMSServerDBProvider", "Microsoft.ACE.OLEDB.12.0") + "; Data Source='" + dataSource + "'");
			smsServiceReport1.SerialPort_Name = iniFile.ReadValue("COM PORT", "PortName", "COM1");
			smsServiceReport1.Modem_PINcode = iniFile.ReadValue("Modem", "PIN", string.Empty);
			smsServiceReport1.Modem_SMScentre = iniFile.ReadValue("Modem", "SMSService", string.Empty);
			try
			{
				smsServiceReport1.ServiceStatus = new ServiceController("SMSService").Status;
			}
			catch (Exception)
			{
				// A service that can't be queried is shown as not installed.
				smsServiceReport1.ServiceStatus = (ServiceControllerStatus)0;
			}
		}

		public void ShowDatabaseSettings()
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = Properties.Resources.text_db_filter;
			dialog.Title = Properties.Resources.text_open_db_file;
			// Cancelling leaves both the INI and the report untouched; OK stores the full chosen
			// path.
			if (dialog.ShowDialog(this) != DialogResult.OK)
				return;
			iniFile.WriteValue("DATABASE", "SMSServerDBName", dialog.FileName);
			LoadReport();
		}

		public void ShowComPortSettings()
		{
			// BaudRate is saved along with the port name, although LoadReport shows only the port.
			EditSettings("COM PORT", new string[] { "PortName", "BaudRate" }, new string[] { "COM1", "9600" });
		}

		public void ShowModemSettings()
		{
			EditSettings("Modem", new string[] { "PIN", "SMSService" }, new string[] { string.Empty, string.Empty });
		}

		/// <summary>
		/// A small dialog with one text box for each key of the section; OK saves them to the INI.
		/// </summary>
		private void EditSettings(string section, string[] keys, string[] defaults)
		{
			Form dialog = new Form();
			dialog.Text = section;
			dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
			dialog.StartPosition = FormStartPosition.CenterParent;
			dialog.MinimizeBox = dialog.MaximizeBox = dialog.ShowInTaskbar = false;
			// The height grows by 28 pixels per key, the same step used for each row below.
			dialog.ClientSize = new Size(300, 40 + keys.Length * 28);
			TextBox[] boxes = new TextBox[keys.Length];
			// keys and defaults are read by the same index, so defaults needs at least as many
			// entries as keys.
			for (int i = 0; i < keys.Length; i++)
			{
				Label label = new Label();
				label.Text = keys[i];
				label.SetBounds(10, 12 + i * 28, 90, 20);
				boxes[i] = new TextBox();
				boxes[i].Name = keys[i];
				boxes[i].Text = iniFile.ReadValue(section, keys[i], defaults[i]);
				boxes[i].SetBounds(100, 10 + i * 28, 190, 20);
				dialog.Controls.Add(label);
				dialog.Controls.Add(boxes[i]);
			}
			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.SetBounds(130, 12 + keys.Length * 28, 75, 23);
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.SetBounds(215, 12 + keys.Length * 28, 75, 23);
			dialog.Controls.Add(ok);
			dialog.Controls.Add(cancel);
			// Enter and Esc act as OK and Cancel through AcceptButton and CancelButton.
			dialog.AcceptButton = ok;
			dialog.CancelButton = cancel;
			// Only OK saves. Every key is then written back even when unchanged, which adds any
			// key that was missing from the INI.
			if (dialog.ShowDialog(this) != DialogResult.OK)
				return;
			for (int i = 0; i < keys.Length; i++)
				iniFile.WriteValue(section, keys[i], boxes[i].Text);
			LoadReport();
		}

		private void InitializeComponent()
		{
			this.smsServiceReport1 = new SMSServiceReport();
			this.SuspendLayout();
			this.smsServiceReport1.Dock = DockStyle.Fill;
			this.smsServiceReport1.Name = "smsServiceReport1";
			this.ClientSize = new Size(490, 255);
			this.Controls.Add(this.smsServiceReport1);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = Properties.Resources.text_app_name;
			this.ResumeLayout(false);
		}
	}
}
