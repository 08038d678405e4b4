/*
 * Shows the bank and key texts from Config and lets the user accept the keys; Config must be set
 * before showing, since Load reads it at once. Load takes the accepted flag from Config and
 * disables the button if it is set. A click calls Config.AcceptKey, and only on success updates
 * the flag, the button and the bank text.
 */
namespace NorviVo
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Shows the bank's public keys fetched by HPB (bank data and the hash of each key) so the user
    /// can compare them with the bank's letter, and accepts them.
    /// </summary>
    internal class FormBankKeys : Form
    {
        private TextBox textBoxBank;
        private TextBox textBoxKeys;
        private Button buttonAcceptKeys;
        private Button buttonClose;
        private bool keyAccepted;

        /// <summary>
        /// The texts are German; the calling dialog has already set the thread's culture.
        /// </summary>
        public FormBankKeys(string cultureInfo)
        {
            InitializeComponent();
        }

        internal ClassClientConfiguration Config { get; set; }

        /// <summary>
        /// True if the keys were accepted, now or before.
        /// </summary>
        internal bool IsKeyAccepted()
        {
            return keyAccepted;
        }

        private void InitializeComponent()
        {
            this.textBoxBank = new TextBox();
            this.textBoxKeys = new TextBox();
            this.buttonAcceptKeys = new Button();
            this.buttonClose = new Button();

            this.textBoxBank.Location = new Point(12, 12);
            this.textBoxBank.Size = new Size(460, 110);
            this.textBoxBank.Multiline = true;
            this.textBoxBank.ReadOnly = true;
            this.textBoxBank.TabStop = false;

            this.textBoxKeys.Location = new Point(12, 130);
            this.textBoxKeys.Size = new Size(460, 150);
            this.textBoxKeys.Multiline = true;
            this.textBoxKeys.ReadOnly = true;
            this.textBoxKeys.Font = new Font(FontFamily.GenericMonospace, 9F);
            this.textBoxKeys.TabStop = false;

            this.buttonAcceptKeys.Location = new Point(272, 292);
            this.buttonAcceptKeys.Size = new Size(100, 26);
            this.buttonAcceptKeys.Text = "Akzeptieren";
            this.buttonAcceptKeys.TabIndex = 0;
            this.buttonAcceptKeys.Click += new EventHandler(this.ButtonAcceptKeysClick);

            this.buttonClose.Location = new Point(382, 292);
            this.buttonClose.Size = new Size(90, 26);
            this.buttonClose.Text = "Schliessen";
            this.buttonClose.DialogResult = DialogResult.Cancel;
            this.buttonClose.TabIndex = 1;

            this.ClientSize = new Size(484, 330);
            this.Controls.Add(this.textBoxBank);
            this.Controls.Add(this.textBoxKeys);
            this.Controls.Add(this.buttonAcceptKeys);
            this.Controls.Add(this.buttonClose);
            this.CancelButton = this.buttonClose;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Öffentliche Schlüssel der Bank";
            this.Load += new EventHandler(this.FormBankKeysLoad);
        }

        private void FormBankKeysLoad(object sender, EventArgs e)
        {
            this.textBoxBank.Text = Config.GetBankDaten4TextBox();
            // The out value also covers keys accepted in an earlier session, so IsKeyAccepted
            // reports those too.
            this.textBoxKeys.Text = Config.GetSchluesselDaten4TextBox(out keyAccepted);
            this.buttonAcceptKeys.Enabled = !keyAccepted;
        }

        private void ButtonAcceptKeysClick(object sender, EventArgs e)
        {
            try
            {
                // If AcceptKey throws, keyAccepted stays false and the button stays enabled, so
                // the user can try again after reading the error.
                Config.AcceptKey();
                keyAccepted = true;
                this.buttonAcceptKeys.Enabled = false;
                this.textBoxBank.Text = Config.GetBankDaten4TextBox();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
