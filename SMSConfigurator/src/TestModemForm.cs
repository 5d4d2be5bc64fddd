/*
 * A Windows form that tests a GSM modem when it is first shown. It opens a serial port and sends a
 * fixed sequence of AT commands, and each reply is appended to a read-only text box under a
 * localized heading. The caller sets SelectedPortName and PinCode before showing the form, because
 * the Shown handler reads both and runs the whole test once on the UI thread. An optional Language
 * setting in the executable's config picks the culture for those headings.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
using System.Configuration;
using System.Reflection;

namespace SMSConfigurator
{
    public class TestModemForm : Form
    {
        /// <summary>
        /// Set only through SelectedPortName and read once, when the port is opened.
        /// </summary>
        protected string portName;
        /// <summary>
        /// An empty string skips PIN entry. If it is left null, reading its Length throws inside
        /// the try, so the test ends with the exception message.
        /// </summary>
        protected string pinCode;

        public TestModemForm()
        {            
            // Settings["Language"] is null when the key is absent, and the current UI culture is
            // then left as it is.
            Configuration config = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
            if (config.AppSettings.Settings["Language"] != null)
            {
                //Set a language
                System.Collections.Hashtable cultures = new System.Collections.Hashtable();
                cultures.Add("Slovak", new System.Globalization.CultureInfo("sk"));
                cultures.Add("English", new System.Globalization.CultureInfo("en"));
                string actCulture = config.AppSettings.Settings["Language"].Value;
                // This runs on the UI thread, so the resource texts appended later in Shown come
                // out in this language. A Language other than Slovak or English keeps the current
                // culture, since other values are not in the table.
                System.Threading.Thread.CurrentThread.CurrentUICulture = (System.Globalization.CultureInfo)cultures[actCulture] ?? System.Threading.Thread.CurrentThread.CurrentUICulture;
            }
            InitializeComponent();
        }

        /// <summary>
        /// This property is write-only, and it must be assigned before the form is shown.
        /// </summary>
        public string SelectedPortName
        {
            set
            {
                portName = value;
            }
        }

        public string PinCode
        {
            set
            {
                pinCode = value;
            }
        }

        private void TestModemForm_Shown(object sender, EventArgs e)
        {
            // All settings are applied before Open, which uses them.
            SerialPort port = new SerialPort();
            try
            {
                port.PortName = portName;
                port.BaudRate = 9600;
                // The timeouts are in milliseconds. A write that stays blocked longer than 5
                // seconds throws and ends up in the catch.
                port.ReadTimeout = 5000;
                port.WriteTimeout = 5000;
                port.DtrEnable = true;
                port.RtsEnable = true;
                port.Open();

                // WriteLine adds the port's NewLine after the explicit CR. ATE0 turns off command
                // echo, so later replies do not repeat the command text.
                port.WriteLine("ATE0\r"); Thread.Sleep(500);
                // Only what is already buffered is read, without waiting (Mono's ReadExisting waits
                // on an empty buffer), so each command is followed by a fixed sleep to let the reply
                // arrive.
                string found = port.BytesToRead > 0 ? port.ReadExisting() : string.Empty;

                // Only a reply containing OK counts as a modem being present. No reply within the
                // 500 ms wait also leads to the "none" text.
                if (found.Contains("OK"))
                {
                    richTextBox1.AppendText(global::SMSConfigurator.Properties.Resources.text_test_PIN_code_description + "\n");

                    port.WriteLine("AT+CPIN?\r"); Thread.Sleep(500);
                    found = port.ReadExisting();
                    // Removing the CRLF pairs and OK leaves just the status text, for example
                    // "+CPIN: READY" or "+CPIN: SIM PIN".
                    found = found.Replace("\r\n", "");
                    found = found.Replace("OK", "");
                    richTextBox1.AppendText(found + "\n\n");

                    if (pinCode.Length > 0 && found.Contains("SIM PIN"))
                    {
                        //zadat PIN kod
                        richTextBox1.AppendText(global::SMSConfigurator.Properties.Resources.text_test_PIN_code_try + "\n");

                        port.WriteLine(string.Format("AT+CPIN={0}\r", pinCode)); Thread.Sleep(3000);
                        found = port.ReadExisting();

                        // The reply read after the 3 second wait decides the result. Anything
                        // without OK, including an empty buffer, is reported as a PIN error.
                        if (found.Contains("OK"))
                        {
                            richTextBox1.AppendText(global::SMSConfigurator.Properties.Resources.text_test_PIN_code_OK + "\n\n");
                        }
                        else
                        {
                            richTextBox1.AppendText(global::SMSConfigurator.Properties.Resources.text_test_PIN_code_error + "\n\n"); 
                        }
                    }

                    //prikaz pre identifikaciu zariadenia
                    richTextBox1.AppendText(global::SMSConfigurator.Properties.Resources.text_test_modem_description + "\n");

                    port.WriteLine("ATI\r"); Thread.Sleep(500);
                    found = port.ReadExisting();
                    // Only leading and trailing CR and LF are trimmed, and interior line breaks
                    // stay. For example, "\r\nX\r\n\r\nOK\r\n" becomes "X" after OK is removed and
                    // both ends are trimmed. Replace also deletes any "OK" inside the text.
                    char[] trimChars = new char[] { '\r', '\n' };
                    found = found.Replace("OK", "");
                    found = found.TrimStart(trimChars); 
                    found = found.TrimEnd(trimChars);
                    richTextBox1.AppendText(found + "\n\n");


                    //prikaz pre zistovanie operatora
                    richTextBox1.AppendText(global::SMSConfigurator.Properties.Resources.text_test_network_description + "\n");

                    // Mode 0 selects the operator automatically, and format 2 makes the query
                    // below report it numerically. If this command fails, only the heading is
                    // shown.
                    port.WriteLine("AT+COPS=0,2\r"); Thread.Sleep(500);
                    found = port.ReadExisting();
                    if (found.Contains("OK"))
                    {
                        port.WriteLine("AT+COPS?\r"); Thread.Sleep(500);
                        found = port.ReadExisting();
                        found = found.Replace("OK", "");
                        found = found.TrimStart(trimChars); 
                        found = found.TrimEnd(trimChars);
                        richTextBox1.AppendText(found + "\n\n");
                    }

                    //prikaz pre zistovanie cisla SMS oznamovata
                    richTextBox1.AppendText(global::SMSConfigurator.Properties.Resources.text_test_SMS_center_description + "\n");

                    // The reply carries the SMS service centre address, cleaned the same way as
                    // the ATI reply.
                    port.WriteLine("AT+CSCA?\r"); Thread.Sleep(500);
                    found = port.ReadExisting();
                    found = found.Replace("OK", "");
                    found = found.TrimStart(trimChars);
                    found = found.TrimEnd(trimChars);
                    richTextBox1.AppendText(found + "\n\n");
                }
                else
                {
                    richTextBox1.AppendText(global::SMSConfigurator.Properties.Resources.text_test_modem_none);
                }
                // This closes the port on the normal path; the catch closes it when a step fails.
                port.Close();
            }
            catch (Exception exc)
            {
                // Any failure closes the port and ends the test; the text appended so far stays in
                // the window, followed by the error.
                if (port.IsOpen)
                {
                    port.Close();
                }
                // The same message goes to the console and to the text box.
                Console.WriteLine(exc.Message);
                richTextBox1.AppendText(exc.Message + "\n");
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This builds one read-only RichTextBox that fills the window. It also subscribes Shown,
        /// which is the only thing that starts the test.
        /// </summary>
        private void InitializeComponent()
        {
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // richTextBox1
            // 
            this.richTextBox1.DetectUrls = false;
            this.richTextBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBox1.Location = new System.Drawing.Point(0, 0);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size(292, 266);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "";
            // 
            // TestModemForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Controls.Add(this.richTextBox1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TestModemForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Test Modem";
            this.Shown += new System.EventHandler(this.TestModemForm_Shown);
            this.ResumeLayout(false);
        }
        #endregion
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// This box is the only place the test writes its results.
        /// </summary>
        private System.Windows.Forms.RichTextBox richTextBox1;
    }
}
