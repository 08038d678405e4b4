/*
 * Edits the connection and identity parameters of one EBICS contract and walks the user through
 * the key setup steps: INI, HIA, key letter, HPB and accepting the bank keys, plus an optional H3K
 * upload. The caller must call SetDirs, and SetBc if a default bank is wanted, before the form
 * loads, because Load throws on an empty dbDir and reads KommPartner.ini under ftxInstallPath. On
 * load the form fills placeholders, loads the bank list, reads the contract through
 * ClassClientConfiguration and shows either the stored values or defaults for defaultBic. Each
 * action handler runs the same chain: ValidateUsersData, CopyFromDialog into the fields,
 * SaveValues, then the request and, on success, a new stored init state that
 * SetControlsInitStateDependent turns into enabled buttons and progress icons.
 */
namespace NorviVo {
    using System;
    using System.ComponentModel;
    using System.Configuration;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;
    using NorviVo.Properties;



    public partial class FormEbicsContract1: Form {
        /// <summary>
        /// Directory that holds the contract file read by ReadDatabase; also passed to
        /// FTX_AddContract. SetDirs fills it, and Load throws while it is still empty.
        /// </summary>
        string       dbDir = string.Empty;
        /// <summary>
        /// Folder in which KommPartner.ini is looked up, both for the bank list and for the bank
        /// name and place written with the contract.
        /// </summary>
        string       ftxInstallPath = string.Empty;

        /// <summary>
        /// The fields from here to ebicsVersion hold the values CopyFromDialog took from the
        /// controls; the send handlers and SaveValues use these fields, not the controls, so
        /// CopyFromDialog must run first.
        /// </summary>
        string       bic = string.Empty;
        /// <summary>
        /// Set by SetBc and used only when the stored contract has no parameters yet; it chooses
        /// the preselected bank and the default EBICS version.
        /// </summary>
        string       defaultBic = string.Empty;
        string       protocol = string.Empty;
        string       dns = string.Empty;
        string       path = string.Empty;
        int          port;
        string       hostId = string.Empty;
        string       partnerId = string.Empty;
        string       userid = string.Empty;
        /// <summary>
        /// Besides CopyFromDialog, DisplayContractData writes this field directly through its out
        /// parameter, and InterpreteEbicsResponse uses it to choose the response namespace.
        /// </summary>
        string       ebicsVersion = string.Empty;
        /// <summary>
        /// Created by ReadDatabase during Load and replaced when ReadDatabase runs again; it is
        /// null before Load, so no handler or internal method that uses it may run earlier.
        /// </summary>
        ClassClientConfiguration config;

        /// <summary>
        /// Kept so that child dialogs (FormBankKeys, FormDisplayCertDetails1) are built with the
        /// same culture.
        /// </summary>
        string cultureInfo;

        /// <summary>
        /// The culture is set on the current thread for both formatting and UI before
        /// InitializeComponent, so the localized resources load in that language; a null or empty
        /// name leaves the thread culture as it is.
        /// </summary>
        public FormEbicsContract1(string cultureInfo) {
            this.cultureInfo = cultureInfo;
            if (!string.IsNullOrEmpty(cultureInfo)) {
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(cultureInfo);
            }

            // The designer code applies the localized resources here, so the culture switch above
            // must come before this call.
            InitializeComponent();

        }



        /// <summary>
        /// Load sets the controls in a fixed order, and each later step may overwrite an earlier
        /// one: placeholders first, then the first bank's parameters from LoadBankenliste, then the
        /// stored or default contract from DisplayContractData.
        /// </summary>
        void FormEbicsContract1_Load(object sender, EventArgs e) {
            //-- Set screen content to default value.

            #region Validates Datebank-Dir ...
            if (string.IsNullOrEmpty(this.dbDir)) {
                // The exception is thrown out of the Load handler, so nothing below runs and
                // config stays null.
                throw new Exception(Resources.DbDirDarfNichtNullOderLeer);
            }
            #endregion

            //-- Set protocol ComboBox Enabled/Disabled:
            bool enableHttp = GetEnableHttp();

            //-- Set protocol ComboBox default value:
            this.comboBoxProtocol.Text = "https";
            // The protocol can be changed only when EnableHttp is set; otherwise the combo stays
            // on "https".
            this.comboBoxProtocol.Enabled = enableHttp;

            //-- Set ebics access info screen content to default value:
            this.textBoxDns.Text = "[ebics.bank.com]";
            // Port 443 matches the https default set above.
            this.textBoxPort.Text = "443";
            // The port can be edited only when http is allowed, the same switch that unlocks the
            // protocol combo.
            this.textBoxPort.ReadOnly = !enableHttp;
            // The bracketed texts are placeholders; ValidateField rejects any text that contains
            // '[' or ']', so each one must be replaced before saving or sending.
            this.textBoxPath.Text = "[EBICS-Server/EBICS.aspx]";
            this.textBoxHostId.Text = "[ID Bank]";
            // Partner and user ID keep this placeholder unless DisplayContractData finds a stored
            // contract, because SetCommParameters never touches these two boxes.
            this.textBoxUserId.Text = this.textBoxPartnerID.Text = "[Partner-/User ID]";

            // Filling the bank list selects entry 0, which fires ComboBoxBankSelectedIndexChanged
            // and overwrites the DNS, port, path and host ID just set.
            LoadBankenliste();

            //-- Read contract filedata from database
            ReadDatabase();

            //-- Display contract filedata on screen
            DisplayContractData();
        }

        /// <summary>
        /// A missing EnableHttp key gives false. A present value goes through Convert.ToBoolean, so
        /// "true" or "True" gives true, "false" gives false, and text such as "yes" throws
        /// FormatException out of Load.
        /// </summary>
        private bool GetEnableHttp() {
            object value = ConfigurationManager.AppSettings["EnableHttp"];
            if ((value != null) && Convert.ToBoolean(value)) {
                return true;
            }
            return false;
        }

        //--------------------------------------------------------------------------------------------------
        void ReadDatabase() {
            int contractNr = 1;

            // The contract number is always 1, and "000" pads it to three digits, giving for
            // example "SELLAZA.Ebics.001" in dbDir.
            string inifileFullPath = Path.Combine(dbDir, "SELLAZA.Ebics." + contractNr.ToString("000"));

            // A new configuration object replaces the previous one; ErfolgH3KMeldungSpeichern
            // calls this method again after saving so that the form works on freshly loaded data.
            config = new ClassClientConfiguration(inifileFullPath);
            // Config data must be loaded before DisplayContractData reads the contract parameters
            // from it.
            config.LoadConfigData();
        }

        void DisplayContractData() {
            // These locals hide the fields of the same names, so this method fills only the
            // controls, not the fields; ebicsVersion is the one exception and is written straight
            // into the field.
            int port;
            string protocol;
            string dns;
            string path;
            string hostId;
            string partnerId;
            string userId;
            string bic;
            int initState;

            // A false result takes the default branch, which uses defaultBic; a true result shows
            // the stored values. In both cases initState comes from this call.
            if (!config.GetContractParameters(
                                out bic
                                , out protocol
                                , out dns
                                , out path
                                , out port
                                , out hostId
                                , out partnerId
                                , out userId
                                , out initState
                                , out ebicsVersion
                                )) {
                #region Contract parameters not found -> sets values from 'RENVONOR4.ini'
                // With no default bank the method returns here, so SetControlsInitStateDependent
                // is not called and the buttons and icons keep their designer settings.
                if (string.IsNullOrEmpty(this.defaultBic)) {
                    return;
                }

                // Finds the combo entry whose Value equals defaultBic; if none matches, the
                // selection LoadBankenliste made is kept. Selecting an entry fires
                // SelectedIndexChanged, which already calls SetCommParameters.
                for (int i = 0; i < comboBoxBank.Items.Count; i++) {
                    if (((ClassBasicComboItem)comboBoxBank.Items[i]).Value == defaultBic) {
                        comboBoxBank.SelectedItem = comboBoxBank.Items[i];
                        break;
                    }
                }

                // Called with defaultBic itself, so a code missing from the bank list still gets
                // its built-in parameters, or the placeholders if the code is unknown.
                SetCommParameters(defaultBic);
                bic = defaultBic;

                #region sets default EbicsVersion depending on Bank
                // Codes in this list start on H004 and all others on H003; for example,
                // SetBc(4835) leads to H004 here. The list must match the one in
                // SetEbicsVersionComboState, which decides whether the version can be changed.
                switch (defaultBic) {
                    case "98":
                    case "4835":
                    case "5881":
                    case "8836":
                    case "30030880":
                    case "37010050":
                    case "50040099":
                        ebicsVersion = "H004";
                        break;
                    default:
                        ebicsVersion = "H003";
                        break;
                }
                #endregion

                SetEbicsVersionComboState(defaultBic, ebicsVersion);
                #endregion
            } else {
                // Selects the list entry for the stored bic. As a side effect SetCommParameters
                // runs for that bank, and the lines below then overwrite its values with the
                // stored ones.
                for (int i = 0; i < comboBoxBank.Items.Count; i++) {
                    if (((ClassBasicComboItem)comboBoxBank.Items[i]).Value == bic) {
                        comboBoxBank.SelectedItem = comboBoxBank.Items[i];
                        break;
                    }
                }

                this.comboBoxProtocol.Text = protocol;
                this.textBoxDns.Text = dns;
                this.textBoxPath.Text = path;
                // The stored port is an int and is turned back into text; ValidateUsersData later
                // checks that it converts back to an int.
                this.textBoxPort.Text = port.ToString();
                this.textBoxHostId.Text = hostId;
                this.textBoxPartnerID.Text = partnerId;
                this.textBoxUserId.Text = userId;

                // The stored version and the stored bic decide together which version is selected
                // and whether the user can change it.
                SetEbicsVersionComboState(bic, ebicsVersion);
            }


            // Runs for both branches above, so the buttons match the stored progress as soon as
            // the form shows.
            SetControlsInitStateDependent(initState);
        }

        /// <summary>
        /// Index 0 is taken as H003 and index 1 as H004, the same mapping CopyFromDialog uses when
        /// it reads the combo back. Setting SelectedIndex fires
        /// ComboBoxEbicsVersionSelectedIndexChanged, which sets the H3K button again from the item
        /// text.
        /// </summary>
        private void SetEbicsVersionComboState(string bic, string selectedEbicVersion) {
            if (selectedEbicVersion == "H004") {
                this.comboBoxEbicsVersion.SelectedIndex = 1;
                this.buttonSendH3kMsg.Enabled = true;
            } else {
                this.comboBoxEbicsVersion.SelectedIndex = 0;
                this.buttonSendH3kMsg.Enabled = false;
            }

            #region set comboBoxEbicsVersion Enabled depending on selected bank; "H004" only possible for listed banks
            // The combo is enabled only for the listed codes. For any other code this method
            // leaves its Enabled state as it is, so the user keeps the version chosen above.
            switch (bic) {
                case "98":
                case "4835":
                case "5881":
                case "8836":
                case "30030880":
                case "37010050":
                case "50040099":
                    this.comboBoxEbicsVersion.Enabled = true;
                    break;
                default:
                    // "H003" is default
                    break;
            }
            #endregion
        }

        /// <summary>
        /// Turns the stored progress into UI state. Steps before initState show the "done" icon and
        /// the next step shows "next". Buttons up to and including the next step are enabled, and
        /// that step's button gets focus. For example, initState 2 enables INI, HIA and key letter
        /// and focuses the key letter button.
        /// </summary>
        private void SetControlsInitStateDependent(int initState) {
            // Every call disables the bank combo, so once progress is shown the bank cannot be
            // switched from the combo.
            this.comboBoxBank.Enabled = false;

            switch (initState) {
                case 0:    // first INI message not yet send -> so action is to send INI message
                    this.pictureBoxIni.Visible = true; this.pictureBoxIni.Image = Vorlagen.next;
                    this.pictureBoxHia.Visible = false;
                    this.pictureBoxKeyLetter.Visible = false;
                    this.pictureBoxHpb.Visible = false;
                    this.pictureBoxAcceptKeys.Visible = false;

                    buttonSendIniMsg.Enabled = true;
                    buttonSendHiaMsg.Enabled = false;
                    buttonCreateKeyFileLetter.Enabled = false;
                    buttonSendHpb.Enabled = false;
                    buttonShowBankkeys.Enabled = false;
                    break;
                case 1:    // INI message was successfully send before, second request not yet done -> so action is to send HIA message
                    this.pictureBoxIni.Visible = true; this.pictureBoxIni.Image = Vorlagen.done;
                    this.pictureBoxHia.Visible = true; this.pictureBoxHia.Image = Vorlagen.next;
                    this.pictureBoxKeyLetter.Visible = false;
                    this.pictureBoxHpb.Visible = false;
                    this.pictureBoxAcceptKeys.Visible = false;

                    buttonSendIniMsg.Enabled = true;
                    buttonSendHiaMsg.Enabled = true;
                    buttonSendHiaMsg.Focus();
                    buttonCreateKeyFileLetter.Enabled = false;
                    buttonSendHpb.Enabled = false;
                    buttonShowBankkeys.Enabled = false;
                    break;
                case 2:    // HIA message was successfully send before, but key letter not yet created -> so action is to create key letter
                    this.pictureBoxIni.Visible = true; this.pictureBoxIni.Image = Vorlagen.done;
                    this.pictureBoxHia.Visible = true; this.pictureBoxHia.Image = Vorlagen.done;
                    this.pictureBoxKeyLetter.Visible = true; this.pictureBoxKeyLetter.Image = Vorlagen.next;
                    this.pictureBoxHpb.Visible = false;
                    this.pictureBoxAcceptKeys.Visible = false;

                    buttonSendIniMsg.Enabled = true;
                    buttonSendHiaMsg.Enabled = true;
                    buttonCreateKeyFileLetter.Enabled = true;
                    buttonCreateKeyFileLetter.Focus();
                    buttonSendHpb.Enabled = false;
                    buttonShowBankkeys.Enabled = false;
                    break;
                case 3:    // Key letter was successfully created before, but no new keys are send to Institut by HPB Message yet -> so action is to accept the new keys from Institute
                    this.pictureBoxIni.Visible = true; this.pictureBoxIni.Image = Vorlagen.done;
                    this.pictureBoxHia.Visible = true; this.pictureBoxHia.Image = Vorlagen.done;
                    this.pictureBoxKeyLetter.Visible = true; this.pictureBoxKeyLetter.Image = Vorlagen.done;
                    this.pictureBoxHpb.Visible = true; this.pictureBoxHpb.Image = Vorlagen.next;
                    this.pictureBoxAcceptKeys.Visible = false;

                    buttonSendIniMsg.Enabled = true;
                    buttonSendHiaMsg.Enabled = true;
                    buttonCreateKeyFileLetter.Enabled = true;
                    buttonSendHpb.Enabled = true;
                    buttonSendHpb.Focus();
                    buttonShowBankkeys.Enabled = false;
                    break;
                // HPB succeeded, but the bank keys are not yet accepted, so the next action is to
                // show and accept the bank keys.
                case 4:
                    this.pictureBoxIni.Visible = true; this.pictureBoxIni.Image = Vorlagen.done;
                    this.pictureBoxHia.Visible = true; this.pictureBoxHia.Image = Vorlagen.done;
                    this.pictureBoxKeyLetter.Visible = true; this.pictureBoxKeyLetter.Image = Vorlagen.done;
                    this.pictureBoxHpb.Visible = true; this.pictureBoxHpb.Image = Vorlagen.done;
                    this.pictureBoxAcceptKeys.Visible = true; this.pictureBoxAcceptKeys.Image = Vorlagen.next;

                    buttonSendIniMsg.Enabled = true;
                    buttonSendHiaMsg.Enabled = true;
                    buttonCreateKeyFileLetter.Enabled = true;
                    buttonSendHpb.Enabled = true;
                    buttonShowBankkeys.Enabled = true;
                    buttonShowBankkeys.Focus();
                    break;
                // Covers 5, which ErfolgAcceptBankKeySpeichern stores, and any other value,
                // including negative ones: all steps show as done, every button is enabled and
                // none gets focus.
                default:
                    this.pictureBoxIni.Visible = true; this.pictureBoxIni.Image = Vorlagen.done;
                    this.pictureBoxHia.Visible = true; this.pictureBoxHia.Image = Vorlagen.done;
                    this.pictureBoxKeyLetter.Visible = true; this.pictureBoxKeyLetter.Image = Vorlagen.done;
                    this.pictureBoxHpb.Visible = true; this.pictureBoxHpb.Image = Vorlagen.done;
                    this.pictureBoxAcceptKeys.Visible = true; this.pictureBoxAcceptKeys.Image = Vorlagen.done;

                    buttonSendIniMsg.Enabled = true;
                    buttonSendHiaMsg.Enabled = true;
                    buttonCreateKeyFileLetter.Enabled = true;
                    buttonSendHpb.Enabled = true;
                    buttonShowBankkeys.Enabled = true;
                    break;
            }
        }

        /// <summary>
        /// Must be called before the form is shown, since Load checks dbDir and LoadBankenliste
        /// reads from ftxInstallPath.
        /// </summary>
        public void SetDirs(string dbDir, string ftxInstallPath) {
            this.dbDir = dbDir;
            this.ftxInstallPath = ftxInstallPath;
        }

        /// <summary>
        /// Read bank's keys from database and display them
        /// </summary>
        void ButtonSendHpbClick(object sender, EventArgs e) {
            // Each action handler starts with validation and CopyFromDialog, so the fields hold
            // the current entries before SaveValues compares them with the stored contract.
            if (!this.ValidateUsersData()) {
                return;
            }

            CopyFromDialog();

            bool askBeforeSave = true;
            // With askBeforeSave true the user is asked before unsaved changes are written;
            // answering No cancels the HPB request.
            if (!SaveValues(askBeforeSave)) {
                return;
            }

            // Declared outside the try so the catch can show the XML fragment that was being
            // parsed when an exception happened after the response object was created.
            ClassResponseTypeHpbData responseObject = null;

            try {
                string xmlString;
                string responseString;

                ClassOrderTypeHpbData msgObject = new ClassOrderTypeHpbData(this.hostId
                                                                            , this.partnerId
                                                                            , this.userid
                                                                            , config
                                                                            , ebicsVersion);
                msgObject.CreateXml(out xmlString);

                // The HPB request is signed with the INI, HIA authentication and HIA encryption
                // key sets held by config, in the chosen EBICS version; the INI and HIA handlers
                // send their requests without this step.
                ClassXmlSigning xmlSigning = new ClassXmlSigning(config.keysIni,
                                                                 config.keysHiaAuth,
                                                                 config.keysHiaCryp,
                                                                 ebicsVersion);
                // The signed XML replaces the unsigned text in xmlString, and that signed text is
                // what gets posted.
                xmlSigning.SignHpbRequest(xmlString, out xmlString);

                // The check is run on the request and again on the response only to show a debug
                // result; nothing it finds enters requestOK.
                ClassTestEbicsMessage1 testEbicsMessage1 = new ClassTestEbicsMessage1(xmlString);
                testEbicsMessage1.AnalyseMessage();
                testEbicsMessage1.DisplayDebugResult("Validation Result: HPB Message to send.");

                ClassHttp ebicsHttp = new ClassHttp();
                // Uses the fields copied from the dialog, not the controls, so edits made after
                // CopyFromDialog are not sent.
                ebicsHttp.Post(this.protocol, this.dns, this.port, this.path, xmlString, out responseString);

                testEbicsMessage1 = new ClassTestEbicsMessage1(responseString);
                testEbicsMessage1.AnalyseMessage();
                testEbicsMessage1.DisplayDebugResult("Validation Result: Response on HPB Message.");

                string headerReturnCode;
                string reportTextCode;
                string reportTextText;
                string bodyReturnCode;
                InterpreteEbicsResponse(responseString,
                                        out headerReturnCode,
                                        out reportTextCode,
                                        out reportTextText,
                                        out bodyReturnCode);

                // Success needs all three values: header code "000000", report code "[EBICS_OK]"
                // and body code "000000". A response that passes the header check but has any
                // other body code counts as failed.
                bool requestOK = (   (headerReturnCode == "000000")
                                  && (reportTextCode == "[EBICS_OK]")
                                  && (bodyReturnCode == "000000"));

                if (requestOK) {
                    // The response is parsed against config in the same EBICS version; if this
                    // throws, responseObject is already set and the catch shows its XML fragment.
                    responseObject = new ClassResponseTypeHpbData(responseString, config, ebicsVersion);
                    responseObject.ParseResponse();

                    if (requestOK) {
                        // Stores init state 4, so the next step becomes accepting the bank keys.
                        ErfolgHpbMeldungSpeichern();
                    }
                }

                // Placeholders: {0} success or failure word, {1} header return code, {2} report
                // code, {3} report text, {4} body return code, all filled by the Format call
                // below.
                string message = Resources.DieUebermittlungWar + " {0}.\r\n\n\r"
                               + Resources.DetailsTechnischeRueckmeldungen + ":\r\n\t" + Resources.ReturnCode + ": {1}\r\n\t" + Resources.ReportText + ": {2} ('{3}')\r\n"
                               + Resources.DetailsFachlicheRueckmeldung + ":\r\n\t" + Resources.ReturnCode + ": {4}";


                string messageText = string.Format(
                                        message,
                                        requestOK ? Resources.erfolgreich : Resources.fehlerhaft,
                                        headerReturnCode,
                                        reportTextCode,
                                        reportTextText,
                                        bodyReturnCode);

                if (requestOK) {
                    messageText += "\r\n\r\n" + Resources.DieOeffentlichenSchluesselWurden;
                }

                // Both the title and the icon follow requestOK; on failure the title gets the
                // error prefix.
                MessageBox.Show( messageText,
                                 requestOK ? string.Format(Resources.MeldungSenden, "HPB") : Resources.Fehler + ": " + string.Format(Resources.MeldungSenden, "HPB"),
                                 MessageBoxButtons.OK,
                                 requestOK ? MessageBoxIcon.Information : MessageBoxIcon.Error);

            } catch (Exception ex) {
                #region Cares about detail exception
                // responseObject is set only when the failure happened during or after response
                // parsing, so only then is there a fragment to show.
                if (responseObject != null) {
                    MessageBox.Show(string.Format("{0}\r\n\r\n-----\r\n" + Resources.DasXmlFragment + "\r\n\r\n[{1}]", ex.ToString(), responseObject.theXmlFragment), Resources.Fehler);
                } else {
                    MessageBox.Show( ex.ToString(), Resources.Fehler);
                }
                #endregion
            }
        }

        void ButtonShowBankkeysClick(object sender, EventArgs e) {
            if (!this.ValidateUsersData()) {
                return;
            }

            CopyFromDialog();

            bool askBeforeSave = true;
            if (!SaveValues(askBeforeSave)) {
                return;
            }

            // The child dialog gets the same culture as this form.
            FormBankKeys showKeysDialog = new FormBankKeys(this.cultureInfo);
            // Config must be set before ShowDialog so the dialog can read the bank keys from it.
            showKeysDialog.Config = config;
            showKeysDialog.ShowDialog(this);

            // Only when the user accepted the keys in the dialog is state 5 stored; closing the
            // dialog any other way changes nothing.
            if (showKeysDialog.IsKeyAccepted()) {
                ErfolgAcceptBankKeySpeichern();
            }
        }

        /// <summary>
        /// Reads KommPartner.ini: section [ebics] holds count, and sections ebics0 to
        /// ebics(count-1) hold Name, Ort and bc. With count=2, for example, ebics0 and ebics1 are
        /// read.
        /// </summary>
        void LoadBankenliste() {
            string kommpartnerDb = Path.Combine(ftxInstallPath, "KommPartner.ini");

            var sb = new StringBuilder(255);

            // A missing file or key gives the default "0", so the list stays empty. The buffer
            // holds 255 characters and 254 is passed as its size.
            ClassNativeMethods.GetPrivateProfileStringA("ebics", "count", "0", sb, 254, kommpartnerDb);

            var firstBicInList = string.Empty;
            // A count that is not a whole number throws FormatException out of Load.
            int numberOfEntries = Convert.ToInt32(sb.ToString());

            // These names must match ClassBasicComboItem's properties; Value holds the bc code
            // that the rest of the form compares against bic.
            this.comboBoxBank.DisplayMember = "DisplayValue";
            this.comboBoxBank.ValueMember = "Value";

            for (int i = 0; i < numberOfEntries; i++) {
                var sbName = new StringBuilder(255);
                ClassNativeMethods.GetPrivateProfileStringA("ebics" + i.ToString(), "Name", "", sbName, 254, kommpartnerDb);
                var sbOrt = new StringBuilder(255);
                ClassNativeMethods.GetPrivateProfileStringA("ebics" + i.ToString(), "Ort", "", sbOrt, 254, kommpartnerDb);
                var sbBc = new StringBuilder(255);
                ClassNativeMethods.GetPrivateProfileStringA("ebics" + i.ToString(), "bc", "", sbBc, 254, kommpartnerDb);

                // Gives entries such as "Name, Ort (BIC: bc)"; missing keys appear as empty parts.
                string displayValue = string.Format("{0}, {1} (BIC: {2})", sbName.ToString(), sbOrt.ToString(), sbBc.ToString());

                this.comboBoxBank.Items.Add(new ClassBasicComboItem(displayValue, sbBc.ToString()));

                // Remembers the first non-empty bc. Entries with an empty bc are still added but
                // do not count as first.
                if (string.IsNullOrEmpty(firstBicInList)) {
                    firstBicInList = sbBc.ToString();
                }
            }

            // On an empty list, setting index 0 throws ArgumentOutOfRangeException. Otherwise it
            // fires SelectedIndexChanged for entry 0, and the explicit call below applies the
            // first non-empty bc.
            this.comboBoxBank.SelectedIndex = 0;
            SetCommParameters(firstBicInList);
        }

        /// <summary>
        /// Fills DNS, port, path and host ID from built-in settings per bank code, with https
        /// unless a case chooses http; partner and user ID are left as they are. Unknown or empty
        /// codes get the bracketed placeholders, which ValidateField rejects until replaced.
        /// </summary>
        void SetCommParameters(string bicString) {
            this.comboBoxProtocol.SelectedItem = "https";

            switch (bicString) {
                case "98":
                    this.textBoxDns.Text = "localhost";
                    this.textBoxPort.Text = "2534";
                    this.textBoxPath.Text = "EBICS.aspx";
                    this.textBoxHostId.Text = "CSEBICS";
                    this.comboBoxProtocol.SelectedItem = "http";
                    break;
                case "99":
                    this.textBoxDns.Text = "203.0.113.10";
                    this.textBoxPort.Text = "80";
                    this.textBoxPath.Text = "EBICS-Server/EBICS.aspx";
                    this.textBoxHostId.Text = "CSEBICS";
                    this.comboBoxProtocol.SelectedItem = "http";
                    break;
                case "230":
                    this.textBoxDns.Text = "ebics.ubs.com";
                    this.textBoxPort.Text = "443";
                    this.textBoxPath.Text = "ebicsConnector_web/ebicsRequest";
                    this.textBoxHostId.Text = "UBSEBICS";
                    break;
                case "778":
                    this.textBoxDns.Text = "ebics.lukb.ch";
                    this.textBoxPath.Text = "ebicsweb/ebicsweb";
                    this.textBoxHostId.Text = "LUKBEBIX";
                    this.textBoxPort.Text = "443";
                    break;
                case "4835":
                    this.textBoxDns.Text = "ebics.directlink-server.ch";
                    this.textBoxPort.Text = "443";
                    this.textBoxPath.Text = "EBICSServer/EBICS.aspx";
                    this.textBoxHostId.Text = "CSEBICS";
                    break;
                case "5881":
                    this.textBoxDns.Text = "ebics.directlink-server.ch";
                    this.textBoxPort.Text = "443";
                    this.textBoxPath.Text = "EBICSServer/EBICS.aspx";
                    this.textBoxHostId.Text = "NABEBICS";
                    break;
                case "8525":
                    this.textBoxDns.Text = "ebics.btv.at";
                    this.textBoxPort.Text = "443";
                    this.textBoxPath.Text = "EBICS";
                    this.textBoxHostId.Text = "EBICSBTV";
                    break;
                // Both codes share one server and host ID.
                case "8836":
                case "50040099":
                    this.textBoxDns.Text = "ebicsveu.commerzbank.com";
                    this.textBoxPort.Text = "443";
                    this.textBoxPath.Text = "ebicsweb/ebicsweb";
                    this.textBoxHostId.Text = "CBKEBIX1";
                    break;
                case "30030880":
                    this.textBoxDns.Text = "ebics.hsbctrinkaus.de";
                    this.textBoxPort.Text = "443";
                    this.textBoxPath.Text = "ebics";
                    this.textBoxHostId.Text = "TUBDDEDD";
                    break;
                case "37010050":
                    this.textBoxDns.Text = "ebanking.postbank.de";
                    this.textBoxPort.Text = "443";
                    this.textBoxPath.Text = "tristan/ebics";
                    this.textBoxHostId.Text = "POSTBANK";
                    break;
                default:
                    // Defaul-Values
                    this.textBoxDns.Text = "[ebics.bank.com]";
                    this.textBoxPort.Text = "443";
                    this.textBoxPath.Text = "[EBICS-Server/EBICS.aspx]";
                    this.textBoxHostId.Text = "[ID Bank]";
                    break;
            }
        }

        /// <summary>
        /// OK saves without asking and closes only when saving worked; a failed validation or save
        /// keeps the form open.
        /// </summary>
        void ButtonOKClick(object sender, EventArgs e) {
            if (!this.ValidateUsersData()) {
                return;
            }

            CopyFromDialog();

            // With askBeforeSave false, changed values are written without a prompt.
            bool askBeforeSave = false;
            if (!SaveValues(askBeforeSave)) {
                return;
            }

            Close();
        }

        /// <summary>
        /// Same save path as OK, but the form stays open and the user gets a confirmation.
        /// </summary>
        void ButtonAcceptClick(object sender, EventArgs e) {
            if (!this.ValidateUsersData()) {
                return;
            }

            CopyFromDialog();

            bool askBeforeSave = false;
            if (!SaveValues(askBeforeSave)) {
                return;
            }

            MessageBox.Show(Resources.DieParameterWurdenGespeichert, Resources.Speichern, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// buttonCancel is the form's CancelButton and has DialogResult Cancel, so clicking it
        /// would close a modal form after this handler.
        /// </summary>
        void ButtonCancelClick(object sender, EventArgs e) {
            DialogResult answer;
            answer = MessageBox.Show(Resources.DialogSchliessenUndAenderungenVerwerfen, Resources.Abbrechen, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) {
                // Resetting DialogResult to None keeps the form open when the user does not
                // confirm.
                this.DialogResult = DialogResult.None;
                return;
            }

            // Values already written by earlier SaveValues calls, for example before a send, stay
            // saved; only unsaved edits are dropped.
            Close();
        }



        /// <summary>
        /// Also fires when code selects an entry (LoadBankenliste, DisplayContractData), not only
        /// on user changes, and each time it overwrites the connection boxes for that bank.
        /// </summary>
        void ComboBoxBankSelectedIndexChanged(object sender, EventArgs e) {
            ClassBasicComboItem item = (ClassBasicComboItem)comboBoxBank.SelectedItem;
            SetCommParameters(item.Value);
        }

        void ButtonSendIniMsgClick(object sender, EventArgs e) {
            // The log entry is written before validation, so it also appears for attempts that
            // stop at validation or saving.
            ClassLogger.DebugLog("###########################\r\n\t\t\tSend INI:\r\n\t\t      ###########################");

            if (!this.ValidateUsersData()) {
                return;
            }

            CopyFromDialog();

            bool askBeforeSave = true;
            if (!SaveValues(askBeforeSave)) {
                return;
            }

            try {
                string xmlString;
                string responseString;

                // Unlike HPB, the INI request is not passed through ClassXmlSigning before
                // posting.
                ClassOrderTypeIniData msgObject = new ClassOrderTypeIniData(this.hostId, this.partnerId, this.userid, config, ebicsVersion);
                msgObject.CreateXml(out xmlString);

                ClassTestEbicsMessage1 testEbicsMessage1 = new ClassTestEbicsMessage1(xmlString);
                testEbicsMessage1.AnalyseMessage();
                testEbicsMessage1.DisplayDebugResult("Validation Result: INI Message to send.");

                ClassHttp ebicsHttp = new ClassHttp();
                ebicsHttp.Post(this.protocol, this.dns, this.port, this.path, xmlString, out responseString);

                testEbicsMessage1 = new ClassTestEbicsMessage1(responseString);
                testEbicsMessage1.AnalyseMessage();
                testEbicsMessage1.DisplayDebugResult("Validation Result: Response on INI Message.");

                string headerReturnCode;
                string reportTextCode;
                string reportTextText;
                string bodyReturnCode;
                InterpreteEbicsResponse(responseString,
                                        out headerReturnCode,
                                        out reportTextCode,
                                        out reportTextText,
                                        out bodyReturnCode);

                bool requestOK = (   (headerReturnCode == "000000")
                                  && (reportTextCode == "[EBICS_OK]")
                                  && (bodyReturnCode == "000000"));

                if (requestOK) {
                    // Stores init state 1, so HIA becomes the next step.
                    ErfolgIniMeldungSpeichern();
                }

                string message = Resources.DieUebermittlungWar + " {0}.\r\n\n\r"
                               + Resources.DetailsTechnischeRueckmeldungen + ":\r\n\t" + Resources.ReturnCode + ": {1}\r\n\t" + Resources.ReportText + ": {2} ('{3}')\r\n"
                               + Resources.DetailsFachlicheRueckmeldung + ":\r\n\t" + Resources.ReturnCode + ": {4}";


                string messageText = string.Format(
                                        message,
                                        requestOK ? Resources.erfolgreich : Resources.fehlerhaft,
                                        headerReturnCode,
                                        reportTextCode,
                                        reportTextText,
                                        bodyReturnCode);

                MessageBox.Show( messageText,
                                 requestOK ? string.Format(Resources.MeldungSenden, "INI") : Resources.Fehler + ": " + string.Format(Resources.MeldungSenden, "INI"),
                                 MessageBoxButtons.OK,
                                 requestOK ? MessageBoxIcon.Information : MessageBoxIcon.Error);

            } catch (Exception ex) {
                // Any exception from building, posting or interpreting ends here, and the init
                // state stays unchanged.
                MessageBox.Show(ex.ToString(), Resources.Fehler);
            }

        }

        /// <summary>
        /// A successful H3K upload sets state 3, the same state the key letter step sets, so INI,
        /// HIA and the key letter show as done and HPB is next.
        /// </summary>
        void ErfolgH3KMeldungSpeichern(string certPublicKey, string certPrivateKey, string pwdCertPrivateKey) {
            int initState = 3;
            // initState is passed by ref, so the value SaveInitstate leaves in it, not the 3 set
            // above, decides the UI. The certificate paths and passphrase are handed over for
            // saving.
            config.SaveInitstate(ref initState, certPublicKey, certPrivateKey, pwdCertPrivateKey);
            SetControlsInitStateDependent(initState);
            // Reloads the contract into a new config object after the save.
            ReadDatabase();
        }

        void ErfolgIniMeldungSpeichern() {
            int initState = 1;
            // Same pattern for each step: store the state through config, then refresh the buttons
            // from the value that comes back by ref.
            config.SaveInitstate(ref initState);
            SetControlsInitStateDependent(initState);
        }

        void ErfolgHiaMeldungSpeichern() {
            int initState = 2;
            config.SaveInitstate(ref initState);
            SetControlsInitStateDependent(initState);
        }

        void ErfolgGenerateKeyLetterSpeichern() {
            int initState = 3;
            config.SaveInitstate(ref initState);
            SetControlsInitStateDependent(initState);
        }

        void ErfolgHpbMeldungSpeichern() {
            int initState = 4;
            config.SaveInitstate(ref initState);
            SetControlsInitStateDependent(initState);
        }

        void ErfolgAcceptBankKeySpeichern() {
            int initState = 5;
            config.SaveInitstate(ref initState);
            SetControlsInitStateDependent(initState);
        }

        /// <summary>Query returncode on response xml string</summary>
        /// <param name="responseXml">response xml as string</param>
        void InterpreteEbicsResponse(string responseXml,
                                     out string headerReturnCode,
                                     out string reportTextCode,
                                     out string reportTextText,
                                     out string bodyReturnCode) {
            // The response namespace depends on ebicsVersion, so the field must hold the version
            // the request was sent in; CopyFromDialog sets it before every send.
            string ebicsXmlns = ClassEbicsNameSpaces1.GetEbicsXmlns(this.ebicsVersion);

            var xmlResponse = new XmlDocument();
            // Malformed XML throws here, and the calling handler's catch shows the error.
            xmlResponse.LoadXml(responseXml);

            // Only elements in the EBICS namespace count; a header in another namespace, or more
            // than one, is rejected with the full response text.
            XmlNodeList nodeListHeader = xmlResponse.GetElementsByTagName("header", ebicsXmlns);
            if (nodeListHeader.Count != 1) {
                throw new Exception(Resources.DieAntwortDesEbicsServersKannNichtInterpretiert + " ('header')\r\n" + Resources.Antwort + ":\r\n" + responseXml);
            }

            // check 'ReturnCode'
            XmlNodeList nodeListRC = ((XmlElement)nodeListHeader[0]).GetElementsByTagName("ReturnCode", ebicsXmlns);
            if (nodeListRC.Count != 1) {
                throw new Exception(Resources.DieAntwortDesEbicsServersKannNichtInterpretiert + " ('header/ReturnCode')\r\n" + Resources.Antwort + ":\r\n" + responseXml);
            }

            // The search is limited to the header element, so a ReturnCode inside body is not
            // taken here.
            headerReturnCode = ((XmlElement)nodeListRC[0]).InnerText;  // for MessageBox

            XmlNodeList nodeListRT = ((XmlElement)nodeListHeader[0]).GetElementsByTagName("ReportText", ebicsXmlns);
            if (nodeListRT.Count != 1) {
                throw new Exception(Resources.DieAntwortDesEbicsServersKannNichtInterpretiert + " ('ReportText')\r\n" + Resources.Antwort + ":\r\n" + responseXml);
            }

            // The report text has the form code in brackets followed by free text.
            string reportText = ((XmlElement)nodeListRT[0]).InnerText;
            // Splits at the first ']': "[EBICS_OK] OK" gives 9, so the code is "[EBICS_OK]" and
            // the text is "OK". Without ']' or with ']' at position 0, the whole text becomes the
            // code and the text stays empty.
            int keyEndIndex = reportText.IndexOf("]");
            reportTextCode = keyEndIndex > 0 ? reportText.Substring(0, keyEndIndex + 1) : reportText;  // for MessageBox
            reportTextText = keyEndIndex > 0 ? reportText.Substring(keyEndIndex + 1).Trim() : string.Empty;  // for MessageBox

            // check Body/ReturnCode
            nodeListHeader = xmlResponse.GetElementsByTagName("body", ebicsXmlns);
            // The variable of the header lookup is reused here for body; exactly one body element
            // is required.
            if (nodeListHeader.Count != 1) {
                throw new Exception(Resources.DieAntwortDesEbicsServersKannNichtInterpretiert + " ('body')\r\n" + Resources.Antwort + ":\r\n" + responseXml);
            }

            // Searched inside body only, so this is the order-level return code, separate from the
            // header code read above.
            nodeListRC = ((XmlElement)nodeListHeader[0]).GetElementsByTagName("ReturnCode", ebicsXmlns);
            if (nodeListRC.Count != 1) {
                throw new Exception(Resources.DieAntwortDesEbicsServersKannNichtInterpretiert + " ('body/ReturnCode')\r\n" + Resources.Antwort + ":\r\n" + responseXml);
            }

            bodyReturnCode = ((XmlElement)nodeListRC[0]).InnerText;  // for MessageBox
        }

        void CopyFromDialog() {
            // Convert.ToInt32 throws if the port text is not a whole number. ValidateUsersData
            // checks that before.
            this.bic = ((ClassBasicComboItem)comboBoxBank.SelectedItem).Value;
            // The protocol comes from the selected combo item, not from free text.
            this.protocol = comboBoxProtocol.SelectedItem.ToString();
            this.dns = textBoxDns.Text;
            this.path = textBoxPath.Text;
            // This converts the port text that ValidateUsersData already accepted.
            this.port = Convert.ToInt32(textBoxPort.Text);
            this.hostId = textBoxHostId.Text;
            this.partnerId = textBoxPartnerID.Text;
            this.userid = textBoxUserId.Text;
            // Index 0 means H003 and any other index means H004, matching
            // SetEbicsVersionComboState.
            this.ebicsVersion = (this.comboBoxEbicsVersion.SelectedIndex == 0 ? "H003" : "H004");
        }

        bool SaveValues(bool askBeforeSave) {
            // When IsDirty reports no difference from the stored contract, nothing is written, and
            // true lets the caller go on.
            if (!config.IsDirty(bic, protocol, dns, path, port, hostId, partnerId, userid, ebicsVersion)) {
                return true;
            }

            // Only the No answer stops here; Yes, or askBeforeSave false, goes on to write.
            if (askBeforeSave && (MessageBox.Show(Resources.DieNeuenParameterMuessenGespeichert + "\r\n" + Resources.AenderungenJetztSpeichern, Resources.AenderungenSpeichern, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)) {
                return false;
            }

            string bankName;
            string bankOrt;

            try {
                // Throws when bic has no section in KommPartner.ini; the catch shows the error and
                // returns false, so the calling handler stops before sending.
                GetBankNameOrtFromKommpartner(bic, out bankName, out bankOrt);
                // Writes all connection values together with the bank name and place found in
                // KommPartner.ini.
                config.SaveDataTableInstitute(bic, protocol, dns, path, port, hostId, partnerId, userid, bankName, bankOrt, ebicsVersion);

                return true;
            } catch (Exception ex) {
                MessageBox.Show(ex.ToString(), Resources.Fehler, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            return false;
        }

        /// <summary>
        /// Two-step lookup: section [ebics_&lt;bic&gt;] holds key Section, which names another
        /// section whose Name and Ort are read. For bic "1234" with Section=ebics5, for example,
        /// Name and Ort come from [ebics5].
        /// </summary>
        void GetBankNameOrtFromKommpartner(string bic, out string bankName, out string bankOrt) {
            string kommpartnerDb = Path.Combine(ftxInstallPath, "KommPartner.ini");

            var sb = new StringBuilder(255);

            // Userinfo section from ini-file kommpartnerDb
            string userSection = "ebics_" + bic;
            ClassNativeMethods.GetPrivateProfileStringA(userSection, "Section", "", sb, 254, kommpartnerDb);

            // An empty Section value, or a missing one, is treated as an unknown bank and throws.
            if (string.IsNullOrEmpty(sb.ToString())) {
                throw new Exception(string.Format("Cannot find section [{0}] in KommPartner.ini.", userSection));
            }

            var sbName = new StringBuilder(255);
            ClassNativeMethods.GetPrivateProfileStringA(sb.ToString(), "Name", "", sbName, 254, kommpartnerDb);
            // Missing Name or Ort keys give empty strings, not an error.
            bankName = sbName.ToString();

            var sbOrt = new StringBuilder(255);
            ClassNativeMethods.GetPrivateProfileStringA(sb.ToString(), "Ort", "", sbOrt, 254, kommpartnerDb);
            bankOrt = sbOrt.ToString();
        }

        /// <summary>
        /// Fields are checked in screen order and stop at the first error, so only that field gets
        /// focus and is reported.
        /// </summary>
        bool ValidateUsersData() {
            try {
                ValidateField(textBoxDns, "DNS");
                ValidateField(textBoxPort, "Port");
                // CopyFromDialog reads the port as a number; other text ends in the catch below.
                Convert.ToInt32(textBoxPort.Text);
                // The int conversion above accepts values such as 0 or 70000; only text that is
                // not a whole number or does not fit in an int fails.
                ValidateField(textBoxPath, "Path");
                ValidateField(textBoxHostId, "Host ID");
                ValidateField(textBoxPartnerID, "Partner ID");
                ValidateField(textBoxUserId, "User ID");

                return true;
            } catch (ArgumentException ex) {
                // {0} gets the field name carried as ParamName and {1} the reason from
                // ValidateField.
                string message = string.Format(Resources.EnhaeltEineUngueltigeEingabe + "\r\n({1})", ex.ParamName, ex.Message);
                MessageBox.Show(message, Resources.Fehler, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            } catch (Exception ex) {
                // FormatException or OverflowException from the port conversion ends here, shown
                // as a full exception text.
                MessageBox.Show(ex.ToString(), Resources.Fehler, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            return false;
        }

        void ValidateField(TextBox textBox, string fieldName) {
            string content = textBox.Text;

            if (string.IsNullOrEmpty(content)) {
                // Focus is set before the throw, so after the message the user is in the field to
                // fix.
                textBox.Focus();
                throw new ArgumentException(Resources.FeldDarfNichtLeerSein, fieldName);
            }

            // Rejects both the placeholders such as "[ID Bank]" and any entered value that
            // contains a bracket.
            if ((content.IndexOf('[') >= 0) || (content.IndexOf(']') >= 0)) {
                textBox.Focus();
                throw new ArgumentException(Resources.WertNachAngabenBankEingeben, fieldName);
            }
        }

        void ButtonSendHiaMsgClick(object sender, EventArgs e) {
            ClassLogger.DebugLog("###########################\r\n\t\t\tSend HIA:\r\n\t\t      ###########################");

            if (!this.ValidateUsersData()) {
                return;
            }

            CopyFromDialog();

            bool askBeforeSave = true;
            if (!SaveValues(askBeforeSave)) {
                return;
            }

            try {
                string xmlString;
                string responseString;

                // Same flow as INI, without signing; success stores state 2, so the key letter
                // becomes the next step.
                ClassOrderTypeHiaData msgObject = new ClassOrderTypeHiaData(this.hostId, this.partnerId, this.userid, config, ebicsVersion);
                msgObject.CreateXml(out xmlString);

                ClassTestEbicsMessage1 testEbicsMessage1 = new ClassTestEbicsMessage1(xmlString);
                testEbicsMessage1.AnalyseMessage();
                testEbicsMessage1.DisplayDebugResult("Validation Result: HIA Message to send.");

                ClassHttp ebicsHttp = new ClassHttp();
                ebicsHttp.Post(this.protocol, this.dns, this.port, this.path, xmlString, out responseString);

                testEbicsMessage1 = new ClassTestEbicsMessage1(responseString);
                testEbicsMessage1.AnalyseMessage();
                testEbicsMessage1.DisplayDebugResult("Validation Result: Response on HIA Message.");

                string headerReturnCode;
                string reportTextCode;
                string reportTextText;
                string bodyReturnCode;
                InterpreteEbicsResponse(responseString, out headerReturnCode, out reportTextCode, out reportTextText, out bodyReturnCode);

                bool requestOK = (   (headerReturnCode == "000000")
                                  && (reportTextCode == "[EBICS_OK]")
                                  && (bodyReturnCode == "000000"));

                if (requestOK) {
                    // Stores init state 2.
                    ErfolgHiaMeldungSpeichern();
                }

                string message = Resources.DieUebermittlungWar + " {0}.\r\n\n\r"
                               + Resources.DetailsTechnischeRueckmeldungen + ":\r\n\t" + Resources.ReturnCode + ": {1}\r\n\t" + Resources.ReportText + ": {2} ('{3}')\r\n"
                               + Resources.DetailsFachlicheRueckmeldung + ":\r\n\t" + Resources.ReturnCode + ": {4}";

                string messageText = string.Format(
                                        message,
                                        requestOK ? Resources.erfolgreich : Resources.fehlerhaft,
                                        headerReturnCode,
                                        reportTextCode,
                                        reportTextText,
                                        bodyReturnCode);

                MessageBox.Show( messageText,
                                 requestOK ? string.Format(Resources.MeldungSenden, "HIA") : Resources.Fehler + ": " + string.Format(Resources.MeldungSenden, "HIA"),
                                 MessageBoxButtons.OK,
                                 requestOK ? MessageBoxIcon.Information : MessageBoxIcon.Error);

            } catch (Exception ex) {
                // Failures leave the init state unchanged.
                MessageBox.Show(ex.ToString(), Resources.Fehler);
            }
        }



        void ButtonCreateKeyFileLetterClick(object sender, EventArgs e) {
            if (!this.ValidateUsersData()) {
                return;
            }

            CopyFromDialog();

            bool askBeforeSave = true;
            if (!SaveValues(askBeforeSave)) {
                return;
            }

            // GetTempFileName creates an empty file with a unique name; it is deleted and ".html"
            // is added, so the letter goes to a new path next to it with an extension the viewer
            // recognises.
            string keyLetterFileHtml = Path.GetTempFileName();
            File.Delete(keyLetterFileHtml);
            keyLetterFileHtml = keyLetterFileHtml + ".html";

            try {
                // The letter is built from the same three key sets used to sign HPB.
                ClassKeyLetter keyLetter = new ClassKeyLetter(config.keysIni, config.keysHiaAuth, config.keysHiaCryp);

                keyLetter.CreateHtmlLetter(this.partnerId, this.userid, keyLetterFileHtml);
                // Mono cannot shell-execute a document on Linux; xdg-open opens it there.
                if (Environment.OSVersion.Platform == PlatformID.Unix) {
                    System.Diagnostics.Process.Start("xdg-open", keyLetterFileHtml);
                } else {
                    // Passing a document path makes the system open it with the program registered
                    // for .html.
                    System.Diagnostics.Process.Start(keyLetterFileHtml);
                }

                // State 3 is stored once the letter was written and the viewer started, without
                // any confirmation from the bank.
                ErfolgGenerateKeyLetterSpeichern();
            } catch (Exception ex) {
                MessageBox.Show(ex.ToString(), Resources.Fehler);
            }
        }

        /// <summary>
        /// Reads the stored contract from config, so it can run only after Load created config.
        /// </summary>
        internal void SaveContractInFtxDb() {
            string bic;
            string partnerId;
            string userId;
            string contractFile;
            int ebicsInitState;
            string ebicsEbicsVersion;

            config.GetData4FtxDb(out contractFile,
                                 out bic,
                                 out partnerId,
                                 out userId,
                                 out ebicsInitState,
                                 out ebicsEbicsVersion);

            // A state below 1 means INI has not yet succeeded, and the contract is not registered.
            if (ebicsInitState < 1) {
                // Vertragspartner ist nicht aktiv, d.h. INI wurde noch nicht erfolgreich ausgeführt
                return;
            }

            // Buffer of 40960 characters for text the native call may write back.
            var sb = new StringBuilder(1024 * 40);
            // Registers the contract file, bank code and IDs under dbDir as an EBICS contract; the
            // three remaining text arguments are passed empty.
            int retval = ClassNativeMethods.FTX_AddContract(
                                    this.dbDir,
                                    (int)EnumKommProtokollType.eEbics,
                                    contractFile, bic, partnerId, userId, string.Empty, string.Empty,
                                    string.Empty,
                                    sb);
        }

        /// <summary>
        /// For example, 4835 becomes "4835"; zero or a negative number gives an empty string, and
        /// then DisplayContractData does not apply defaults.
        /// </summary>
        internal void SetBc(int bc) {
            this.defaultBic = bc > 0 ? bc.ToString() : string.Empty;
        }

        internal void SaveContractDetailsInSwoxDll() {
            string contractFile;
            string bic;
            string userId;
            string partnerId;
            int ebicsInitState;
            string ebicsEbicsVersion;
            // Same stored data as SaveContractInFtxDb, but it is handed on even for state 0.
            config.GetData4FtxDb(out contractFile,
                                 out bic,
                                 out partnerId,
                                 out userId,
                                 out ebicsInitState,
                                 out ebicsEbicsVersion);

            // For a negative state, the contract file, partner and user are passed as empty strings.
            if (ebicsInitState < 0) {
                userId = partnerId = contractFile = string.Empty;
            }

            // Passes the contract file and IDs, or empty strings after the check above.
            ClassNativeMethods.SetEbicsContractDetails(contractFile, partnerId, userId);
        }

        void ButtonSendH3KMsgClick(object sender, EventArgs e) {
            if (!this.ValidateUsersData()) {
                return;
            }

            CopyFromDialog();

            // The contract is saved before the file dialog, so cancelling a later dialog does not
            // undo that save.
            bool askBeforeSave = true;
            if (!SaveValues(askBeforeSave)) {
                return;
            }

            // Chooses the certificate file with the public key; the file must exist, and
            // cancelling returns without sending.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.CheckFileExists = true;
            ofd.Filter = Resources.Zertifikat + " (*.cer)|*.cer|" + Resources.AlleDateien + " (*.*)|*.*";
            ofd.DefaultExt = "*.cer";
            ofd.Multiselect = false;
            ofd.Title = Resources.WaehleZertifikatMitOeffentlichemSchluessel;
            if (DialogResult.OK != ofd.ShowDialog()) {
                return;
            }


            string filePathNamePublicKey = ofd.FileName;
            // The certificate dialog shows the chosen public certificate and collects the matching
            // private key file and its passphrase.
            var frmNewPrivKeyCert = new FormDisplayCertDetails1(cultureInfo);
            frmNewPrivKeyCert.publicKeyCert = new ClassCertificate1(filePathNamePublicKey);
            frmNewPrivKeyCert.ShowDialog(this);

            // Anything other than OK in the certificate dialog ends the handler before any request
            // is built.
            if (frmNewPrivKeyCert.DialogResult != DialogResult.OK) {
                return;
            }

            string filePathNamePrivateKey = frmNewPrivKeyCert.PrivateKeyFilename;
            string passPhrasePrivateKey = frmNewPrivKeyCert.PrivateKeyFilenamePwd;

            try {
                string xmlString;
                string responseString;

                // The H3K request carries the public certificate object, the private key file path
                // and its passphrase in addition to the IDs and config.
                ClassOrderTypeH3kData msgObject = new ClassOrderTypeH3kData(this.hostId,
                                                                            this.partnerId,
                                                                            this.userid,
                                                                            config,
                                                                            this.ebicsVersion,
                                                                            frmNewPrivKeyCert.publicKeyCert,
                                                                            filePathNamePrivateKey,
                                                                            passPhrasePrivateKey);
                msgObject.CreateXml(out xmlString);

                ClassTestEbicsMessage1 testEbicsMessage1 = new ClassTestEbicsMessage1(xmlString);
                testEbicsMessage1.AnalyseMessage();
                testEbicsMessage1.DisplayDebugResult("Validation Result: H3K Message to send.");

                ClassHttp ebicsHttp = new ClassHttp();
                ebicsHttp.Post(this.protocol, this.dns, this.port, this.path, xmlString, out responseString);

                testEbicsMessage1 = new ClassTestEbicsMessage1(responseString);
                testEbicsMessage1.AnalyseMessage();
                testEbicsMessage1.DisplayDebugResult("Validation Result: Response on H3K Message.");

                string headerReturnCode;
                string reportTextCode;
                string reportTextText;
                string bodyReturnCode;
                InterpreteEbicsResponse(responseString,
                                        out headerReturnCode,
                                        out reportTextCode,
                                        out reportTextText,
                                        out bodyReturnCode);

                bool requestOK = (   (headerReturnCode == "000000")
                                  && (reportTextCode == "[EBICS_OK]")
                                  && (bodyReturnCode == "000000"));

                if (requestOK) {
                    // On success, the public key path, private key path and passphrase are handed
                    // to the config save together with state 3.
                    ErfolgH3KMeldungSpeichern(filePathNamePublicKey, filePathNamePrivateKey, passPhrasePrivateKey);
                }

                string message = Resources.DieUebermittlungWar + " {0}.\r\n\n\r"
                               + Resources.DetailsTechnischeRueckmeldungen + ":\r\n\t" + Resources.ReturnCode + ": {1}\r\n\t" + Resources.ReportText + ": {2} ('{3}')\r\n"
                               + Resources.DetailsFachlicheRueckmeldung + ":\r\n\t" + Resources.ReturnCode + ": {4}";


                string messageText = string.Format(
                                        message,
                                        requestOK ? Resources.erfolgreich : Resources.fehlerhaft,
                                        headerReturnCode,
                                        reportTextCode,
                                        reportTextText,
                                        bodyReturnCode);

                MessageBox.Show( messageText,
                                 requestOK ? string.Format(Resources.MeldungSenden, "H3K") : Resources.Fehler + ": " + string.Format(Resources.MeldungSenden, "H3K"),
                                 MessageBoxButtons.OK,
                                 requestOK ? MessageBoxIcon.Information : MessageBoxIcon.Error);

            } catch (Exception ex) {
                MessageBox.Show(ex.ToString(), Resources.Fehler);
            }
        }

        /// <summary>
        /// Fired both by the user and by SetEbicsVersionComboState; the first four characters of
        /// the item text decide whether H3K can be sent.
        /// </summary>
        private void ComboBoxEbicsVersionSelectedIndexChanged(object sender, EventArgs e) {
            try {
                // Item texts come from the localized resources; with no selection the value is
                // null, and the next line throws into the empty catch.
                string ebicVersion = (string)this.comboBoxEbicsVersion.SelectedItem;
                // For text shorter than four characters the button is turned off here; the
                // Substring below then throws, and the catch leaves the button off.
                if (ebicVersion.Length < 4) {
                    buttonSendH3kMsg.Enabled = false;
                }

                // An item such as "H004 ..." gives "H004" and enables the button; "H003" or any
                // other prefix disables it.
                switch (ebicVersion.Substring(0, 4)) {
                    case "H003":
                        buttonSendH3kMsg.Enabled = false;
                        break;
                    case "H004":
                        buttonSendH3kMsg.Enabled = true;
                        break;
                    default:
                        buttonSendH3kMsg.Enabled = false;
                        break;
                }
            } catch (Exception) {
            }
        }
    }
}
