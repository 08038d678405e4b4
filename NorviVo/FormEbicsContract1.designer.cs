namespace NorviVo {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Drawing;
	using System.Text;
	using System.Windows.Forms;

	partial class FormEbicsContract1
	{
		/// <summary>
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Verwendete Ressourcen bereinigen.
		/// </summary>
		/// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Vom Windows Form-Designer generierter Code

		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormEbicsContract1));
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.comboBoxProtocol = new System.Windows.Forms.ComboBox();
            this.textBoxPath = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxPort = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.textBoxDns = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.textBoxUserId = new System.Windows.Forms.TextBox();
            this.textBoxPartnerID = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.textBoxHostId = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.buttonSendHiaMsg = new System.Windows.Forms.Button();
            this.buttonSendIniMsg = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.buttonSendH3kMsg = new System.Windows.Forms.Button();
            this.label11 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.pictureBox4 = new System.Windows.Forms.PictureBox();
            this.pictureBoxAcceptKeys = new System.Windows.Forms.PictureBox();
            this.pictureBoxHpb = new System.Windows.Forms.PictureBox();
            this.pictureBoxKeyLetter = new System.Windows.Forms.PictureBox();
            this.pictureBoxHia = new System.Windows.Forms.PictureBox();
            this.pictureBoxIni = new System.Windows.Forms.PictureBox();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.buttonCreateKeyFileLetter = new System.Windows.Forms.Button();
            this.buttonShowBankkeys = new System.Windows.Forms.Button();
            this.buttonSendHpb = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonAccept = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.label9 = new System.Windows.Forms.Label();
            this.comboBoxBank = new System.Windows.Forms.ComboBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.comboBoxEbicsVersion = new System.Windows.Forms.ComboBox();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxAcceptKeys)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHpb)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxKeyLetter)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHia)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIni)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.comboBoxProtocol);
            this.groupBox3.Controls.Add(this.textBoxPath);
            this.groupBox3.Controls.Add(this.label3);
            this.groupBox3.Controls.Add(this.textBoxPort);
            this.groupBox3.Controls.Add(this.label4);
            this.groupBox3.Controls.Add(this.label5);
            this.groupBox3.Controls.Add(this.textBoxDns);
            this.groupBox3.Controls.Add(this.label8);
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // comboBoxProtocol
            // 
            this.comboBoxProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxProtocol.FormattingEnabled = true;
            this.comboBoxProtocol.Items.AddRange(new object[] {
            resources.GetString("comboBoxProtocol.Items"),
            resources.GetString("comboBoxProtocol.Items1")});
            resources.ApplyResources(this.comboBoxProtocol, "comboBoxProtocol");
            this.comboBoxProtocol.Name = "comboBoxProtocol";
            // 
            // textBoxPath
            // 
            resources.ApplyResources(this.textBoxPath, "textBoxPath");
            this.textBoxPath.Name = "textBoxPath";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // textBoxPort
            // 
            resources.ApplyResources(this.textBoxPort, "textBoxPort");
            this.textBoxPort.Name = "textBoxPort";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // textBoxDns
            // 
            resources.ApplyResources(this.textBoxDns, "textBoxDns");
            this.textBoxDns.Name = "textBoxDns";
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.textBoxUserId);
            this.groupBox4.Controls.Add(this.textBoxPartnerID);
            this.groupBox4.Controls.Add(this.label10);
            this.groupBox4.Controls.Add(this.textBoxHostId);
            this.groupBox4.Controls.Add(this.label7);
            this.groupBox4.Controls.Add(this.label6);
            resources.ApplyResources(this.groupBox4, "groupBox4");
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.TabStop = false;
            // 
            // textBoxUserId
            // 
            resources.ApplyResources(this.textBoxUserId, "textBoxUserId");
            this.textBoxUserId.Name = "textBoxUserId";
            // 
            // textBoxPartnerID
            // 
            resources.ApplyResources(this.textBoxPartnerID, "textBoxPartnerID");
            this.textBoxPartnerID.Name = "textBoxPartnerID";
            // 
            // label10
            // 
            resources.ApplyResources(this.label10, "label10");
            this.label10.Name = "label10";
            // 
            // textBoxHostId
            // 
            resources.ApplyResources(this.textBoxHostId, "textBoxHostId");
            this.textBoxHostId.Name = "textBoxHostId";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // buttonSendHiaMsg
            // 
            resources.ApplyResources(this.buttonSendHiaMsg, "buttonSendHiaMsg");
            this.buttonSendHiaMsg.Name = "buttonSendHiaMsg";
            this.buttonSendHiaMsg.UseVisualStyleBackColor = true;
            this.buttonSendHiaMsg.Click += new System.EventHandler(this.ButtonSendHiaMsgClick);
            // 
            // buttonSendIniMsg
            // 
            resources.ApplyResources(this.buttonSendIniMsg, "buttonSendIniMsg");
            this.buttonSendIniMsg.Name = "buttonSendIniMsg";
            this.buttonSendIniMsg.UseVisualStyleBackColor = true;
            this.buttonSendIniMsg.Click += new System.EventHandler(this.ButtonSendIniMsgClick);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.buttonSendH3kMsg);
            this.groupBox1.Controls.Add(this.label11);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.pictureBox4);
            this.groupBox1.Controls.Add(this.pictureBoxAcceptKeys);
            this.groupBox1.Controls.Add(this.pictureBoxHpb);
            this.groupBox1.Controls.Add(this.pictureBoxKeyLetter);
            this.groupBox1.Controls.Add(this.pictureBoxHia);
            this.groupBox1.Controls.Add(this.pictureBoxIni);
            this.groupBox1.Controls.Add(this.pictureBox3);
            this.groupBox1.Controls.Add(this.buttonCreateKeyFileLetter);
            this.groupBox1.Controls.Add(this.buttonSendHiaMsg);
            this.groupBox1.Controls.Add(this.buttonShowBankkeys);
            this.groupBox1.Controls.Add(this.buttonSendIniMsg);
            this.groupBox1.Controls.Add(this.buttonSendHpb);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // buttonSendH3kMsg
            // 
            resources.ApplyResources(this.buttonSendH3kMsg, "buttonSendH3kMsg");
            this.buttonSendH3kMsg.Name = "buttonSendH3kMsg";
            this.buttonSendH3kMsg.UseVisualStyleBackColor = true;
            this.buttonSendH3kMsg.Click += new System.EventHandler(this.ButtonSendH3KMsgClick);
            // 
            // label11
            // 
            resources.ApplyResources(this.label11, "label11");
            this.label11.Name = "label11";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // pictureBox4
            // 
            this.pictureBox4.ErrorImage = global::NorviVo.Vorlagen.next;
            this.pictureBox4.Image = global::NorviVo.Vorlagen.next;
            this.pictureBox4.InitialImage = global::NorviVo.Vorlagen.next;
            resources.ApplyResources(this.pictureBox4, "pictureBox4");
            this.pictureBox4.Name = "pictureBox4";
            this.pictureBox4.TabStop = false;
            // 
            // pictureBoxAcceptKeys
            // 
            this.pictureBoxAcceptKeys.ErrorImage = global::NorviVo.Vorlagen.next;
            this.pictureBoxAcceptKeys.Image = global::NorviVo.Vorlagen.next;
            this.pictureBoxAcceptKeys.InitialImage = global::NorviVo.Vorlagen.next;
            resources.ApplyResources(this.pictureBoxAcceptKeys, "pictureBoxAcceptKeys");
            this.pictureBoxAcceptKeys.Name = "pictureBoxAcceptKeys";
            this.pictureBoxAcceptKeys.TabStop = false;
            // 
            // pictureBoxHpb
            // 
            this.pictureBoxHpb.ErrorImage = global::NorviVo.Vorlagen.next;
            this.pictureBoxHpb.Image = global::NorviVo.Vorlagen.next;
            this.pictureBoxHpb.InitialImage = global::NorviVo.Vorlagen.next;
            resources.ApplyResources(this.pictureBoxHpb, "pictureBoxHpb");
            this.pictureBoxHpb.Name = "pictureBoxHpb";
            this.pictureBoxHpb.TabStop = false;
            // 
            // pictureBoxKeyLetter
            // 
            this.pictureBoxKeyLetter.ErrorImage = global::NorviVo.Vorlagen.next;
            this.pictureBoxKeyLetter.Image = global::NorviVo.Vorlagen.next;
            this.pictureBoxKeyLetter.InitialImage = global::NorviVo.Vorlagen.next;
            resources.ApplyResources(this.pictureBoxKeyLetter, "pictureBoxKeyLetter");
            this.pictureBoxKeyLetter.Name = "pictureBoxKeyLetter";
            this.pictureBoxKeyLetter.TabStop = false;
            // 
            // pictureBoxHia
            // 
            this.pictureBoxHia.ErrorImage = global::NorviVo.Vorlagen.next;
            this.pictureBoxHia.Image = global::NorviVo.Vorlagen.next;
            this.pictureBoxHia.InitialImage = global::NorviVo.Vorlagen.next;
            resources.ApplyResources(this.pictureBoxHia, "pictureBoxHia");
            this.pictureBoxHia.Name = "pictureBoxHia";
            this.pictureBoxHia.TabStop = false;
            // 
            // pictureBoxIni
            // 
            this.pictureBoxIni.ErrorImage = global::NorviVo.Vorlagen.next;
            this.pictureBoxIni.Image = global::NorviVo.Vorlagen.next;
            this.pictureBoxIni.InitialImage = global::NorviVo.Vorlagen.next;
            resources.ApplyResources(this.pictureBoxIni, "pictureBoxIni");
            this.pictureBoxIni.Name = "pictureBoxIni";
            this.pictureBoxIni.TabStop = false;
            // 
            // pictureBox3
            // 
            this.pictureBox3.ErrorImage = global::NorviVo.Vorlagen.done;
            this.pictureBox3.Image = global::NorviVo.Vorlagen.done;
            this.pictureBox3.InitialImage = global::NorviVo.Vorlagen.done;
            resources.ApplyResources(this.pictureBox3, "pictureBox3");
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.TabStop = false;
            // 
            // buttonCreateKeyFileLetter
            // 
            resources.ApplyResources(this.buttonCreateKeyFileLetter, "buttonCreateKeyFileLetter");
            this.buttonCreateKeyFileLetter.Name = "buttonCreateKeyFileLetter";
            this.buttonCreateKeyFileLetter.UseVisualStyleBackColor = true;
            this.buttonCreateKeyFileLetter.Click += new System.EventHandler(this.ButtonCreateKeyFileLetterClick);
            // 
            // buttonShowBankkeys
            // 
            resources.ApplyResources(this.buttonShowBankkeys, "buttonShowBankkeys");
            this.buttonShowBankkeys.Name = "buttonShowBankkeys";
            this.buttonShowBankkeys.UseVisualStyleBackColor = true;
            this.buttonShowBankkeys.Click += new System.EventHandler(this.ButtonShowBankkeysClick);
            // 
            // buttonSendHpb
            // 
            resources.ApplyResources(this.buttonSendHpb, "buttonSendHpb");
            this.buttonSendHpb.Name = "buttonSendHpb";
            this.buttonSendHpb.UseVisualStyleBackColor = true;
            this.buttonSendHpb.Click += new System.EventHandler(this.ButtonSendHpbClick);
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.ButtonOKClick);
            // 
            // buttonAccept
            // 
            resources.ApplyResources(this.buttonAccept, "buttonAccept");
            this.buttonAccept.Name = "buttonAccept";
            this.buttonAccept.UseVisualStyleBackColor = true;
            this.buttonAccept.Click += new System.EventHandler(this.ButtonAcceptClick);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.ButtonCancelClick);
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            // 
            // comboBoxBank
            // 
            this.comboBoxBank.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxBank.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxBank, "comboBoxBank");
            this.comboBoxBank.Name = "comboBoxBank";
            this.comboBoxBank.SelectedIndexChanged += new System.EventHandler(this.ComboBoxBankSelectedIndexChanged);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.comboBoxEbicsVersion);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // comboBoxEbicsVersion
            // 
            this.comboBoxEbicsVersion.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.comboBoxEbicsVersion, "comboBoxEbicsVersion");
            this.comboBoxEbicsVersion.FormattingEnabled = true;
            this.comboBoxEbicsVersion.Items.AddRange(new object[] {
            resources.GetString("comboBoxEbicsVersion.Items"),
            resources.GetString("comboBoxEbicsVersion.Items1")});
            this.comboBoxEbicsVersion.Name = "comboBoxEbicsVersion";
            this.comboBoxEbicsVersion.SelectedIndexChanged += new System.EventHandler(this.ComboBoxEbicsVersionSelectedIndexChanged);
            // 
            // FormEbicsContract1
            // 
            this.AcceptButton = this.buttonOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.comboBoxBank);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonAccept);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox3);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormEbicsContract1";
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.Load += new System.EventHandler(this.FormEbicsContract1_Load);
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxAcceptKeys)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHpb)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxKeyLetter)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxHia)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIni)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
    private GroupBox groupBox3;
    private TextBox textBoxPath;
    private Label label3;
    private TextBox textBoxPort;
    private Label label4;
    private Label label5;
    private TextBox textBoxDns;
    private Label label8;
    private GroupBox groupBox4;
    private TextBox textBoxPartnerID;
    private TextBox textBoxHostId;
    private Label label7;
    private Label label6;
    private Button buttonSendHiaMsg;
    private Button buttonSendIniMsg;
    private ComboBox comboBoxProtocol;
    private GroupBox groupBox1;
    private Button buttonCreateKeyFileLetter;
    private Button buttonShowBankkeys;
    private Button buttonSendHpb;
    private PictureBox pictureBoxHia;
    private PictureBox pictureBoxIni;
    private Label label2;
    private Label label1;
    private PictureBox pictureBox4;
    private PictureBox pictureBoxAcceptKeys;
    private PictureBox pictureBoxHpb;
    private PictureBox pictureBoxKeyLetter;
    private PictureBox pictureBox3;
    private Button buttonOK;
    private Button buttonAccept;
    private Button buttonCancel;
    private Label label9;
    private ComboBox comboBoxBank;
    private TextBox textBoxUserId;
    private Label label10;
    private GroupBox groupBox2;
    private ComboBox comboBoxEbicsVersion;
    private Button buttonSendH3kMsg;
    private Label label11;
  }
}
