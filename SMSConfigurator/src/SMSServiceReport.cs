/*
 * A user control that shows the SMS service's settings (status, database source, serial port, PIN
 * and SMS centre) in read-only text boxes, filled by the host form through mostly write-only
 * properties. Setting ServiceStatus recolours the status box and enables or disables every button
 * on the control together. The settings buttons ask the parent Form1 to open the matching settings
 * page. The test buttons either validate the assigned database connection or open a modal modem
 * test dialog with the shown port and PIN. The constructor picks the UI culture from the
 * application configuration before the designer code loads the localized resources.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Configuration;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.Drawing;
using System.IO;

namespace SMSConfigurator {

	/// <summary>
	/// Summary description for SMSServiceReport.
	/// </summary>
	public class SMSServiceReport : System.Windows.Forms.UserControl {

	  private System.ComponentModel.IContainer components = null;
	  private System.Windows.Forms.Label label1;
	  private System.Windows.Forms.TextBox serviceStatusTextBox;
	  private System.Windows.Forms.Label label2;
	  private System.Windows.Forms.Label label4;
	  private System.Windows.Forms.TextBox dataSourceTextBox;
	  private System.Windows.Forms.Button button1;
	  private System.Windows.Forms.TextBox serialPortNameTextBox;
	  private System.Windows.Forms.Label label6;
	  private System.Windows.Forms.Button button2;
	  private System.Windows.Forms.Label label14;
	  private System.Windows.Forms.Button button3;
	  private System.Windows.Forms.TextBox smsCentreTextBox;
	  private System.Windows.Forms.TextBox pinCodeTextBox;
	  private System.Windows.Forms.Label label10;
	  private System.Windows.Forms.Label label12;
	  private System.Windows.Forms.Label label13;
	  private System.Windows.Forms.Button btnTestConnection;
	  private System.Windows.Forms.Button btnTestModem;

	  /// <summary>
	  /// The connection the host assigns through DatabaseConnection replaces this default, and
	  /// btnTestConnection validates whichever one is current.
	  /// </summary>
	  private System.Data.OleDb.OleDbConnection oleDbConnection = new System.Data.OleDb.OleDbConnection();
 	  /// <summary>
 	  /// Buttons are enabled only for Stopped and for the default branch, which also catches Paused
 	  /// and the pause or continue pending states under the not-installed text; Running and both
 	  /// pending states disable them.
 	  /// </summary>
 	  public System.ServiceProcess.ServiceControllerStatus ServiceStatus { 
	    set { 
		  switch (value) {
		    case ServiceControllerStatus.Stopped: 
			  serviceStatusTextBox.Text = Properties.Resources.status_stopped; 
			  serviceStatusTextBox.BackColor = Color.PeachPuff;
			  SetButtonsEnableState(true);
			  break;                  
		    case ServiceControllerStatus.Running: 
			  serviceStatusTextBox.Text = Properties.Resources.status_running; 
			  serviceStatusTextBox.BackColor = Color.GreenYellow;
			  SetButtonsEnableState(false);
			  break;                   
		    case ServiceControllerStatus.StartPending: 
			  serviceStatusTextBox.Text = Properties.Resources.status_start_pending; 
			  serviceStatusTextBox.BackColor = Color.Orange;
			  SetButtonsEnableState(false);
			  break;                 
		    case ServiceControllerStatus.StopPending: 
			  serviceStatusTextBox.Text = Properties.Resources.status_stop_pending; 
			  serviceStatusTextBox.BackColor = Color.Orange;
			  SetButtonsEnableState(false);
			  break;                  
		    default:
			  serviceStatusTextBox.Text = Properties.Resources.status_not_installed;
			  serviceStatusTextBox.BackColor = Color.Pink;
			  SetButtonsEnableState(true);
			  break;
		  } 
		} 
      }

	  /// <summary>
	  /// Write-only; btnTestConnection checks File.Exists against this displayed text, so it must
	  /// hold a file path for the test to pass.
	  /// </summary>
	  public string Database_DataSource { set { dataSourceTextBox.Text = value; } }
      public string SerialPort_Name {get { return serialPortNameTextBox.Text; } set { serialPortNameTextBox.Text = value; } }
      /// <summary>
      /// Read back when opening the modem test; the box masks the text with the system password
      /// character.
      /// </summary>
      public string Modem_PINcode { get { return pinCodeTextBox.Text; } set { pinCodeTextBox.Text = value; } }


      public string Modem_SMScentre { set { smsCentreTextBox.Text = value; } }

	  public OleDbConnection DatabaseConnection {
	    set {
	      oleDbConnection = value;
	    }
      }

      /// <summary>
      /// The culture must be set before InitializeComponent, because ApplyResources loads each
      /// control's resources for the CurrentUICulture at that moment.
      /// </summary>
      public SMSServiceReport() {
        // Load settings from application configuration file
        System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
        // With no Language key, the thread's culture stays as it was.
        if ( config.AppSettings.Settings["Language"] != null ) {
          Hashtable hashLanguages = new Hashtable();
          // Loading possiblle languages
	      hashLanguages.Add("Slovak", new CultureInfo("sk"));
	      hashLanguages.Add("English", new CultureInfo("en"));
          // A Language other than Slovak or English keeps the current culture.
          string language = config.AppSettings.Settings["Language"].Value;
          System.Threading.Thread.CurrentThread.CurrentUICulture = (CultureInfo)hashLanguages[language] ?? System.Threading.Thread.CurrentThread.CurrentUICulture;

        }
        
        
        //
		// Required for Windows Form Designer support
		//
		
        InitializeComponent();
      }
	/// <summary> 
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing ) {
	    if( disposing )	{
	     	if(components != null) {
		  	  components.Dispose();
		    }
		}
		base.Dispose(disposing);
    }
	
	#region Component Designer generated code

	private void InitializeComponent() {
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SMSServiceReport));
		this.label1 = new System.Windows.Forms.Label();
		this.serviceStatusTextBox = new System.Windows.Forms.TextBox();
		this.label2 = new System.Windows.Forms.Label();
		this.label4 = new System.Windows.Forms.Label();
		this.dataSourceTextBox = new System.Windows.Forms.TextBox();
		this.button1 = new System.Windows.Forms.Button();
		this.serialPortNameTextBox = new System.Windows.Forms.TextBox();
		this.label6 = new System.Windows.Forms.Label();
		this.button2 = new System.Windows.Forms.Button();
		this.label14 = new System.Windows.Forms.Label();
		this.button3 = new System.Windows.Forms.Button();
		this.smsCentreTextBox = new System.Windows.Forms.TextBox();
		this.pinCodeTextBox = new System.Windows.Forms.TextBox();
		this.label10 = new System.Windows.Forms.Label();
		this.label12 = new System.Windows.Forms.Label();
		this.label13 = new System.Windows.Forms.Label();
		this.btnTestConnection = new System.Windows.Forms.Button();
		this.btnTestModem = new System.Windows.Forms.Button();
		this.SuspendLayout();
		// 
		// label1
		// 
		this.label1.AccessibleDescription = null;
		this.label1.AccessibleName = null;
		resources.ApplyResources(this.label1, "label1");
		this.label1.ForeColor = System.Drawing.Color.Navy;
		this.label1.Name = "label1";
		// 
		// serviceStatusTextBox
		// 
		this.serviceStatusTextBox.AccessibleDescription = null;
		this.serviceStatusTextBox.AccessibleName = null;
		resources.ApplyResources(this.serviceStatusTextBox, "serviceStatusTextBox");
		this.serviceStatusTextBox.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
		this.serviceStatusTextBox.BackgroundImage = null;
		this.serviceStatusTextBox.Cursor = System.Windows.Forms.Cursors.No;
		this.serviceStatusTextBox.ForeColor = System.Drawing.Color.Black;
		this.serviceStatusTextBox.Name = "serviceStatusTextBox";
		this.serviceStatusTextBox.ReadOnly = true;
		this.serviceStatusTextBox.TabStop = false;
		// 
		// label2
		// 
		this.label2.AccessibleDescription = null;
		this.label2.AccessibleName = null;
		resources.ApplyResources(this.label2, "label2");
		this.label2.ForeColor = System.Drawing.Color.Navy;
		this.label2.Name = "label2";
		// 
		// label4
		// 
		this.label4.AccessibleDescription = null;
		this.label4.AccessibleName = null;
		resources.ApplyResources(this.label4, "label4");
		this.label4.Name = "label4";
		// 
		// dataSourceTextBox
		// 
		this.dataSourceTextBox.AccessibleDescription = null;
		this.dataSourceTextBox.AccessibleName = null;
		resources.ApplyResources(this.dataSourceTextBox, "dataSourceTextBox");
		this.dataSourceTextBox.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
		this.dataSourceTextBox.BackgroundImage = null;
		this.dataSourceTextBox.Cursor = System.Windows.Forms.Cursors.No;
		this.dataSourceTextBox.Font = null;
		this.dataSourceTextBox.Name = "dataSourceTextBox";
		this.dataSourceTextBox.ReadOnly = true;
		this.dataSourceTextBox.TabStop = false;
		// 
		// button1
		// 
		this.button1.AccessibleDescription = null;
		this.button1.AccessibleName = null;
		resources.ApplyResources(this.button1, "button1");
		this.button1.BackgroundImage = null;
		this.button1.Font = null;
		this.button1.Name = "button1";
		this.button1.UseVisualStyleBackColor = true;
		this.button1.Click += new System.EventHandler(this.button1_Click);
		// 
		// serialPortNameTextBox
		// 
		this.serialPortNameTextBox.AccessibleDescription = null;
		this.serialPortNameTextBox.AccessibleName = null;
		resources.ApplyResources(this.serialPortNameTextBox, "serialPortNameTextBox");
		this.serialPortNameTextBox.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
		this.serialPortNameTextBox.BackgroundImage = null;
		this.serialPortNameTextBox.Cursor = System.Windows.Forms.Cursors.No;
		this.serialPortNameTextBox.Font = null;
		this.serialPortNameTextBox.Name = "serialPortNameTextBox";
		this.serialPortNameTextBox.ReadOnly = true;
		this.serialPortNameTextBox.TabStop = false;
		// 
		// label6
		// 
		this.label6.AccessibleDescription = null;
		this.label6.AccessibleName = null;
		resources.ApplyResources(this.label6, "label6");
		this.label6.Name = "label6";
		// 
		// button2
		// 
		this.button2.AccessibleDescription = null;
		this.button2.AccessibleName = null;
		resources.ApplyResources(this.button2, "button2");
		this.button2.BackgroundImage = null;
		this.button2.Font = null;
		this.button2.Name = "button2";
		this.button2.UseVisualStyleBackColor = true;
		this.button2.Click += new System.EventHandler(this.button2_Click);
		// 
		// label14
		// 
		this.label14.AccessibleDescription = null;
		this.label14.AccessibleName = null;
		resources.ApplyResources(this.label14, "label14");
		this.label14.Name = "label14";
		// 
		// button3
		// 
		this.button3.AccessibleDescription = null;
		this.button3.AccessibleName = null;
		resources.ApplyResources(this.button3, "button3");
		this.button3.BackgroundImage = null;
		this.button3.Font = null;
		this.button3.Name = "button3";
		this.button3.UseVisualStyleBackColor = true;
		this.button3.Click += new System.EventHandler(this.button3_Click);
		// 
		// smsCentreTextBox
		// 
		this.smsCentreTextBox.AccessibleDescription = null;
		this.smsCentreTextBox.AccessibleName = null;
		resources.ApplyResources(this.smsCentreTextBox, "smsCentreTextBox");
		this.smsCentreTextBox.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
		this.smsCentreTextBox.BackgroundImage = null;
		this.smsCentreTextBox.Cursor = System.Windows.Forms.Cursors.No;
		this.smsCentreTextBox.Font = null;
		this.smsCentreTextBox.Name = "smsCentreTextBox";
		this.smsCentreTextBox.ReadOnly = true;
		this.smsCentreTextBox.TabStop = false;
		// 
		// pinCodeTextBox
		// 
		this.pinCodeTextBox.AccessibleDescription = null;
		this.pinCodeTextBox.AccessibleName = null;
		resources.ApplyResources(this.pinCodeTextBox, "pinCodeTextBox");
		this.pinCodeTextBox.BackColor = System.Drawing.Color.FromArgb(255, 224, 192);
		this.pinCodeTextBox.BackgroundImage = null;
		this.pinCodeTextBox.Cursor = System.Windows.Forms.Cursors.No;
		this.pinCodeTextBox.Font = null;
		this.pinCodeTextBox.Name = "pinCodeTextBox";
		this.pinCodeTextBox.ReadOnly = true;
		this.pinCodeTextBox.TabStop = false;
		this.pinCodeTextBox.UseSystemPasswordChar = true;
		// 
		// label10
		// 
		this.label10.AccessibleDescription = null;
		this.label10.AccessibleName = null;
		resources.ApplyResources(this.label10, "label10");
		this.label10.Name = "label10";
		// 
		// label12
		// 
		this.label12.AccessibleDescription = null;
		this.label12.AccessibleName = null;
		resources.ApplyResources(this.label12, "label12");
		this.label12.Name = "label12";
		// 
		// label13
		// 
		this.label13.AccessibleDescription = null;
		this.label13.AccessibleName = null;
		resources.ApplyResources(this.label13, "label13");
		this.label13.ForeColor = System.Drawing.Color.Navy;
		this.label13.Name = "label13";
		// 
		// btnTestConnection
		// 
		this.btnTestConnection.AccessibleDescription = null;
		this.btnTestConnection.AccessibleName = null;
		resources.ApplyResources(this.btnTestConnection, "btnTestConnection");
		this.btnTestConnection.BackgroundImage = null;
		this.btnTestConnection.Font = null;
		this.btnTestConnection.Name = "btnTestConnection";
		this.btnTestConnection.UseVisualStyleBackColor = true;
		this.btnTestConnection.Click += new System.EventHandler(this.btnTestConnection_Click);
		// 
		// btnTestModem
		// 
		this.btnTestModem.AccessibleDescription = null;
		this.btnTestModem.AccessibleName = null;
		resources.ApplyResources(this.btnTestModem, "btnTestModem");
		this.btnTestModem.BackgroundImage = null;
		this.btnTestModem.Font = null;
		this.btnTestModem.Name = "btnTestModem";
		this.btnTestModem.UseVisualStyleBackColor = true;
		this.btnTestModem.Click += new System.EventHandler(this.btnTestModem_Click);
		// 
		// SMSServiceReport
		// 
		this.AccessibleDescription = null;
		this.AccessibleName = null;
		resources.ApplyResources(this, "$this");
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.BackgroundImage = null;
		this.Controls.Add(this.btnTestModem);
		this.Controls.Add(this.btnTestConnection);
		this.Controls.Add(this.button3);
		this.Controls.Add(this.smsCentreTextBox);
		this.Controls.Add(this.pinCodeTextBox);
		this.Controls.Add(this.label10);
		this.Controls.Add(this.label12);
		this.Controls.Add(this.label13);
		this.Controls.Add(this.label14);
		this.Controls.Add(this.button2);
		this.Controls.Add(this.serialPortNameTextBox);
		this.Controls.Add(this.label6);
		this.Controls.Add(this.button1);
		this.Controls.Add(this.dataSourceTextBox);
		this.Controls.Add(this.label4);
		this.Controls.Add(this.label2);
		this.Controls.Add(this.serviceStatusTextBox);
		this.Controls.Add(this.label1);
		this.Font = null;
		this.Name = "SMSServiceReport";
		this.ResumeLayout(false);
		this.PerformLayout();
	}

	#endregion

	/// <summary>
	/// Matches on the exact runtime type name, so only direct children whose type is Button itself
	/// change; here that covers all five buttons, including both test buttons.
	/// </summary>
	protected void SetButtonsEnableState(bool state) {
	  foreach(Control control in this.Controls) {
	    if(control.GetType().Name == "Button") {
		  control.Enabled = state;
		}
	  }
	}

	private void button2_Click(object sender, System.EventArgs e) 
	{
	  // The control must sit on a Form1 for this cast and call to work; the same holds for the
	  // other two settings buttons.
	  Form1 form1 = (Form1)this.ParentForm;
	  form1.ShowComPortSettings();
	}

	private void button3_Click(object sender, System.EventArgs e)
	{
	  Form1 form1 = (Form1)this.ParentForm;
	  form1.ShowModemSettings();
	}

	private void button1_Click(object sender, System.EventArgs e) 
	{
	  Form1 form1 = (Form1)this.ParentForm;
	  form1.ShowDatabaseSettings();
	}

	private void btnTestConnection_Click(object sender, System.EventArgs e) 
	{
	  // A missing file gives the same error message as a failed validation, so the user cannot
	  // tell the two cases apart.
	  if(File.Exists(dataSourceTextBox.Text)) {
		if(ValidDatabase.Validate(oleDbConnection)) {
		  MessageBox.Show(Properties.Resources.text_connection_OK, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
		} else {
		  MessageBox.Show(Properties.Resources.text_connection_error, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	  } else {
		MessageBox.Show(Properties.Resources.text_connection_error, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);

	  }
	}

	private void btnTestModem_Click(object sender, System.EventArgs e) 
	{
	  // Modal forms are not disposed when they close, so the form is disposed explicitly after
	  // ShowDialog returns.
	  TestModemForm form = new TestModemForm();
	  form.SelectedPortName = SerialPort_Name;
	  form.PinCode = Modem_PINcode;
	  form.ShowDialog();
	  form.Dispose();
	}
  }
}
