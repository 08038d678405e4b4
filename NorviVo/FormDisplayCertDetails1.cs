/*
 * Shows subject, issuer, serial number and validity of publicKeyCert, and collects the path and
 * pass phrase of the private key file. The caller must set publicKeyCert before showing the form,
 * since Load dereferences it at once. OK and Cancel only close the form with their DialogResult.
 * Nothing here checks the file or the pass phrase, so the caller reads PrivateKeyFilename and
 * PrivateKeyFilenamePwd after OK and must handle an empty or wrong value.
 */
namespace NorviVo
{
    using System;
    using System.Drawing;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows.Forms;

    /// <summary>
    /// H3K: shows the chosen certificate (public key) and asks for the file holding its private
    /// key (.p12/.pfx) and that file's pass phrase.
    /// </summary>
    internal class FormDisplayCertDetails1 : Form
    {
        public ClassCertificate1 publicKeyCert;

        private TextBox textBoxCert;
        private Label labelPrivateKey;
        private TextBox textBoxPrivateKeyFile;
        private Button buttonBrowse;
        private Label labelPwd;
        private TextBox textBoxPwd;
        private Button buttonOK;
        private Button buttonCancel;

        /// <summary>
        /// The texts are German; the calling dialog has already set the thread's culture.
        /// </summary>
        public FormDisplayCertDetails1(string cultureInfo)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns whatever is in the text box, typed or picked; it can be empty or name a file
        /// that does not exist.
        /// </summary>
        internal string PrivateKeyFilename
        {
            get
            {
                return this.textBoxPrivateKeyFile.Text;
            }
        }

        internal string PrivateKeyFilenamePwd
        {
            get
            {
                return this.textBoxPwd.Text;
            }
        }

        private void InitializeComponent()
        {
            this.textBoxCert = new TextBox();
            this.labelPrivateKey = new Label();
            this.textBoxPrivateKeyFile = new TextBox();
            this.buttonBrowse = new Button();
            this.labelPwd = new Label();
            this.textBoxPwd = new TextBox();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();

            this.textBoxCert.Location = new Point(12, 12);
            this.textBoxCert.Size = new Size(460, 100);
            this.textBoxCert.Multiline = true;
            this.textBoxCert.ReadOnly = true;
            this.textBoxCert.TabStop = false;

            this.labelPrivateKey.AutoSize = true;
            this.labelPrivateKey.Location = new Point(12, 125);
            this.labelPrivateKey.Text = "Datei mit privatem Schlüssel";
            this.labelPrivateKey.TabIndex = 1;

            this.textBoxPrivateKeyFile.Location = new Point(200, 122);
            this.textBoxPrivateKeyFile.Size = new Size(235, 20);
            this.textBoxPrivateKeyFile.TabIndex = 2;

            this.buttonBrowse.Location = new Point(440, 120);
            this.buttonBrowse.Size = new Size(32, 24);
            this.buttonBrowse.Text = "...";
            this.buttonBrowse.TabIndex = 3;
            this.buttonBrowse.Click += new EventHandler(this.ButtonBrowseClick);

            this.labelPwd.AutoSize = true;
            this.labelPwd.Location = new Point(12, 155);
            this.labelPwd.Text = "Passwort";
            this.labelPwd.TabIndex = 4;

            this.textBoxPwd.Location = new Point(200, 152);
            this.textBoxPwd.Size = new Size(235, 20);
            this.textBoxPwd.UseSystemPasswordChar = true;
            this.textBoxPwd.TabIndex = 5;

            this.buttonOK.Location = new Point(292, 190);
            this.buttonOK.Size = new Size(80, 26);
            this.buttonOK.Text = "OK";
            this.buttonOK.DialogResult = DialogResult.OK;
            this.buttonOK.TabIndex = 6;

            this.buttonCancel.Location = new Point(382, 190);
            this.buttonCancel.Size = new Size(90, 26);
            this.buttonCancel.Text = "Abbrechen";
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.TabIndex = 7;

            this.ClientSize = new Size(484, 228);
            this.Controls.Add(this.textBoxCert);
            this.Controls.Add(this.labelPrivateKey);
            this.Controls.Add(this.textBoxPrivateKeyFile);
            this.Controls.Add(this.buttonBrowse);
            this.Controls.Add(this.labelPwd);
            this.Controls.Add(this.textBoxPwd);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Zertifikat";
            this.Load += new EventHandler(this.FormDisplayCertDetails1Load);
        }

        private void FormDisplayCertDetails1Load(object sender, EventArgs e)
        {
            X509Certificate2 cert = publicKeyCert.GetCertificate();
            this.textBoxCert.Text = "Inhaber: " + cert.Subject + "\r\n"
                                  + "Aussteller: " + cert.Issuer + "\r\n"
                                  + "Seriennummer: " + cert.SerialNumber + "\r\n"
                                  + "Gültig von: " + cert.NotBefore.ToString("dd.MM.yyyy HH:mm:ss") + "\r\n"
                                  + "Gültig bis: " + cert.NotAfter.ToString("dd.MM.yyyy HH:mm:ss");
        }

        private void ButtonBrowseClick(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            // This check covers only the browse dialog; a path typed straight into the box is not
            // checked.
            ofd.CheckFileExists = true;
            ofd.Filter = "PKCS#12 (*.p12;*.pfx)|*.p12;*.pfx|Alle Dateien (*.*)|*.*";
            ofd.Multiselect = false;
            ofd.Title = "Datei mit privatem Schlüssel wählen";
            // On cancel the box keeps its earlier text.
            if (ofd.ShowDialog(this) == DialogResult.OK)
            {
                this.textBoxPrivateKeyFile.Text = ofd.FileName;
            }
        }
    }
}
