/*
 * Runs one EBICS job for a host program. Execute picks the contract dialog, a download or an
 * upload from jobCode and turns the job into an order type. It then talks to the bank server with
 * the contract held in contractXml. Downloads send signed initialisation and transfer requests
 * segment by segment, write the received order data into filename on the last segment and finish
 * with a receipt request; uploads send two signed requests. Outcomes are reported through
 * ClassNativeMethods.SaveJobResult and logged to a per-day-of-month file. Because filename and
 * jobDetail are rewritten during a job, helpers that read them depend on when Execute sets and
 * restores them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Xml;
using System.IO;


namespace NorviVo
{
    /// <summary>
    /// One instance carries the data for a single job, and Execute is its entry point. filename and
    /// jobDetail are mutable: Execute and SearchUnexpectedAck temporarily replace filename so that
    /// downloads land in side files, and some job codes overwrite jobDetail before GenericDownload
    /// reads it. Results leave through the two SaveJobResult overloads. The one with arguments
    /// reports a code and a text; the one without arguments only waits until the native job state
    /// is no longer 3.
    /// </summary>
    class ClassEClientJob1
    {
        #region Datentypen
        /// <summary>
        /// Internal job kinds. Execute derives one from jobCode, or from file contents and bc, and
        /// the GenericDownload and GenericUpload overloads that take a DataType turn it into an
        /// EBICS order type string. A value that the called overload does not map ends with the
        /// "Unknown 'dataType'" error and result code 9. Execute also keeps the chosen value to
        /// decide on the ACK follow-up and on the MT940 merge.
        /// </summary>
        public enum DataType
        {
            Unknown = 0,
            MT940 = 1,
            MT942Intra = 2,
            MT942Vm = 3,
            Esr = 4,
            Devisen = 5,
            FT63 = 6,                      // Kundenprotokoll vom Vortag
            /// <summary>
            /// GenericDownload resolves this value through GetOrderTypeFromJobDetail, which reads
            /// the order type from an ini section named after the text behind ':' in jobDetail.
            /// </summary>
            DownloadUsingJobDetail = 7,    // Der Auftrag-Code ist in jobDetail zu finden.
            Dta = 8,                       // DTA mit Prüfsumme.
            DtaOhneUnterschrift = 9,       // DTA ohne Prüfsumme.
            DtaDispo = 10,                 // DTA Dispo
            DtaEil = 11,                   // DTA Eil
            DtaTest = 12,                  // DTA Test
            DtaEinzel = 13,                // DTA Einzel
            DtaEinzelExpress = 14,         // DTA Einzel Express
            LsvPlus = 15,                  // DTA LsvPlus
            MT100 = 16,                    // MT100
            MT101 = 17,                    // MT101
            UploadUsingJobDetail = 18,
            HAC = 19,
            HPD = 20,
            pain001_ch = 21,               // pain.001 Format with BC: 8836
            pain001_d_cct = 22,            // pain.001 Format with BC: 30030880; 50040099, mit offiziellem Namespace.
            pain001_001_003_xic = 23,      // pain.001 Format with BC: 30030880; 50040099, Sparkassen-Namensraum.
            pain008 = 24,                  // pain.008 Format with BC: 8836
            pain002_ch = 25,               // pain.002 Format with BC: 8836
            pain002_d = 26,                // pain.002 Format with BC: 30030880; 50040099
            DtAus_IZV = 27,
            DtAus_DTE = 28,
            DtAus_IZG = 29,
            DtAus_IZL = 30,
            DtAus_ECS = 31,
            DtAus_POZ = 32,
            DtAus_DTV = 33,
            EDoc = 34,
            UbsFz01 = 35,                  // FZ01, VE Datei (UBS LU)
            /// <summary>
            /// Set by Execute for job codes 138 and 259 after GetEbicsJob has read the order type
            /// from modemIniString. That order type string goes straight to the string overloads,
            /// so no DataType-to-order-type mapping covers these two values.
            /// </summary>
            GenericEbicsUpload = 36,       // Upload anhand des EBICS-Contracts (vereinbartes EBICS-Format).
            GenericEbicsDownload = 37      // Download anhand des EBICS-Contracts (vereinbartes EBICS-Format).
        }
        /// <summary>
        /// Result of GetDetailedPain001Version, which looks at the namespace of the upload file's
        /// root element. For bc 8836, job code 130 only tests for pain_001_001_03; every other
        /// value leads to the same data type as Unknown.
        /// </summary>
        public enum Pain001Version
        {
            Unknown = 0,
            pain_001_001_02 = 1,
            pain_001_001_03 = 2,
            pain_001_001_03_ch_02 = 3,
            pain_001_003_03 = 4,
            AnotherVersion = 5
        }
        #endregion

        #region Member-Variablen und Konstruktoren
        // Download Konstruktor
        public ClassEClientJob1(int jobNr, int jobCode, string contractPath, string logPath, string ftxInstallPath) 
        {
            // Sets only the numbers and paths. contractXml, filename and modemIniString stay null
            // and bc stays 0. That is enough for job codes 1 and 2, whose dialog reads
            // contractPath and ftxInstallPath, but ReadDatabase needs a non-null contractXml, so
            // transfer jobs need the other constructor.
            this.jobNr = jobNr;
            this.jobCode = jobCode;
            this.contractPath = contractPath;
            this.logPath = logPath;
            this.ftxInstallPath = ftxInstallPath;
            // An empty jobDetail makes GenericDownload take its single-pass branch, whose test
            // treats empty like a value starting with '1'.
            jobDetail = string.Empty;
        }
        // Upload und Download Konstruktor
        public ClassEClientJob1(int jobNr, int jobCode, string jobDetail, string contractXml, string filename, string modemIniString,
            int bc, string logPath, string dbPath, string logFileFullPath, string ftxInstallPath)
        {
            this.jobNr = jobNr;
            this.jobCode = jobCode;
            this.jobDetail = jobDetail;
            this.contractXml = contractXml;
            this.filename = filename;
            this.modemIniString = modemIniString;
            this.bc = bc;
            this.logPath = logPath;
            // The dbPath argument is stored as contractPath. GetBcFromDBPath reads its last path
            // segment, and the contract dialog receives it through SetDirs.
            this.contractPath = dbPath;
            this.logFileFullPath = logFileFullPath;
            this.ftxInstallPath = ftxInstallPath;
        }

        private readonly int jobNr;                // Nr. only used for row id.
        private readonly int jobCode;              // FTX: 'ladvor'.
        private readonly string contractPath;      // FTX: Path to database.
        private string jobDetail;           // FTX: 'jldetail'.
        private readonly string contractXml;       // FTX: 'ladata' Spalte, xml.
        private string filename;            // FTX: 'lafilein'.
        private readonly string modemIniString;    // FTX: 'Modem.ini' Inhalt. Wird als einzelner langer String übergeben.
        private readonly int bc;                   // FTX: 'BankCode'.
        private readonly string logPath;           // FTX: Path for log data.
        private readonly string logFileFullPath;   // FTX: Path for log data.
        /// <summary>
        /// Protocol or ACK file name handed to the host with the result. It stays empty unless an
        /// ACK download for bc 230 returns data or job code 100 saves received data through
        /// SaveData.
        /// </summary>
        private string filenameDtaProtocol = string.Empty;
        /// <summary>
        /// Captured when the object is constructed, so the start time that SaveJobResult reports is
        /// the creation time, not the moment Execute starts.
        /// </summary>
        private readonly DateTime jobStart = DateTime.Now;
        private string jobRcText = "Job not executed.";
        /// <summary>
        /// Full log file path. WriteLog fills it on first use, and SaveJobResult passes it to the
        /// native side.
        /// </summary>
        private string zvdfLog = string.Empty;
        private readonly string ftxInstallPath;    
        #endregion

        /// <summary>
        /// Runs the job in this order: log a header, dispatch on jobCode, handle the bc 230 ACK
        /// follow-up and the MT940 merge, then wait on the native job state. Any exception thrown
        /// inside the try block, including the one for an unknown job code, is reported with code 9
        /// and the full exception text. isLastJob only adds two log lines, and jobIndex is only
        /// logged.
        /// </summary>
        internal void Execute(bool isFirstJob,    
                              bool isLastJob,
                              int jobIndex)
        {
            try
            {
                if (isFirstJob)
                {
                    // Only the first job of a run writes the start banner, so a run of several
                    // jobs gets one banner in the log.
                    WriteLog("Start NorviVo\r\n" +
                              "======================================");
                }
                WriteLog(string.Format("Execute job #{0}.\r\n" +
                                       "\t> Job: {1} (Id: {2})\r\n" +
                                       "\t> Bank: {3}\r\n" +
                                       "\t> Filename: {4}",
                                       jobIndex, jobCode, jobNr, bc, filename));
                
                // Receives the string returned by the transfer helpers, which is an error message
                // or empty; each branch logs it and then resets it to empty.
                string data = string.Empty;
                // Both flags start true and are overwritten by the helpers through ref; for bc 230
                // the ACK download overwrites them a second time.
                bool success = true;          // Download success flag.
                bool nodata = true;
                string ackText = string.Empty;
                int jobRc = -1;
                string orderType = string.Empty;
                bool unexpectedAckReceived = false;
                // Remembers which data type the job used. Only the upload cases, MT940 and the
                // generic EBICS cases assign it. Afterwards it decides whether an ACK is fetched
                // for bc 230 and whether MT940 statements are merged.
                DataType usedDataType = DataType.Unknown;

                // Codes 100 to 139 are uploads except 138, codes 200 and above are downloads
                // except 259, and 138 and 259 take their direction from modemIniString. Any code
                // not listed throws and ends in the catch block.
                switch (jobCode)
                {
                    #region Miscalleneous tasks.
                    // Unterlagenverwaltung
                    case 1:
                    // Both codes open the contract dialog. Code 2 passes true, which makes the
                    // dialog use the bc read from contractPath and save through
                    // SaveContractDetailsInSwoxDll. The return leaves Execute before the closing
                    // SaveJobResult() wait and the end-of-job log line.
                    case 2:                                // Download: Status: Unterlagenverwaltung: Aktiviert, Deaktiviert
                        WriteLog("Display Ctrct Dlg.");         // E-NET 'Miscellaneous' ==> (Unterlagenverwaltung, EBICS TEST)
                        data = DisplayContractDlg(jobCode == 2);
                        WriteLog("Ctrct Dlg closed.");
                        return;
                    // MT940
                    case 200:
                        WriteLog(string.Format("Start download MT940. ({0})", filename));
                        // The assignment inside the argument sets usedDataType to MT940, which the
                        // merge step after a successful job checks; the other fixed download cases
                        // leave usedDataType at Unknown.
                        data = GenericDownload(usedDataType = DataType.MT940, ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false", 
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // ESR
                    case 201:
                        WriteLog(string.Format("Start download ESR. ({0})", filename));
                        // Like every fixed download case, this passes true for isPrimaryJob, so
                        // GenericDownload itself reports the result through SaveJobResult.
                        data = GenericDownload(DataType.Esr, ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    #endregion

                    #region Additional downloads.
                    // Devisenkurse
                    case 211:
                        WriteLog(string.Format("Start download Ex.Rates. ({0})", filename));
                        // jobDetail still holds the constructor value here. A non-empty value that
                        // does not start with '1' makes GenericDownload repeat the download,
                        // appending, until a pass brings no data.
                        data = GenericDownload(DataType.Devisen, ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // Kundenprotokoll
                    case 212:
                    // Codes 212 and 213 share the FT63 download with order type ZD1. For bc 4835
                    // and 5881, DisplayResponseDetail decodes that order type's data from Base64
                    // before writing it.
                    case 213:
                        WriteLog(string.Format("Start download protocol FT63. ({0})", filename));
                        data = GenericDownload(DataType.FT63, ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // EBICS.change (BCs 8825 8826 8827 8829 8856 8859 8881 8882 8883 8884 8885 8886 8887 8888 9181 9182 9186).
                    case 218:
                        WriteLog(string.Format("Start download intradays. ({0})", filename));
                        data = GenericDownload(DataType.MT942Intra, ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // VM-Avis (MT 942)
                    case 220:
                        WriteLog(string.Format("Start download MT942 VM. ({0})", filename));
                        data = GenericDownload(DataType.MT942Vm, ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // E-Dokumente
                    case 221:
                        WriteLog(string.Format("Start download e-dokuments. ({0})", filename));
                        // Overwrites the constructor's jobDetail. The leading '0' sends
                        // GenericDownload into its repeating branch, which appends after the first
                        // pass. The text after ':' names the ini section that
                        // GetOrderTypeFromJobDetail reads when bc is 230.
                        jobDetail = "0:ES01";                                      
                        // bc 230 takes its order type from the ini section ES01. All other bc
                        // values use EDoc, which GenericDownload maps to ZDF with a 600000 ms
                        // request timeout.
                        data = GenericDownload( bc == 230 ? DataType.DownloadUsingJobDetail : DataType.EDoc,
                                                ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    case 222: // LSVplus rekap and error list
                        WriteLog(string.Format("Start download LSV rekap and error list. ({0})", filename));
                        // The leading '1' keeps GenericDownload to a single pass.
                        // DownloadUsingJobDetail needs bc 230; otherwise GetOrderTypeFromJobDetail
                        // throws and the catch block reports the job with code 9.
                        jobDetail = "1:DD02";
                        data = GenericDownload(DataType.DownloadUsingJobDetail, ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    case 223: // LSVplus avis
                        WriteLog(string.Format("Start download LSV avis. ({0})", filename));
                        // Same path as code 222, reading the ini section DD03 instead.
                        jobDetail = "1:DD03";
                        data = GenericDownload(DataType.DownloadUsingJobDetail, ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // Protokoll pain.002
                    case 241:
                        WriteLog(string.Format("Start download pain.002 protocoll. ({0})", filename));
                        // GenericDownload maps pain002_ch to CRC or Z01 depending on bc.
                        data = GenericDownload(DataType.pain002_ch, ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    #endregion

                    #region DFÜ Protokoll (HPD, HAC).
                    case 248:
                        WriteLog(string.Format("Start download HAC protocoll. ({0})", filename));
                        // HAC and HPD become order types of the same name in GenericDownload.
                        data = GenericDownload(DataType.HAC, ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    case 260:
                        WriteLog(string.Format("Start download HPD bank parameters. ({0})", filename));
                        data = GenericDownload(DataType.HPD, ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    #endregion

                    #region Downloads with jobDetail: session
                    case 998:
                        // BC: 2010, new download session.
                        WriteLog(string.Format("Start download using jobDetail:'{0}'. ({1})", jobDetail, filename));
                        // Uses jobDetail exactly as passed to the constructor, so its leading
                        // digit chooses between one pass and repeated passes. bc must be 230 for
                        // the ini lookup.
                        data = GenericDownload(DataType.DownloadUsingJobDetail,
                                   ref success, ref nodata, true, out jobRc, out ackText);
                        WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    #endregion

                    #region Uploads.
                    // DTA, DTA Gutschriften Inland.
                    case 100:
                        WriteLog(string.Format("Start upload DTA/LSV+. ({0})", filename));
                        // GetDtaLsvPlusFileformat reads the first three bytes of filename. A
                        // missing file therefore throws here, before GenericUpload's own existence
                        // check, and lands in the catch block. For bc values other than 230,
                        // SearchUnexpectedAck returns false at once.
                        unexpectedAckReceived = SearchUnexpectedAck(usedDataType = GetDtaLsvPlusFileformat());
                        if (unexpectedAckReceived)
                        {
                            // Leaves the switch without uploading; the check after the switch
                            // reports the warning with code 9.
                            break;
                        }
                        // For bc 230 saveJobResult is false, so a successful upload is not
                        // reported here and the ACK step after the switch reports code 1 instead.
                        // Error paths inside GenericUpload report code 9 whatever this flag says.
                        data = GenericUpload(usedDataType, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // MT101
                    case 101:
                        WriteLog(string.Format("Start upload MT101. ({0})", filename));
                        unexpectedAckReceived = SearchUnexpectedAck(usedDataType = DataType.MT101);
                        if (unexpectedAckReceived)
                        {
                            break;
                        }
                        data = GenericUpload(DataType.MT101, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // DTA ohne Prüfsumme
                    case 105:
                    case 114:
                        WriteLog(string.Format("Start upload DTA without MAC. ({0})", filename));
                        // Codes 105 and 114 both upload without a MAC, as order type XKC, and
                        // first look for unexpected ACKs, like codes 100 and 101.
                        unexpectedAckReceived = SearchUnexpectedAck(usedDataType = DataType.DtaOhneUnterschrift);
                        if (unexpectedAckReceived)
                        {
                            break;
                        }
                        data = GenericUpload(usedDataType, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // DTA Eilzahlungen.
                    case 111:
                        WriteLog(string.Format("Start upload DTA Eilzahlungen. ({0})", filename));
                        // Codes 111, 115, 118, 119 and 120 skip the unexpected-ACK search. Their
                        // data types are not in the ACK switch after a successful upload, so for
                        // bc 230 that step sets nodata and reports code 1 without downloading.
                        data = GenericUpload(usedDataType = DataType.DtaEil, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // Dispolease.
                    case 115:
                        WriteLog(string.Format("Start upload DTA Dispo. ({0})", filename));
                        data = GenericUpload(usedDataType = DataType.DtaDispo, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // DTA Einzel.
                    case 118:
                        WriteLog(string.Format("Start upload DTA Einzel. ({0})", filename));
                        data = GenericUpload(usedDataType = DataType.DtaEinzel, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // DTA Einzel-Express.
                    case 119:
                        WriteLog(string.Format("Start upload DTA Einzel-Express. ({0})", filename));
                        data = GenericUpload(usedDataType = DataType.DtaEinzelExpress, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // DTA Testdatei.
                    case 120:
                        WriteLog(string.Format("Start upload DTA Test. ({0})", filename));
                        data = GenericUpload(usedDataType = DataType.DtaTest, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // pain.008 swiss
                    case 129:
                        WriteLog(string.Format("Start upload pain.008. ({0})", filename));
                        // pain.008 passes true even for bc 230, so GenericUpload reports code 1
                        // itself, and for bc 230 the ACK step reports code 1 once more.
                        data = GenericUpload(usedDataType = DataType.pain008, ref success, ref nodata, true);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // pain.001 swiss and D
                    case 130:
                        // Chooses the pain.001 flavour from bc and, for 8836, from the file's
                        // namespace. bc 8836 with a pain.001.001.03 root namespace gives
                        // pain001_001_003_xic, order type XIC. bc 8836 with any other or
                        // unreadable file gives pain001_d_cct, order type CCT. bc 30030880 or
                        // 50040099 gives CCT, and any other bc gives pain001_ch, order type XE2.
                        switch (bc)
                        {
                            case 8836: // CH
                                // GetDetailedPain001Version swallows load errors and returns
                                // Unknown, which falls to the default branch here.
                                switch (GetDetailedPain001Version(filename))
                                {
                                    case Pain001Version.pain_001_001_03:
                                        usedDataType = DataType.pain001_001_003_xic;
                                        break;
                                    default:
                                        usedDataType = DataType.pain001_d_cct;
                                        break;
                                }
                                break;
                            case 30030880: // official pain.001.CCT
                            case 50040099: // official pain.001.CCT
                                usedDataType = DataType.pain001_d_cct;
                                break;
                            default:
                                usedDataType = DataType.pain001_ch; // existing copmatibility solution. old sparkasse namespace.            
                                break;
                        }
                        WriteLog(string.Format("Start upload pain.001. ({0})", filename));
                        data = GenericUpload(usedDataType, ref success, ref nodata, true);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    case 131:
                        WriteLog(string.Format("Start upload DTAUS. ({0})", filename));
                        // Codes 131 to 137 upload DTAUS files. Each data type maps to the order
                        // type with the same three letters in GenericUpload, for example DtAus_IZV
                        // to IZV.
                        data = GenericUpload(usedDataType = DataType.DtAus_IZV, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    case 132:
                        WriteLog(string.Format("Start upload DTAUS. ({0})", filename));
                        data = GenericUpload(usedDataType = DataType.DtAus_DTE, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    case 133:
                        WriteLog(string.Format("Start upload DTAUS. ({0})", filename));
                        data = GenericUpload(usedDataType = DataType.DtAus_IZG, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    case 134:
                        WriteLog(string.Format("Start upload DTAUS. ({0})", filename));
                        data = GenericUpload(usedDataType = DataType.DtAus_IZL, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    case 135:       // DTAUS zbsp: 'xECS'.
                        WriteLog(string.Format("Start upload DTAUS. ({0})", filename));
                        data = GenericUpload(usedDataType = DataType.DtAus_ECS, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    case 136:       // DTAUS zbsp: 'xPOZ'.
                        WriteLog(string.Format("Start upload DTAUS. ({0})", filename));
                        data = GenericUpload(usedDataType = DataType.DtAus_POZ, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    case 137:       // dta auslandszahlung
                        WriteLog(string.Format("Start upload DTAUS. ({0})", filename));
                        data = GenericUpload(usedDataType = DataType.DtAus_DTV, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    // UBS aquison DVD
                    case 139:
                        WriteLog(string.Format("Start upload FZ01 (UBS VE data). ({0})", filename));
                        // Maps to order type XYA. Like most uploads, it reports its own success
                        // only when bc is not 230.
                        data = GenericUpload(usedDataType = DataType.UbsFz01, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    case 138: // Generic Ebics Upload
                    case 259:
                        // Reads the entry '<jobNr>.EBICS' from modemIniString; a missing or too
                        // short entry throws and ends in the catch block. A value starting with
                        // RCV turns the job into a download, anything else into an upload.
                        GetEbicsJob(jobNr, modemIniString, out orderType, out bool isServerDownload);
                        if (isServerDownload)
                        {
                            usedDataType = DataType.GenericEbicsDownload;
                            WriteLog(string.Format("Start generic download ordertype {0}. ({1})", orderType, filename));
                            // Calls the string overload directly, so jobDetail is ignored and the
                            // download runs once, with the default timeout and without append.
                            data = GenericDownload(orderType, ref success, ref nodata, true, out jobRc, out ackText, -1, false);
                            WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                    success ? "true" : "false",
                                                    nodata ? "true" : "false",
                                                    data.Length > 0 ? data : "empty"));
                            data = string.Empty;
                            break;
                        }
                        usedDataType = DataType.GenericEbicsUpload;
                        WriteLog(string.Format("Start generic upload ordertype {0}. ({1})", orderType, filename));
                        // Uploads with the raw order type. For bc 230 success is not reported
                        // here, and the ACK switch below falls to its default branch for
                        // GenericEbicsUpload.
                        data = GenericUpload(orderType, ref success, ref nodata, bc != 230);
                        WriteLog(string.Format("End of upld. (success: {0}; nodata: {1}; message: {2}",
                                                success ? "true" : "false",
                                                nodata ? "true" : "false",
                                                data.Length > 0 ? data : "empty"));
                        data = string.Empty;
                        break;
                    #endregion
                    // Unknown job.
                    default:
                        // The message reaches the catch block below, which reports it with code 9.
                        throw new Exception(string.Format("Unknown job ({0}).", jobCode));
                }

                // Checked before success because the upload was skipped; the warning is saved with
                // code 9. The return skips the closing SaveJobResult() wait and the final log
                // line.
                if (unexpectedAckReceived)
                {
                    WriteLog("Job executed NOT successful: Unexpected ACK received.");
                    SaveJobResult(9, "Warning!!! Unexpected ACK-File received.");
                    return;
                }
                WriteLog(success ? "Job executed successful." : "Job executed NOT successful.");

                // Follow-up steps only run after a successful transfer; a failed helper has
                // already reported its own result.
                if (success)
                {
                    // UBS: Abruf ACK wenn bei upload ein Ack mitschicken wurde.
                    // In der bestätigung zum Job (SaveJobResult) wird bei UBS nun
                    // auch die Doc-Id des abgeholten ACKs für den "_F" Eintrag in der Transfi-Database gemerkt.
                    if (bc == 230) // UBS
                    {
                        
                        // filename is swapped for the ACK name because GenericDownload writes
                        // received data to filename. The ACK is then stored beside the uploaded
                        // file instead of overwriting it, and the original name is restored below.
                        string tempFilename = filename;
                        // Example: an upload of 'pay.dta' gets its ACK written to 'pay.dta.ACK'.
                        filename += ".ACK";
                        bool isAckRequired = true;
                        int ackRc = -1;
                        string ackJobRcText = string.Empty;
                        // Only four types have an ACK to fetch, each with its own order type in
                        // GenericDownload: Dta uses ZN2, DtaOhneUnterschrift ZN1, MT101 ZN5 and
                        // LsvPlus ZN7.
                        switch (usedDataType)
                        {
                            case DataType.Dta:
                            case DataType.DtaOhneUnterschrift:
                            case DataType.LsvPlus:
                            case DataType.MT101:
                                WriteLog(string.Format("Start download ACK file for.", filename));
                                // isAckRequired is true, so this download runs as primary job and
                                // reports its own result. success and nodata are overwritten with
                                // the ACK download's outcome.
                                data = GenericDownload(usedDataType, ref success, ref nodata, isAckRequired, out ackRc, out ackJobRcText);
                                WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}; message: {2}",
                                                        success ? "true" : "false",
                                                        nodata ? "true" : "false",
                                                        data.Length > 0 ? data : "empty"));
                                data = string.Empty;
                                break;
                            default:
                                // No ACK was fetched, so there is no ACK file to report.
                                nodata = true;
                                break;
                        }
                        // nodata is false only when the ACK download received data; the ACK file
                        // name then becomes the protocol file passed on by SaveJobResult.
                        if (!nodata)
                        {
                            filenameDtaProtocol = filename;
                        }
                        // Restores the upload file name before the result is saved, since
                        // SaveJobResult sends filename along with the protocol file name.
                        filename = tempFilename;
                        // General RC may not be overwritten. So this must be outside...
                        SaveJobResult(1, "000000 (EBICS_OK)");
                    }
                    // Merge Bc to MT940 Acct statements...
                    if (bc == 8525 &&
                        usedDataType == DataType.MT940)
                    {
                        // Rewrites the statement file so that each ':25:' account line gets the bc
                        // prefix; only bc 8525 combined with the MT940 job reaches this.
                        MergeBc2MT940(filename, bc);
                    }
                }

                // Only logs; nothing else happens for the last job.
                if (isLastJob)
                {
                    WriteLog("Execute Logout..");

                    WriteLog("Logout done.");
                }
                // Has no data been received...
                if (string.IsNullOrEmpty(data))
                {
                    // On success the result text becomes 'No data.'. Otherwise it is ackText, the
                    // out message from GenericDownload. That message stays 'No second error
                    // message defined.' when the download ran as primary job and stays empty after
                    // an upload.
                    WriteLog("Got NO data.");
                    if (success)
                    {
                        jobRcText = "No data.";
                    }
                    else
                    {
                        jobRcText = ackText;
                    }
                }
                else // data received...
                {
                    // Logs at most the first 300 characters; longer data is cut with Substring.
                    WriteLog(string.Format("Got data: length {0}. ('{1}'..)", 
                                           data.Length, data.Length > 300 ? data.Substring(0, 300) : data));
                    // SaveData stores data only for job codes 100, 200 and 201 and returns an
                    // empty path for all others.
                    string dataPath = SaveData(data);
                    // Need to copy received filename for DTA protocol job.
                    if (jobCode == 100)
                    {
                        // For job code 100, the saved XML protocol path becomes the protocol file
                        // reported with the result.
                        filenameDtaProtocol = dataPath;
                    }
                    if (success)
                    {
                        jobRcText = "Success";
                    }
                    else
                    {
                        jobRcText = ackText;
                    }
                }
            }
            catch (Exception exc)
            {
                // The message is followed by the full exception text, including the stack trace;
                // the same text is logged and reported with code 9.
                jobRcText = exc.Message + "\r\n\r\n" + exc.ToString();
                WriteLog("Error. Exception: " + jobRcText);
                SaveJobResult(9, jobRcText);
            }

            // Runs after both the normal path and the catch block, and blocks until the native job
            // state is no longer 3.
            SaveJobResult();
            WriteLog("End CmfrtLnk: Job result saved.\r\n" +
                      "------------\r\n\r\n");
        }

        /// <summary>
        /// Finds the job's line '&lt;jobNr&gt;.EBICS=value' in modemIniString and splits the value
        /// into a direction and an order type. A value shorter than 8 characters, or no matching
        /// key, throws.
        /// </summary>
        private void GetEbicsJob(int jobNr, string modemIniString, out string orderType, out bool isReceive)
        {
            // Turns CRLF and lone CR into LF so the split below sees one separator per line end.
            modemIniString = modemIniString.Replace("\r\n", "\n").Replace("\r\n", "\n").Replace("\r", "\n");
            // Splitting on both LF and '=' yields key, value, key, value and so on. The loop steps
            // by 2, so this pairing holds only while every line contains exactly one '='.
            string[] lines = modemIniString.Split(new char[] { '\n', '=' });
            // Example: jobNr 42 looks for the key '42.EBICS'.
            string searchFor = string.Format("{0}.EBICS", jobNr);
            int i = 0;
            for (; i < lines.Length; i += 2)
            {
                if (lines[i] == searchFor)
                {
                    if (lines[i + 1].Length < 8)
                    {
                        throw new Exception(string.Format("Invalid Modem.Ini entry: {0}={1}", lines[i], lines[i + 1]));
                    }
                    // Only the first three characters decide the direction: 'RCV' makes the job a
                    // download, anything else an upload.
                    isReceive = lines[i + 1].Substring(0, 3) == "RCV";
                    // Drops the first four characters and the last one. For an 8-character value
                    // this is Substring(4, 3), giving a three-character order type.
                    orderType = lines[i + 1].Substring(4, lines[i + 1].Length-5);
                    return;
                }
            }
            throw new Exception(string.Format("Cannot find Modem.ini Entry {0}=...", searchFor));
        }

        /// <summary>
        /// Adds bc in front of account numbers in the ':25:' lines of an MT940 file, reading and
        /// writing the file with code page 1252.
        /// </summary>
        private void MergeBc2MT940(string filename, int bc)
        {
            string t;
            using (StreamReader f = new StreamReader(filename, Encoding.GetEncoding(1252)))
            {
                t = f.ReadToEnd();
            }
            {
                string[] lines = t.Split(new char[] { '\n' }, StringSplitOptions.None);
                StringBuilder l = new StringBuilder(t.Length + 1000);
                foreach( string line in lines)
	            {
                    // A line is rewritten only if it is longer than 5 characters, starts with
                    // ':25:' and has no '/' yet, so a file processed twice keeps a single prefix.
                    // Example: with bc 8525, ':25:123456' becomes ':25:8525/123456'.
                    if (line.Length > 5 &&
                        line.Substring(0, 4) == ":25:" &&
                        line.IndexOf('/') < 0)
                    {
                        l.Append(line.Replace(":25:", string.Format(":25:{0}/", bc)) + "\n");
                    }
                    else
                    {
                        l.Append(line + "\n");
                    }
	            }
                // The old file is deleted before the StreamWriter creates it again with the merged
                // text.
                File.Delete(filename);
                using (StreamWriter r = new StreamWriter(filename, false, Encoding.GetEncoding(1252)))
                {
                    // The last piece of the split had no line break after it, so the one added to it
                    // is dropped.
                    r.Write(l.ToString(0, l.Length - 1));
                }
            }
        }

        /// <summary>
        /// Runs only for bc 230, before an upload. It downloads any ACK still waiting on the server
        /// for the given type, each into its own numbered side file, and returns true when at least
        /// one arrived. For other bc values it returns false without contacting the server.
        /// </summary>
        private bool SearchUnexpectedAck(DataType usedDataType)
        {
            bool ackFound = false;
            if (bc != 230)
            {
                return ackFound;
            }
            string originalFilename = filename;
            // Template for the side file names, where {0} gets a three-digit counter. Example:
            // 'pay.dta' gives 'pay.dta.(unexpected).001.ACK', then .002 and so on.
            string unexpAckFilename = filename + ".(unexpected).{0}.ACK";
            int no = 0;
            while (true)
            {
                ++no;
                filename = string.Format(unexpAckFilename, no.ToString("000"));
                // Numbers whose file already exists are skipped, so earlier unexpected ACKs are
                // not overwritten and the counter only grows.
                if (!File.Exists(filename))
                {
                    // Search for ACK file.
                    bool success = true;
                    bool nodata = true;
                    // With isAckRequired false the download runs as a secondary job, so its
                    // outcome goes into the local out values and is not reported as the job
                    // result. Only the catch block of the string overload still reports code 9.
                    bool isAckRequired = false;
                    int ackRc = -1;
                    string ackJobRcText = string.Empty;
                    // Only the four ACK-bearing types are checked. For any other type nothing is
                    // downloaded, nodata stays true and the loop ends on its first free number.
                    switch (usedDataType)
                    {
                        case DataType.Dta:
                        case DataType.DtaOhneUnterschrift:
                        case DataType.LsvPlus:
                        case DataType.MT101:
                            WriteLog(string.Format("Start download unexpected ACK file.", filename));
                            // filename points at the numbered side file here, so any ACK received
                            // is written there.
                            GenericDownload(usedDataType, ref success, ref nodata, isAckRequired, out ackRc, out ackJobRcText);
                            WriteLog(string.Format("End of dnld. (success: {0}; nodata: {1}",
                                                    success ? "true" : "false",
                                                    nodata ? "true" : "false"));
                            break;
                        default:
                            break;
                    }
                    filename = originalFilename;
                    // No data ends the search. When data arrived, the loop moves to the next free
                    // number and asks again, so every waiting ACK is collected before the method
                    // returns true.
                    if (nodata) // No data. OK. Job may continue..
                    {
                        break;
                    }
                    // Unexpected ACK. Job will not continue...
                    ackFound = true;
                }
            }
            return ackFound;
        }

        /// <summary>
        /// Tells LSV+ and DTA apart by the first three bytes of filename. '875' means LsvPlus;
        /// anything else, including a file shorter than three bytes, means Dta.
        /// </summary>
        private DataType GetDtaLsvPlusFileformat()
        {
            string op = null;

            // FileMode.Open throws if filename does not exist; in Execute that exception reaches
            // the catch block.
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                BinaryReader br = new BinaryReader(fs, Encoding.Default);
                byte[] b = br.ReadBytes(3);
                br.Close();
                op = Encoding.ASCII.GetString(b);
            }
            if (op == "875")
            {
                return DataType.LsvPlus;
            }
            return DataType.Dta;
        }

        /// <summary>
        /// Shows the modal contract dialog and saves its result. It saves to the host database when
        /// isFtxCh is false and through SaveContractDetailsInSwoxDll otherwise. Errors are shown in
        /// a message box instead of being thrown, and the return value is always empty.
        /// </summary>
        private string DisplayContractDlg(bool isFtxCh)
        {
            try
            {
                // The dialog gets -1 when isFtxCh is false, and also when GetBcFromDBPath cannot
                // read a number.
                int bc = -1;
                if (isFtxCh)
                {
                    // Bc evaluation.  Not each Bc contract should be display (e.g. BKRJCHZZ).
                    bc = GetBcFromDBPath();
                }
                // Start form (ContractInterface).
                FormEbicsContract1 f = new FormEbicsContract1(GetLanguage());
                f.SetDirs(this.contractPath, this.ftxInstallPath);
                f.SetBc(bc);
                f.ShowDialog();
                // Write back to database when OK button has been pressed.
                if (!isFtxCh)
                {
                    f.SaveContractInFtxDb();
                }
                else
                {
                    f.SaveContractDetailsInSwoxDll();
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return string.Empty;
        }

        /// <summary>
        /// Looks for a command-line argument of the form '-1=xx...' and maps its two letters,
        /// case-insensitively, to a culture name. 'fr' becomes 'fr-FR'; 'de', 'en' and 'it' stay as
        /// they are. Arguments with other letters are skipped and the search goes on. Returns null
        /// when none matches, and the dialog's constructor receives that null.
        /// </summary>
        private string GetLanguage()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Arguments shorter than 5 characters are skipped so that Substring(3, 2) below
                // cannot run past the end.
                if (args[i].Length < 5 ||
                    args[i].Substring(0, 3) != "-1=")
                {
                    continue;
                }
                string langCand = args[i].Substring(3, 2).ToLower();
                switch (langCand)
                {
                    case "de":
                        return "de";
                    case "en":
                        return "en";
                    case "fr":
                        return "fr-FR";
                    case "it":
                        return "it";
                    default:
                        break;
                }
            }
            return null;
        }

        // Take Bc of Path. No differentiation for chd and de possible in this method.
        private int GetBcFromDBPath()
        {
            // Takes the text after the last backslash of contractPath as a number. Example: a path
            // ending in '\8836' gives 8836. No backslash, a trailing backslash or non-numeric text
            // gives -1.
            int i = contractPath.LastIndexOf('\\');
            if (i < 0)
            {
                return -1;
            }
            string cand = contractPath.Substring(i + 1);
            if (string.IsNullOrEmpty(cand))
            {
                return -1;
            }
            try
            {
                return Convert.ToInt32(cand);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Polls GetEbicsJobState every 100 ms while it returns 3 and returns on any other value.
        /// There is no time limit, so the call blocks as long as the state stays 3.
        /// </summary>
        private void SaveJobResult()
        {
            for (int retVal = ClassNativeMethods.GetEbicsJobState(); retVal == 3; retVal = ClassNativeMethods.GetEbicsJobState())
            {
                System.Threading.Thread.Sleep(100);
            }            
        }

        /// <summary>
        /// Stores received data by job code. Codes 200 and 201 append it as text to filename; code
        /// 100 logs it and saves it as an XML protocol file. All other codes store nothing and
        /// return an empty path.
        /// </summary>
        private string SaveData(string data)
        {
            string savedPath = string.Empty;
            switch (jobCode)
            {
                case 200:
                case 201:
                    savedPath = SaveAsciiFile(data);
                    break;
                case 100: // Protocol only end up here.
                    WriteLog("Protocol:\r\n" + data);
                    savedPath = SaveXmlFileAsDtaPtk(data);
                    break;
                default:
                    break;
            }
            return savedPath;
        }

        /// <summary>
        /// Saves data as XML next to filename under 'ALV.&lt;name&gt;.NNN.xml', taking the first
        /// free counter. Example: for 'pay.dta' it tries 'ALV.pay.dta.000.xml', then .001, and so
        /// on. After 999999 tries it uses the last name even if that file exists. LoadXml throws
        /// when data is not well-formed XML.
        /// </summary>
        private string SaveXmlFileAsDtaPtk(string data)
        {
            FileInfo dtaFileInfo = new FileInfo(filename);
            string path = dtaFileInfo.DirectoryName;
            string nameCand = Path.Combine(path, string.Format("ALV.{0}", dtaFileInfo.Name) + ".{0}.xml");
            int no = 0;
            string fn = string.Empty;
            do
            {
                fn = string.Format(nameCand, (no++).ToString("000"));
            } while (File.Exists(fn) && no < 999999);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(data);
            doc.Save(fn);
            return fn;
        }

        /// <summary>
        /// Appends data to filename with code page 1252, creating the file if it is missing, and
        /// returns filename as the saved path.
        /// </summary>
        private string SaveAsciiFile(string data)
        {
            StreamWriter sw = new StreamWriter(filename, true, Encoding.GetEncoding(1252));
            sw.Write(data);
            sw.Close();
            sw.Dispose();
            return filename;
        }

        /// <summary>
        /// Returns the log folder, not the log file that WriteLog computes.
        /// </summary>
        internal string GetJobLogPath()
        {
            return logPath;
        }

        /// <summary>
        /// Builds the log file name once per instance from the day of the month, for example
        /// 'ZVDF_07.Log.Txt' on the seventh. The same name therefore comes back every month, and a
        /// job running past midnight keeps the name from its first log line.
        /// </summary>
        private void WriteLog(string logLine)
        {
            if (string.IsNullOrEmpty(zvdfLog))
            {
                zvdfLog = System.IO.Path.Combine(logPath,
                          string.Format("ZVDF_{0}.Log.Txt", DateTime.Today.Day.ToString("00")));
            }
            ClassLogger.WriteLog(logLine, zvdfLog);
        }

        /// <summary>
        /// Turns contractXml into a loaded ClassClientConfiguration. The last four characters are
        /// cut off before parsing, so the field must be longer than 4 characters; shorter values
        /// throw with the 'Invalid contract' message.
        /// </summary>
        private ClassClientConfiguration ReadDatabase()
        {
            if (contractXml.Length <= 4)
            {
                throw new Exception("Invalid contract. E.g. the contract is not in the correct initialized state.");
            }
            string ctrctXmlField = contractXml.Substring(0, contractXml.Length - 4);
            ClassClientConfiguration ctrct = new ClassClientConfiguration(ctrctXmlField);
            ctrct.LoadConfigData();
            return ctrct;
        }

        // Wird auch vom Status/Protocol-Job (jobCode 100) verwendet.
        private string GenericDownload(DataType dataType, 
                                       ref bool success, ref bool nodata, bool isPrimaryJob, 
                                       out int secondJobRc, out string secondJobErrMsg)
        {
            // Job RC defaults to: Error.
            secondJobRc = -1;
            // Maps a DataType to its order type and runs the string overload. As primary job,
            // errors are reported through SaveJobResult; as secondary job, they go into
            // secondJobRc and secondJobErrMsg for the caller. Depending on jobDetail, it runs one
            // download or repeats it, appending, until no more data comes.
            secondJobErrMsg = "No second error message defined.";

            // -1 selects the HTTP client's default timeout; only EDoc sets its own value below.
            int reqMillisecsTimeout = -1; // Downloads may take longer, therefore here
                                        // the request timeout is set to -1 ==> Default.
            string orderType = string.Empty;
            string errMsg = string.Empty; // Local error message output.
            switch (dataType)
            {
                case DataType.MT940:
                    orderType = "STA"; 
                    break;
                case DataType.MT942Intra:
                    orderType = "VMK";
                    break;
                case DataType.MT942Vm:
                    orderType = "ZB1";
                    break;
                case DataType.Esr:
                    orderType = "ZB6"; 
                    break;
                case DataType.Devisen:
                    orderType = "DKI";
                    break;
                case DataType.FT63:
                    orderType = "ZD1"; 
                    break;
                case DataType.HAC:
                    orderType = "HAC";
                    break;
                case DataType.HPD:
                    orderType = "HPD";
                    break;
                case DataType.DownloadUsingJobDetail:
                    // Reads the order type from the ini section named in jobDetail; this throws
                    // unless bc is 230.
                    orderType = GetOrderTypeFromJobDetail();
                    break;
                case DataType.DtaOhneUnterschrift:
                    // Abruf Validierungsergebnis (VAL) nicht signiert
                    orderType = "ZN1";
                    break;
                case DataType.Dta:
                    // Abruf Logdatei (LOG) nicht signiert
                    orderType = "ZN2";
                    break;
                case DataType.MT101:
                    // Abruf MT195
                    orderType = "ZN5";
                    break;
                case DataType.LsvPlus:
                    // Abruf Log-Datei LSVplus (LOG) nicht signiert
                    orderType = "ZN7";
                    break;
                case DataType.EDoc:
                    orderType = "ZDF";
                    // 600 * 1000 = 600000 ms, ten minutes, for e-document downloads.
                    reqMillisecsTimeout = 600 * 1000; // millisecs = 10 minutes
                    break;
                case DataType.pain002_ch:
                    // BC 8836 and any BC above 99999 use CRC. Smaller BCs use Z01, because their
                    // bank software cannot handle CRC.
                    switch (bc)
                    {
                        case 8836:
                            // psInterbanking: EBICS.Phase1b: 02 Nov 2012.
                            orderType = "CRC";
                            break;
                        default:
                            // Example: bc 30030880 is above 99999 and gets CRC, while bc 8525 gets
                            // Z01.
                            if (bc > 99999)
                            {
                                // psInterbankScrl: EBICS.Phase1b: 02 Nov 2012.
                                orderType = "CRC";
                            }
                            else
                            {
                                // SPK Software cannot handle order type 'CRC' Sparkassen (it lead to a deactivation of scrl).
                                // used 'Z01' for the moment...
                                orderType = "Z01";
                            }
                            break;
                    }
                    break;
                default:
                    // Types without a download order type, such as the upload-only ones, end here
                    // without contacting the server, and the message is also returned.
                    success = false;
                    nodata = true;
                    errMsg = string.Format("Unknown 'dataType': {0}", dataType.ToString());
                    if (isPrimaryJob)
                    {
                        SaveJobResult(9, errMsg);
                    }
                    else
                    {
                        secondJobRc = 9;
                        secondJobErrMsg = errMsg;
                    }
                    WriteLog(errMsg);
                    return errMsg;
            }
            // An empty jobDetail, or one starting with '1', means a single download. Example:
            // '1:DD02' runs once, '0:ES01' repeats.
            if (string.IsNullOrEmpty(jobDetail) || jobDetail[0] == '1')
            {
                // Normal GenericDownload with one single order type.
                return GenericDownload(orderType, ref success, ref nodata, isPrimaryJob, 
                                       out secondJobRc, out secondJobErrMsg, reqMillisecsTimeout, false);
            }

            // GenericDownload with n order types including urls to database tables.
            //     For the moment only UBS-Session is supported.

            // Support for: "[<digit>:][order-type;n[,order-type;m]*"
            bool success1 = false;
            // Repeats the same order type until a pass brings no data or fails. Passes after the
            // first call the string overload with append true, so text data is added to filename
            // instead of replacing it.
            bool nodata1 = true;
            string localErrorMessage = string.Empty;
            int cnt = 0;
            do
            {
                success1 = false;
                nodata1 = true;
                localErrorMessage += GenericDownload(orderType, ref success1, ref nodata1, isPrimaryJob, 
                                           out secondJobRc, out secondJobErrMsg, reqMillisecsTimeout, cnt>0);
                // success ends up as the outcome of the last pass, which is the one that stopped
                // the loop.
                success = success1;
                // nodata can only change from true to false, so once any pass received data the
                // combined result keeps nodata false. Example: passes 1 and 2 bring data and pass
                // 3 gets 090005. The loop stops after three passes with nodata false and success
                // true.
                if (nodata)
                {
                    nodata = nodata1;
                }
                ++cnt;
            } while (!nodata1 && success1 != false);
            // Concatenation of each pass's return value, which is empty for a pass that succeeded.
            return localErrorMessage;
        }

        /// <summary>
        /// Runs one EBICS download: an initialisation request, transfer requests for further
        /// segments, then a receipt request. DisplayResponseDetail writes the received order data
        /// to filename on the last segment. Returns an error text for detected failures. It returns
        /// an empty string on success, for HEV and after an exception, which is reported with code
        /// 9 whatever isPrimaryJob says.
        /// </summary>
        private string GenericDownload(string orderType, 
                                     ref bool success, ref bool nodata, bool isPrimaryJob, 
                                     out int secondJobRc, out string secondJobErrMsg,
                                     int reqMillisecsTimeout, bool append)
        {
            string errMsg = string.Empty;

            // Job RC defaults to: Error.
            secondJobRc = -1;
            secondJobErrMsg = "No second error message defined.";

            ClassResponseTypeDwnldInitialisationData.ExpectedEncoding expectedEncoding =
                ClassResponseTypeDwnldInitialisationData.ExpectedEncoding.defaultEncoding;
            // Tells the response parser how to decode the order data. ZZ1, ZZ2, ZZ3 and ZC1 use
            // ISO-8859-1; ZDD with bc 230 and ZDF with bc 4835 or 5881 use Zip; everything else
            // uses the default.
            switch (orderType)
            {
                // UBS FZ71 Karte
                case "ZZ1":
                case "ZZ2":
                case "ZZ3":
                case "ZC1":
                    expectedEncoding = ClassResponseTypeDwnldInitialisationData.ExpectedEncoding.Iso8859dash1;
                    break;
                // Kontoauszüge.
                case "ZDD":
                    if (bc == 230) // UBS 
                    {
                        expectedEncoding = ClassResponseTypeDwnldInitialisationData.ExpectedEncoding.Zip;
                        break;
                    }
                    expectedEncoding = ClassResponseTypeDwnldInitialisationData.ExpectedEncoding.defaultEncoding;
                    break;
                // E-Dokumente(ZDF).
                case "ZDF":
                    if (bc == 4835 || bc == 5881) // KBL epos
                    {
                        expectedEncoding = ClassResponseTypeDwnldInitialisationData.ExpectedEncoding.Zip;
                        break;
                    }
                    expectedEncoding = ClassResponseTypeDwnldInitialisationData.ExpectedEncoding.defaultEncoding;
                    break;
                default:
                    expectedEncoding = ClassResponseTypeDwnldInitialisationData.ExpectedEncoding.defaultEncoding;
                    break;
            }

            // Initialisation
            try
            {
                // Throws for a contract text of 4 characters or less, which the catch block below
                // reports.
                ClassClientConfiguration ctrct = ReadDatabase();
                string hostId;
                string ptk;
                string dnsName;
                string path;
                int port;
                string partnerId;
                string userId;
                string clientB;
                int initState;
                string ebicsVersion;
                // The connection log and the initState check only run when GetContractParameters
                // returns true.
                if (ctrct.GetContractParameters(out clientB, 
                                                out ptk, out dnsName, out path, out port, 
                                                out hostId, out partnerId, out userId,
                                                out initState, out ebicsVersion))
                {
                    WriteLog(string.Format("DwnLd '{0}'\r\n\tPtk: {1}\r\n\tDNS/Path: {2}/{3}:{4}\r\n\tHostId: {5}\r\n\tP/U-Id: {6}/{7}\r\n\tBIC: {8}",
                                           orderType, ptk, dnsName, path, port, hostId, partnerId, userId, clientB));
                    // Readiness testing.
                    if (initState != 5)
                    {
                        // The contract must be in initState 5; any other value stops the download
                        // before a request is built.
                        success = false;
                        nodata = true;
                        errMsg = string.Format("Invalid 'initState': {0}", initState);
                        if (isPrimaryJob)
                        {
                            SaveJobResult(9, errMsg);
                        }
                        else
                        {
                            secondJobRc = 9; 
                            secondJobErrMsg = errMsg;
                        }
                        WriteLog(errMsg);
                        return errMsg;
                    }
                }

                ClassXmlSigning xmlSig = null;
                ClassTestEbicsMessage1 testMsg = null;
                ClassResponseTypeDwnldInitialisationData responseParser = null;
                string response2 = string.Empty;
                ClassHttp httpClient = null;

                // loops and cntSegments are overwritten from each response by
                // DisplayResponseDetail. They feed the segment number of the next transfer
                // request.
                int loops = 0; // No of requests to get the complete data (segmentation).
                // Receives the total number of segments from the latest response and goes into the
                // next transfer request.
                int cntSegments = 0;
                bool isLastSegment;

                string ebicsTransactionId = string.Empty;
                ClassReqInitialisationData request = new ClassReqInitialisationData(
                                                    hostId, partnerId, userId, orderType, ctrct, 
                                                    ebicsVersion, true, true);
                string requestIni;
                int retCode;
                string ebicsRc;
                request.CreateXml(out requestIni);


                do
                {
                    WriteLog(string.Format("Request message: '{0}'", requestIni));
                    // Bank key digests are added only to the first request of a transaction. After
                    // the first response, loops holds the segment number, which is at least 1 once
                    // DisplayResponseDetail has accepted a transaction ID.
                    if (orderType != "HEV" && loops == 0)
                    {
                        request.AddBankPubKeyDigests(ref requestIni);
                    }
                    // Generate SigB.
                    xmlSig = new ClassXmlSigning(
                                ctrct.keysIni, ctrct.keysHiaAuth, ctrct.keysHiaCryp, ebicsVersion);
                    // HEV requests go out unsigned and without digests. Every other order type is
                    // signed here, after the digests were added, so the signed request already
                    // contains them.
                    if (orderType != "HEV")
                    {
                        xmlSig.SignHpbRequest(requestIni, out requestIni);
                    }
                    WriteLog(string.Format("Request: '{0}'", requestIni));
                    // Each outgoing request and each response is run through
                    // ClassTestEbicsMessage1 with a label naming the step.
                    testMsg = new ClassTestEbicsMessage1(requestIni);
                    testMsg.AnalyseMessage();
                    testMsg.DisplayDebugResult(string.Format("Validation Result: Generic Download Message '{0}' to send.", orderType));
                    httpClient = new ClassHttp();
                    // reqMillisecsTimeout applies to the initialisation and transfer requests; the
                    // receipt request later always uses -1.
                    httpClient.Post(ptk, 
                                    dnsName, port, path, requestIni, out response2, reqMillisecsTimeout);

                    // Test response..
                    testMsg = new ClassTestEbicsMessage1(response2);
                    testMsg.AnalyseMessage();
                    testMsg.DisplayDebugResult(string.Format("Validation Result: Response on Generic Download Message '{0}.", orderType));
                    WriteLog(string.Format("Response: '{0}'", response2));
                    // HEV ends after logging the response, with no parsing, no file written and no
                    // result saved.
                    if (orderType == "HEV")
                    {
                        return string.Empty;
                    }
                    // The same parser object is built once and then loaded with each later segment
                    // response through LoadResponseXml.
                    if (responseParser == null)
                    {
                        responseParser = new ClassResponseTypeDwnldInitialisationData(response2, ctrct, 
                                                                                      hostId, ebicsVersion);
                    }
                    else
                    {
                        // Wird im nächsten Segment (loops>0) verwendet!
                        responseParser.LoadResponseXml(response2);
                    }
                    responseParser.SetTargetFile(filename);             // Data will be unpacked to filename passed.
                    responseParser.ParseResponse(expectedEncoding);
                    if (string.IsNullOrEmpty(responseParser.SignProofString))
                    {
                        WriteLog("Signature: OK");
                    }
                    else
                    {
                        WriteLog(string.Format("Signed Fragment: '{0}'", 
                                 responseParser.SignProofString));
                    }
                    // The out values map as follows: datasize goes into retCode, the response's
                    // segment number into loops and its segment count into cntSegments. The next
                    // transfer request asks for segment loops + 1. Example: after segment 1 of 3
                    // it requests segment 2 with count 3. The loop ends when a response marks the
                    // last segment, returns a non-zero body code or has no transaction ID.
                    ebicsRc = DisplayResponseDetail(orderType,
                                                    out ebicsTransactionId, 
                                                    out retCode,
                                                    out loops,
                                                    out cntSegments,
                                                    out isLastSegment,
                                                    responseParser,
                                                    append);

                    // No more segments, no transaction-ID and no data -OR- errors..
                    if (isLastSegment || Convert.ToInt32(ebicsRc) != 0 || string.IsNullOrEmpty(ebicsTransactionId))
                    {
                        break;
                    }

                    // Do the next request to receive more data!
                    request.CreateTransferXml(ebicsTransactionId, loops + 1, cntSegments, out requestIni);

                } while (!isLastSegment);

                // Reached with a non-zero body code or without a transaction ID. 090005 counts as
                // success with nodata and result code 1; any other code is a failure with code 9.
                // The text comes from GetEbicsErrorText.
                if (Convert.ToInt32(ebicsRc) != 0 || string.IsNullOrEmpty(ebicsTransactionId))
                {
                    success = ebicsRc == "090005";
                    nodata = true;

                    errMsg = GetEbicsErrorText(ebicsRc);
                    if (isPrimaryJob)
                    {
                        SaveJobResult(success ? 1 : 9, errMsg);
                    }
                    else
                    {
                        secondJobRc = success ? 1 : 9; 
                        secondJobErrMsg = errMsg;
                    }
                    WriteLog(errMsg);
                    return errMsg;
                }

                // transactionId
                // Acknowledge receiption.
                ClassReqConfirmationData ackReq = new ClassReqConfirmationData(
                                                        hostId, ebicsTransactionId, ctrct, ebicsVersion);
                // The receipt request carries the transaction ID and is signed like the others.
                // Its response is validated but not parsed, so the download counts as successful
                // once the receipt has been posted.
                ackReq.CreateXml(out requestIni);
                xmlSig = new ClassXmlSigning(
                        ctrct.keysIni, ctrct.keysHiaAuth, ctrct.keysHiaCryp, ebicsVersion);
                xmlSig.SignHpbRequest(requestIni, out requestIni);
                // Request to Ebics - host.
                // Test request.
                testMsg = new ClassTestEbicsMessage1(requestIni);
                testMsg.AnalyseMessage();
                testMsg.DisplayDebugResult(string.Format("Validation Result: Generic Download Confirm Message on '{0}' to send.", orderType));
                // End test.
                httpClient = new ClassHttp();
                httpClient.Post(ptk, 
                                dnsName, port, path, requestIni, out response2, -1);
                // Test response..                
                testMsg = new ClassTestEbicsMessage1(response2);
                testMsg.AnalyseMessage();
                testMsg.DisplayDebugResult(string.Format("Validation Result: Response on Generic Confirm Download Message on '{0}.", orderType));
                // End test.

                // Generell O.k.!
                success = true;
                // Reached only after the receipt was posted; the reported text is fixed to the
                // EBICS_OK code.
                nodata = false;
                if (isPrimaryJob)
                {
                    SaveJobResult(success ? 1 : 9, "000000 (EBICS_OK)");
                }
                else
                {
                    secondJobRc = success ? 1 : 9;
                    secondJobErrMsg = "000000 (EBICS_OK)";
                }                

                WriteLog("Daten erfolgreich abgeholt und über 'transactionId' betätigt.");

            }
            catch (Exception exc)
            {
                // Unlike the other error paths, this one reports code 9 through SaveJobResult even
                // when isPrimaryJob is false.
                success = false;
                nodata = true;
                errMsg = string.Format("Error: {0}", exc.ToString());
                SaveJobResult(9, errMsg);
                WriteLog(errMsg);
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the order type for a named session from an ini file under ftxInstallPath. The
        /// section is everything after the first ':' in jobDetail, and the key is 'OrderType'.
        /// Example: jobDetail '1:DD03' reads section 'DD03'. Only bc 230 is accepted, and a missing
        /// ':' or an empty value throws.
        /// </summary>
        private string GetOrderTypeFromJobDetail()
        {
            // Currently only Bc 230 is supported, since there's no config setting for this 
            // in the Contract Config Dlg. 
            if (bc != 230)
            {
                throw new Exception(string.Format("Unknown BC for handling of 'JobDetail'. BC: {0}.", bc));
            }
            string sesConfigPath = Path.Combine(ftxInstallPath, "ubsebics.ini");
            int i;
            i = jobDetail.IndexOf(':');
            if (i < 0)
            {
                throw new Exception(string.Format("Invalid jobDetail: '{0}'.", jobDetail));
            }
            StringBuilder ot = new StringBuilder(255);
            // The buffer holds 255 characters and 254 is passed as its size, so the API truncates
            // longer values. The empty default makes a missing section or key come back as an
            // empty result.
            ClassNativeMethods.GetPrivateProfileStringA(
                jobDetail.Substring(i + 1), "OrderType", "", ot, 254, sesConfigPath);
            string retVal = ot.ToString();
            if (retVal.Length == 0)
            {
                throw new Exception(string.Format("Cannot find X.Change session '{0}'.", jobDetail.Substring(i + 1)));
            }
            return retVal;
        }

        /// <summary>
        /// Turns a six-digit EBICS body return code into a German explanation; an unlisted code
        /// such as 012345 gives 'RC: 012345'.
        /// </summary>
        private string GetEbicsErrorText(string bodyRc)
        {
            string retVal = string.Empty;
            switch (bodyRc)
            {
                // Technische Fehler
                case "000000": // error-code (0) Q
                    retVal = "EBICS_OK: Bei der Verarbeitung des EBICS-Requests sind keine fachlichen Fehler aufgetreten.";
                    break;
                case "011301":
                    retVal =  "EBICS_NO_ONLINE_CHECKS: Die optionale Vorabprüfung wird vom Banksystem nicht unterstützt.";
                    break;
                case "091001": // error-code (-1) Q
                    retVal = "EBICS_DOWNLOAD_SIGNED_ONLY: Das Banksystem unterstützt für den vorliegenden Auftrag nur bankfachlich "
                                   + "signierte Download-Auftragsdaten. Abholdaten mit Auftragsattribut „OZHNN“ anfordern.";
                    break;
                case "091002": // error-code (-2) Q
                    retVal = "EBICS_DOWNLOAD_UNSIGNED_ONLY: Das Banksystem unterstützt für den vorliegenden Auftrag nur unsignierte "
                                   + "Download-Auftragsdaten. Abholdaten mit Auftragsattribut „DZHNN“ senden.";
                    break;
                case "090003":
                    retVal = "EBICS_AUTHORISATION_ORDER_TYPE_FAILED: Der Teilnehmer ist nicht zur Einreichung des Auftrags mit der "
                                   + "gewählten Auftragsart befugt.";
                    break;
                case "090004":
                    retVal = "EBICS_INVALID_ORDER_DATA_FORMAT: Die übergebenen Auftragsdaten entsprechen nicht dem festgelegten Format.";
                    break;
                case "090005": // error-code (90005) Q
                    retVal = "EBICS_NO_DOWNLOAD_DATA_AVAILABLE: Für die gewählte Download-Auftragsart sind derzeit keine Daten verfügbar. "
                                   + "Mit HAA (falls unterstützt) abfragen, für welche Auftragsarten Daten zum Download bereit stehen.";
                    break;
                case "090006":
                    retVal = "EBICS_UNSUPPORTED_REQUEST_FOR_ORDER_INSTANCE: Das Banksystem unterstützt für den konkreten "
                                   + "Geschäftsvorfall des Auftrags die gewählte Auftragsanfrage nicht. HVT: Attribut "
                                   + "@completeOrderData=\"true\" setzen, um statt der Auftragsdetails die komplette Auftragsdatei "
                                   + "zu erhalten.";
                    break;
                case "091105": // error-code (-1105) Q
                    retVal = "EBICS_RECOVERY_NOT_SUPPORTED: Das Banksystem unterstützt Recovery nicht.";
                    break;
                case "091111":
                    retVal = "EBICS_INVALID_SIGNATURE_FILE_FORMAT: Die übergebenen EU-Dateien entsprechen nicht dem festgelegten Format. "
                                 + "EU Datei kann syntaktisch nicht geparst werden. (keine bankfachliche Prüfung!)";
                    break;
                case "091114": // error-code (-1114) Q
                    retVal = "EBICS_ORDERID_UNKNOWN: Die übergebene Auftragsnummer ist unbekannt. HVE, HVS, HVD, HVT mit unbekannter "
                                  + "Kombination PartnerID (=KundenID) / OrderType / OrderID.";
                    break;
                case "091115":
                    retVal = "EBICS_ ORDERID_ALREADY_EXISTS: Die übergebene Auftragsnummer ist bereits v handen Für den Kunden "
                                  + "wurde bereits ein Auftrag mit derselben Auftragsnummer eingereicht (Doppeleinreichung).";
                    break;
                case "091116":
                    retVal = "EBICS_PROCESSING_ERROR: Bei der Verarbeitung des EBICS-Requests sind sonstige fachliche "
                                 + "Fehler aufgetreten. Die Nachricht war korrekt, konnte aber aufgrund eines sonstigen "
                                 + "fachlicher Fehlers nicht verarbeitet werden.";
                    break;
                // Schlüsselmanagment-/Zertifikatsfehler.
                // error-code (-1201) Q
                case "091201":
                    retVal = "EBICS_KEYMGMT_UNSUPPORTED_VERSION_SIGNATURE: Die Algorithmenversion des bankfachlichen "
                                   + "Signaturschlüssels wird vom Kreditinstitut nicht "
                                   + "unterstützt (Auftragsarten INI, HCS und PUB) "
                                   + "INI: unterstützte Algorithmenversionen sind den EBICS-Antragsformularen zu "
                                   + "entnehmen "
                                   + "PUB/HCS: zulässige Algorithmenversionen sind den Bankparametern (HPD) zu "
                                   + "entnehmen.";
                    break;
                case "091202":
                    retVal = "EBICS_KEYMGMT_UNSUPPORTED_VERSION_AUTHENTICATION: Die Algorithmenversion des Authentifikationsschlüssels wird "
                                  + "vom Kreditinstitut nicht unterstützt (Auftragsarten HIA, HSA, HCS und HCA). "
                                  + "HIA, HSA: unterstützte Algorithmenversionen sind den EBICS-Antragsformularen zu entnehmen "
                                  + "HCA/HCS: zulässige Algorithmenversionen sind den Bankparametern (HPD) zu entnehmen.";
                    break;
                case "091203":
                    retVal = "EBICS_KEYMGMT_UNSUPPORTED_VERSION_ENCRYPTION: Die Algorithmenversion des Verschlüsselungsschlüssels wird vom "
                                  + "Kreditinstitut nicht unterstützt (Auftragsarten HIA, HSA, HCS und HCA). Dieser Fehler wird "
                                  + "insbesondere ausgegeben, wenn die ab Schema-Version H003 ungültige Verfahrenskennung "
                                  + "E001 verwendet wird. "
                                  + "HIA, HSA: unterstützte Algorithmenversionen sind den EBICS-Antragsformularen zu entnehmen "
                                  + "HCA/HCS: zulässige Algorithmenversionen sind den Bankparametern (HPD) zu entnehmen.";
                    break;
                // error-code (-1204) Q
                case "091204":
                    retVal = "EBICS_KEYMGMT_KEYLENGTH_ERROR_SIGNATURE: Die Schlüssellänge des bankfachlichen Signaturschlüssels wird vom "
                                   + "Kreditinstitut nicht unterstützt (Auftragsarten INI und PUB bzw. HCS). Zulässige "
                                   + "Schlüssellängen beim Kreditinstitut erfragen, Schlüssel neu generieren.";
                    break;
                // error-code (-1205) Q
                case "091205":
                    retVal = "EBICS_KEYMGMT_KEYLENGTH_ERROR_AUTHENTICATION: Die Schlüssellänge des Authentifikationsschlüssels wird vom "
                                   + "Kreditinstitut nicht unterstützt (Auftragsarten HIA, HSA, HCS und HCA). Zulässige "
                                   + "Schlüssellängen beim Kreditinstitut erfragen, Schlüssel neu generieren.";
                    break;
                case "091206":
                    retVal = "EBICS_KEYMGMT_KEYLENGTH_ERROR_ENCRYPTION: Die Schlüssellänge des Verschlüsselungsschlüssels wird vom "
                                  + "Kreditinstitut nicht unterstützt (Auftragsarten HIA, HSA, HCS und HCA). Zulässige "
                                  + "Schlüssellängen beim Kreditinstitut erfragen, Schlüssel neu generieren.";
                    break;
                case "091207":
                    retVal = "EBICS_KEYMGMT_NO_X509_SUPPORT: Das Banksystem unterstützt nicht die Auswertung von X.509-Daten "
                                   + "(Auftragsarten INI, HIA, HSA, PUB, HCA, HCS). Schlüssel in XML-Struktur vom Typ ebics:» "
                                   + "PubKeyValueType einbetten.";
                    break;
                // error-code (-1208) Q
                case "091208":
                    retVal = "EBICS_X509_CERTIFICATE_EXPIRED: Das Zertifikat ist abgelaufen und daher ungültig. Die Ablehnung des Requests ist "
                                   + "verpflichtend, wenn X.509 in der Version 3 unterstützt wird. Der Teilnehmerstatus bleibt unverändert.";
                    break;
                // error-code (-1209) Q
                case "091209":
                    retVal = "EBICS_X509_CERTIFICATE_NOT_VALID_YET: Das Zertifikat ist noch nicht gültig, da das Gültig-ab-Datum noch nicht erreicht ist.. Die "
                                   + "Ablehnung des Requests ist verpflichtend, wenn X.509 in der Version 3 unterstützt wird. Der "
                                   + "Teilnehmerstatus bleibt unverändert..";
                    break;
                // error-code (-1210) Q
                case "091210":
                    retVal = "EBICS_X509_WRONG_KEY_USAGE: Bei der Zertifikatsprüfung wurde festgestellt, dass das Zertifikat nicht für den aktuellen "
                                   + "Einsatzzweck ausgegeben wurde (ist nur bei Auftragsarten des Schlüsselmanagements möglich). ’Key "
                                   + "Usage’ ist ein optionales Erweiterungsfeld von X.509-Zertifikaten der Version 3. Wenn dieses Feld "
                                   + "nicht belegt ist, wird dieser Returncode ausgegeben. Die Ablehnung des Requests ist verpflichtend, "
                                   + "wenn X.509 in der Version 3 unterstützt wird. Der Teilnehmerstatus bleibt unverändert. "
                                   + "Hinweis: Es wird kein Returncode ausgegeben, wenn die Liste 'Key Usage’ über den korrekten "
                                   + "Einsatzzweck hinaus Werte enthält..";
                    break;
                // error-code (-1211) Q
                case "091211":
                    retVal = "EBICS_X509_WRONG_ALGORITHM: Bei der Prüfung des Zertifikatsalgorithmus (Signaturalgorithmus) wurde festgestellt, dass das "
                                   + "Zertifikat nicht für den aktuellen Einsatzzweck ausgegeben wurde (ist nur bei Auftragsarten des "
                                   + "Schlüsselmanagements möglich). Die Ablehnung des Requests ist verpflichtend, wenn X.509 in der "
                                   + "Version 3 unterstützt wird. Der Teilnehmerstatus bleibt unverändert.";
                    break;
                // error-code (-1212) Q
                case "091212":
                    retVal = "EBICS_X509_INVALID_THUMBPRINT: Reserviert für die nächste Version.";
                    break;
                // error-code (-1213) Q
                case "091213":
                    retVal = "EBICS_X509_CTL_INVALID: Bei der Zertifikatsprüfung wurde festgestellt, dass die Certificate Trust List (CTL) nicht gültig ist, "
                                   + "da sie beispielsweise abgelaufen ist. Der Fehler kann nicht vorkommen, wenn selbstsignierte "
                                   + "Zertifikate verwendet werden. Die Ablehnung des Requests ist verpflichtend, wenn Zertifikate einer "
                                   + "Zertifizierungsinstanz (CA) verwendet werden.";
                    break;
                case "091214":
                    retVal = "EBICS_X509_UNKNOWN_CERTIFICATE_AUTHORITY: Die Zertifikatskette kann wegen einer unbekannten "
                                   + "Zertifizierungsinstanz (Certificate Authority (CA)) nicht verifiziert werden. Bei Auftragsart INI, PUB "
                                   + "oder HCS sowie der Unterstützung von X509v3 gilt: Der Request ist abzuweisen, wenn die "
                                   + "Unterschriftsklasse nicht “T” ist. Bei Auftragsart FUL sowie der Unterstützung von X509v3: Der "
                                   + "Request ist bei den Auftragsattributen “OZHNN” abzuweisen.";
                    break;
                // error-code (-1215) Q
                case "091215":
                    retVal = "EBICS_X509_INVALID_POLICY: Reserviert für die nächste Version. Der Fehler kann nicht vorkommen, wenn selbstsignierte "
                                   + "Zertifikate verwendet werden. Die Ablehnung des Requests ist verpflichtend, wenn Zertifikate einer "
                                   + "Zertifizierungsinstanz (CA) verwendet werden.";
                    break;
                // error-code (-1216) Q
                case "091216":
                    retVal = "EBICS_X509_INVALID_BASIC_CONSTRAINTS: Reserviert für die nächste Version.";
                    break;
                case "091217":
                    retVal = "EBICS_ONLY_X509_SUPPORT: Im Falle von Zertifikaten unterstützt das Banksystem ausschließlich die Auswertung von X509-"
                                   + "Daten. Die Nachricht bezieht sich auf die EBICS-Server- Implementierung.";
                    break;
                // error-code (-1218) Q
                case "091218":
                    retVal = "EBICS_KEYMGMT_DUPLICATE_KEY: Während eines Requests des Schlüsselmamagements wurde festgestellt, dass der Schlüssel "
                                   + "oder das Zertifikat (die Authentifikation oder die Verschlüsselung betreffend) gleich dem "
                                   + "Schlüssel/Zertifikat für die EU ist (INI, HIA, PUB, HCS,..) Der Request ist abzuweisen und ein anderer "
                                   + "Schlüssel /Zertifikat zu verwenden.";
                    break;
                // error-code (-1301) Q
                case "091301":
                    retVal = "EBICS_SIGNATURE_VERIFICATION_FAILED: Die Verifikation einer EU ist fehlgeschlagen. Bei asynchron durchgeführten "
                                   + "Aufträgen kann der Fehler während der Vorabprüfung auftreten. korrekte bankfachliche Signatur "
                                   + "erzeugen und Transaktion neu generieren.";
                    break;
                case "091302":
                    retVal = "EBICS_ACCOUNT_AUTHORISATION_FAILED: Die Vorabprüfung der Kontoberechtigung ist fehlgeschlagen.";
                    break;
                case "091303":
                    retVal = "EBICS_AMOUNT_CHECK_FAILED: Die Vorabprüfung des Kontobetragslimits ist fehlgeschlagen.";
                    break;
                // error-code (-1304) Q
                case "091304":
                    retVal = "EBICS_SIGNER_UNKNOWN: Ein Unterzeichner des vorliegenden Auftrags ist kein gültiger Teilnehmer.";
                    break;
                case "091305":
                    retVal = "EBICS_INVALID_SIGNER_STATE: Der Zustand eines Unterzeichners des vorliegenden Auftrags ist nicht zulässig.";
                    break;
                // error-code (-1306) Q
                case "091306":
                    retVal = "EBICS_DUPLICATE_SIGNATURE: Der Unterzeichner hat den vorliegenden Auftrag bereits unterschrieben.";
                    break;
                default:
                    retVal = "RC: " + bodyRc;
                    break;
            }
            return retVal;

        }

        /// <summary>
        /// Reports the job to the host through the native SaveJobResult. Start and end time go as
        /// 14-digit yyyyMMddHHmmss strings, along with the protocol file, the current filename, the
        /// log file and bc. It can run more than once per job, for example from a download and
        /// again from the bc 230 ACK step. Callers ignore the returned value.
        /// </summary>
        private int SaveJobResult(int jobRc, string jobRcText)
        {
            return ClassNativeMethods.SaveJobResult(
                jobNr.ToString(),
                jobRc,
                jobStart.ToString("yyyyMMddHHmmss"),
                  DateTime.Now.ToString("yyyyMMddHHmmss"),
                filenameDtaProtocol,
                jobRcText,
                filename,
                zvdfLog,
                string.Empty,
                "EBICS",
                bc);
        }

        /// <summary>
        /// Reads the download response details, logs them, checks them and, on the last segment,
        /// writes the order data to filename. Returns the body return code and throws on header
        /// errors. The datasize out value is the written file's length, or 0 when nothing was
        /// written.
        /// </summary>
        private string DisplayResponseDetail(
            string orderType,
            out string transactionId, 
            out int datasize,
            out int segmentNumber,
            out int numSegments,
            out bool isLastSegment,
            ClassResponseTypeDwnldInitialisationData responseParser,
            bool append)
        {
            transactionId = string.Empty;
            datasize = 0;
            string transactionPhase;

            string rcHeader;
            string rcHeaderReport;
            string rcData;
            string orderData;

            responseParser.GetResultDetails(
                    out rcHeader,
                    out rcHeaderReport,
                    out rcData,
                    out transactionId,
                    out transactionPhase,
                    out numSegments,
                    out segmentNumber,
                    out isLastSegment,
                    out orderData);

            WriteLog(string.Format(@"Response Details:
	Header RC:{0}
	Header Report: {1}
	Bdy RC: {2}
	Trans-Id: {3}
	Trans-Phase: {4}
	Segments: {5}
	Segm. #: {6}
	Last Segm: {7}
	Data Len: {8}",
                 rcHeader, rcHeaderReport,
                 rcData,
                 transactionId, transactionPhase,
                 numSegments, segmentNumber, isLastSegment ? "true" : "false", 
                 orderData.Length));

            // Header received?
            if (string.IsNullOrEmpty(rcHeader) || Convert.ToInt32(rcHeader) != 0)
            {
                // The format places the header report first and the code in parentheses.
                throw new Exception(string.Format("Error: {1} (Code: {0})", rcHeader, rcHeaderReport));
            }
            // A missing or non-zero body code is returned before any transaction checks or file
            // writing; the caller then ends its segment loop.
            if (string.IsNullOrEmpty(rcData) || Convert.ToInt32(rcData) != 0)
            {
                return rcData;
            }

            if (!string.IsNullOrEmpty(transactionId))
            {
                // These checks apply only when a transaction ID came back. The first segment must
                // arrive in the initialisation phase and every later one in the transfer phase,
                // compared case-insensitively.
                if (segmentNumber == 1 && transactionPhase.ToLower() != "initialisation")
                {
                    throw new Exception(string.Format("Invalid <TransactionPhase> value: '{0}'", transactionPhase));
                }
                if (segmentNumber > 1 && transactionPhase.ToLower() != "transfer")
                {
                    throw new Exception(string.Format("Invalid <TransactionPhase> value: '{0}'", transactionPhase));
                }
                if (numSegments < 1)
                {
                    throw new Exception(string.Format("Invalid <NumSegments> value: '{0}'", numSegments));
                }
                if (segmentNumber < 1)
                {
                    throw new Exception(string.Format("Invalid <SegmentNumber> value: '{0}'", segmentNumber));
                }
            }

            // Write Data to File specified.
            if (!string.IsNullOrEmpty(transactionId) ) // Wird nicht für HEVs verwendet.
            {
                // Data received?
                if (isLastSegment && !string.IsNullOrEmpty(orderData)) 
                {
                    // 'ByteArray' is a marker value: the order data is not in the string but held
                    // by the parser as bytes.
                    if (orderData == "ByteArray")
                    {
                        string fn = filename;
                        bool doExtract = false;
                        if (orderType == "ZDF")
                        {
                            // epos dev -> KBL (BC) 4835
                            // epos abn -> KBL (BC) 5881
                            if (bc == 4835 || bc == 5881) // KBL
                            {
                                FileInfo fInfo = new FileInfo(fn);
                                if (fInfo.Extension.ToLower() == ".xml")
                                {
                                    // For ZDF with bc 4835 or 5881 and an '.xml' target, the bytes
                                    // are a zip archive. They go to '<filename>.zip', and
                                    // ExtractZip then moves the contained XML to filename.
                                    // Example: 'doc.xml' is first written as 'doc.xml.zip'.
                                    fn += ".zip";
                                    doExtract = true;
                                }
                            }
                        }
                        using (FileStream fs = File.Create(fn))
                        {
                            // FTX 27.07.2011: Bug fix for UBS.ZE3DAY: Missing zip file also extracted, since
                            // only last binary byte where present -> error.
                            int arraySize = responseParser.GetResultOrderByteArraySize();

                            // Writes exactly GetResultOrderByteArraySize bytes from the array, so
                            // any extra capacity in the array is not written.
                            fs.Write(responseParser.GetResultOrderByteArray(), 0, arraySize);
                            fs.Close();
                        }
                        if (doExtract)
                        {
                            ExtractZip(fn, filename, true);
                        }                        
                    }
                    else
                    {
                        if ((orderType == "ZD1") &&
                           (bc == 4835 || bc == 5881)) // KBL, Ebics phase1a: 2013, Thu, 10 Oct 2013, 15:54:49
                        {
                            FileStream fsk = File.Create(filename);
                            // For ZD1 with bc 4835 or 5881 the order data is Base64 text. Invalid
                            // Base64 makes FromBase64String throw a FormatException, which the
                            // caller's catch reports.
                            byte[] orderBytes = Convert.FromBase64String(orderData);
                            fsk.Write(orderBytes, 0, orderBytes.Length);
                            fsk.Close();
                        }
                        else
                        {
                            // NLB is broken (sends expath data in ISO prolog)! Workaround implemented.
                            // DataEncoding: Base64.
                            if (orderData.Length > 19 && orderData.Substring(0, 19) == @"<?xml version=""1.0""")
                            {
                                // Convert way back from UTF-8 to ISO-8859-1
                                Encoding dstEncoding = Encoding.GetEncoding("ISO-8859-1");
                                // Data starting with a version 1.0 XML declaration is re-encoded
                                // from UTF-8 to ISO-8859-1, where characters outside that code
                                // page become '?'. The result must parse as XML before
                                // XmlDocument.Save writes it to filename.
                                Encoding srcEncoding = Encoding.UTF8;
                                byte[] srcBytes = srcEncoding.GetBytes(orderData);
                                byte[] dstBytes = Encoding.Convert(srcEncoding, dstEncoding, srcBytes);
                                string strDstBytes = dstEncoding.GetString(dstBytes);
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(strDstBytes);
                                doc.Save(filename);
                            }
                            else
                            {
                                // Append mode needs an existing file: with append true and no file
                                // yet, the file is created instead. Only this plain-text branch
                                // honours append; the other branches create or overwrite filename.
                                if (append)
                                {
                                    if (!File.Exists(filename))
                                    {
                                        append = false;
                                    }
                                }
                                FileStream fsk = append ? File.Open(filename, FileMode.Append)
                                                        : File.Create(filename);
                                // StreamWriter writes UTF-8 without a byte order mark by default.
                                StreamWriter sw = new StreamWriter(fsk);
                                // Base64: +, /, %2b,%2f
                                sw.Write(orderData);
                                sw.Close();
                                fsk.Close();
                            }
                        }
                    }
                    var fi = new FileInfo(filename);
                    // Convert.ToInt32 throws OverflowException for a file larger than 2147483647
                    // bytes.
                    datasize = Convert.ToInt32(fi.Length);
                }
            }
            return rcData;
        }

        /// <summary>
        /// Upload counterpart. It only reads and logs the response codes, throws on a missing or
        /// non-zero header code and returns the body code; datasize is always 0.
        /// </summary>
        private string DisplayResponseDetail(
            string orderType,
            out string transactionId,
            out int datasize,
            ClassResponseTypeUpldInitialisationData responseParser,
            string ebicsVersion)
        {
            string rcHeader;
            string rcHeaderReport;
            string rcData;
            string transactionPhase;

            responseParser.GetResultDetails(
                    out rcHeader,
                    out rcHeaderReport,
                    out rcData,
                    out transactionId,
                    out transactionPhase
                );
            datasize = 0;

            WriteLog(string.Format(@"Response Details:
	Header RC:{0}
	Header Report: {1}
	Bdy RC: {2}
	Trans-Id: {3}
	Trans-Phase: {4}",
                 rcHeader, rcHeaderReport,
                 rcData,
                 transactionId, transactionPhase));

            // Header received?
            if (string.IsNullOrEmpty(rcHeader) || Convert.ToInt32(rcHeader) != 0)
            {
                throw new Exception(string.Format("Error: {1} (Code: {0})", rcHeader, rcHeaderReport));
            }
            if (string.IsNullOrEmpty(rcData) || Convert.ToInt32(rcData) != 0)
            {
                return rcData;
            }
            return rcData;
        }

        /// <summary>
        /// Checks that filename exists, maps the DataType to an upload order type and runs the
        /// string overload. The missing-file and unknown-type paths report code 9 even when
        /// saveJobResult is false. MT100 throws instead; this method has no catch, so that
        /// exception goes up to Execute.
        /// </summary>
        private string GenericUpload(DataType dataType, ref bool success, ref bool nodata, bool saveJobResult)
        {
            string orderType = string.Empty;
            string errMsg = string.Empty;
            // Check whether data available..
            string sourceFile = filename;
            // The string overload repeats this check; this early one stops before any order type
            // is chosen.
            if (!File.Exists(sourceFile))
            {
                success = false;
                nodata = true;
                errMsg = string.Format("Cannot find file '{0}'.", sourceFile);
                SaveJobResult(9, errMsg);
                WriteLog(errMsg);
                return errMsg;
            }
            // DD, CD
            switch (dataType)
            {
                // Swiss DTA: Dispolease
                case DataType.DtaDispo:
                    orderType = "XKF";
                    break;
                // Swiss DTA: Eilzahlung
                case DataType.DtaEil:
                    orderType = "XKE";
                    break;
                // Swiss DTA: Testdatei
                case DataType.DtaTest:
                    orderType = "XKT";
                    break;
                // Swiss DTA: Einzelzahlungen
                case DataType.DtaEinzel:
                    orderType = "XKG";
                    break;
                // Swiss DTA: Expresszahlung
                case DataType.DtaEinzelExpress:
                    orderType = "XKH";
                    break;
                // Swiss DTA without EU.
                case DataType.DtaOhneUnterschrift:
                    orderType = "XKC";
                    break;
                // Swiss DTA: without digits (checksum).
                case DataType.Dta:
                    orderType = "XKD";
                    break;
                // Swiss MT100.
                case DataType.MT100:
                    throw new Exception("MT100 is not a supported format.");
                // Swiss MT101.
                case DataType.MT101:
                    orderType = "RFT";
                    break;
                // LSV+
                case DataType.LsvPlus:
                    orderType = "XL1";
                    break;
                // ISO_20022_pain.001
                case DataType.pain001_ch:
                    orderType = "XE2";
                    break;
                // ISO_20022_pain.001 - Sparkassen-Namespace
                case DataType.pain001_001_003_xic:
                    orderType = "XIC";
                    break;
                // ISO_20022_pain.001 offical namespace.
                case DataType.pain001_d_cct:
                    orderType = "CCT";
                    break;
                // ISO_20022_pain.008
                case DataType.pain008:
                    orderType = "XE3";
                    break;
                case DataType.UploadUsingJobDetail:
                    orderType = GetOrderTypeFromJobDetail();
                    break;
                // Swiss DTAUS: IZV.
                case DataType.DtAus_IZV:
                    orderType = "IZV";
                    break;
                // Swiss DTAUS: IDE / DTE / Deltavalor.
                case DataType.DtAus_DTE:
                    orderType = "DTE";
                    break;
                // Swiss DTAUS: Gutschriften.
                case DataType.DtAus_IZG:
                    orderType = "IZG";
                    break;
                // Swiss DTAUS: Lastschriften.
                case DataType.DtAus_IZL:
                    orderType = "IZL";
                    break;
                // Swiss DTAUS: Einzahlungen (ES).
                case DataType.DtAus_ECS:
                    orderType = "ECS";
                    break;
                // Swiss DTAUS: Post PAIN1 Direktmailingaufträge (Vergleiche auch DTA-Update 2.5).
                case DataType.DtAus_POZ:
                    orderType = "POZ";
                    break;
                // Swiss DTAUS: Auslandzahlungsdaten (seit Version 3.1 des DTA).
                case DataType.DtAus_DTV:
                    orderType = "DTV";
                    break;
                // UBS proprietary aquison file.
                case DataType.UbsFz01:
                    orderType = "XYA";
                    break;
                // Unknown.
                default:
                    success = false;
                    nodata = true;
                    errMsg = string.Format("Unknown 'dataType': {0}", dataType.ToString());
                    SaveJobResult(9, errMsg);
                    WriteLog(errMsg);
                    return errMsg;
            }
            return GenericUpload(orderType, ref success, ref nodata, saveJobResult);
        }

        /// <summary>
        /// Runs the two-step EBICS upload. Step one is an initialisation request with the signature
        /// data and the bank key digests; step two is a transfer request with the file data under
        /// the returned transaction ID. Both responses must carry a transaction ID and body code 0.
        /// Success is reported with code 1 only if saveJobResult is true, and every failure is
        /// reported with code 9.
        /// </summary>
        private string GenericUpload(string orderType, ref bool success, ref bool nodata, bool saveJobResult)
        {
            string errMsg = string.Empty;
            // Check whether data available..
            string sourceFile = filename;
            if (!File.Exists(sourceFile))
            {
                success = false;
                nodata = true;
                errMsg = string.Format("Cannot find file '{0}'.", sourceFile);
                SaveJobResult(9, errMsg);
                WriteLog(errMsg);
                return errMsg;
            }

            // Initialisation
            try
            {
                ClassClientConfiguration ctrct = ReadDatabase();
                string hostId;
                string ptk;
                string dnsName;
                string path;
                int port;
                string partnerId;
                string userId;
                string clientB;
                int initState;
                string ebicsVersion;
                if (ctrct.GetContractParameters(out clientB,
                                                out ptk, out dnsName, out path, out port,
                                                out hostId, out partnerId, out userId,
                                                out initState, out ebicsVersion))
                {
                    WriteLog(string.Format("UpLd '{0}'\r\n\tPtk: {1}\r\n\tDNS/Path: {2}/{3}:{4}\r\n\tHostId: {5}\r\n\tP/U-Id: {6}/{7}\r\n\tBIC: {8}",
                                           orderType, ptk, dnsName, path, port, hostId, partnerId, userId, clientB));
                    // Readiness testing.
                    if (initState != 5)
                    {
                        success = false;
                        nodata = true;
                        errMsg = string.Format("Invalid 'initState': {0}", initState);
                        SaveJobResult(9, errMsg);
                        WriteLog(errMsg);
                        return errMsg;
                    }
                }

                // Signs the upload file with the keys from the contract; the resulting signature
                // document goes into the initialisation request.
                ClassSignFile fileSigner = new ClassSignFile(ctrct.keysIni, ctrct.keysHiaAuth, ctrct.keysHiaCryp);
                string userSignatureData = fileSigner.GetFileSignatureDataDoc(sourceFile, partnerId, userId);
                string requestIni;
                ClassReqInitialisationData initialisationRequest = new ClassReqInitialisationData(
                                    hostId, partnerId, userId, orderType,
                                    ctrct, ebicsVersion, true, false);
                initialisationRequest.LoadUploadData(sourceFile, userSignatureData);
                initialisationRequest.CreateXml(out requestIni);
                // Digests are added before SignHpbRequest runs on the string, so the signed
                // request includes them.
                initialisationRequest.AddBankPubKeyDigests(ref requestIni);
                // Clientside transaction key, SignatureB.
                RijndaelManaged transactionKey = initialisationRequest.GetTransactionKey();
                // The transaction key read from this initialisation request one line earlier is
                // handed to the transfer request below, so both steps use the same key object.
                ClassXmlSigning xmlSigning = new ClassXmlSigning(
                        ctrct.keysIni, ctrct.keysHiaAuth, ctrct.keysHiaCryp, ebicsVersion);
                xmlSigning.SignHpbRequest(requestIni, out requestIni);
                WriteLog(string.Format("Request message: '{0}'", requestIni));
                ClassTestEbicsMessage1 analyzer = new ClassTestEbicsMessage1(requestIni);
                analyzer.AnalyseMessage();
                analyzer.DisplayDebugResult(string.Format("Validation Result: Generic Upload Message '{0}' to send.", orderType));
                ClassHttp httpClient = new ClassHttp();
                string response;
                httpClient.Post(
                    ptk, dnsName, port, path,
                    requestIni, out response, -1);

                // Test response..                
                analyzer = new ClassTestEbicsMessage1(response);
                analyzer.AnalyseMessage();
                analyzer.DisplayDebugResult(string.Format("Validation Result: Response on Generic Upload Message '{0}.", orderType));
                // End test.

                // Check "Abwicklungsparameter" and get transactionId.
                ClassResponseTypeUpldInitialisationData responseParser = new ClassResponseTypeUpldInitialisationData(
                                                        response, ctrct, hostId, ebicsVersion);
                responseParser.ParseResponse();
                if (string.IsNullOrEmpty(responseParser.SignProofString))
                {
                    WriteLog("Signature: OK");
                }
                else
                {
                    WriteLog(string.Format("Signed Fragment: '{0}'", responseParser.SignProofString));
                }
                // sets: transactionId. Checks: flags.
                string transactionId1;
                int ctr;

                // Throws on a bad header code; a bad body code comes back as the return value and
                // is handled below.
                string ebicsRcFirstStep = DisplayResponseDetail(orderType, out transactionId1, out ctr, responseParser, ebicsVersion);

                // First Step sucessfully completed..
                if (string.IsNullOrEmpty(transactionId1) || Convert.ToInt32(ebicsRcFirstStep) != 0)
                {
                    // Example: body code 091116 without a transaction ID reports 'Upload error:
                    // 091116 EBICS_PROCESSING_ERROR: ...' followed by the header code and report
                    // text.
                    success = false;
                    nodata = true;
                    errMsg = string.Format("Upload error: {0} {1} (Header rc: {2} {3})",
                                                    ebicsRcFirstStep, GetEbicsErrorText(ebicsRcFirstStep),
                                                    responseParser.GetHeaderRc(), responseParser.GetHeaderReportText());
                    SaveJobResult(9, errMsg);
                    WriteLog(errMsg);
                    return errMsg;
                }

                // Transfer of the order data with the transactionId.
                // *****************************************
                // NEW INITIALISATION WITH transactionId
                // *****************************************
                initialisationRequest = new ClassReqInitialisationData(hostId, partnerId, userId, orderType,
                                                    ctrct, ebicsVersion, true, false);
                // A new request object is built for the transfer with segment number 1; this
                // method sends no further transfer requests.
                initialisationRequest.LoadUploadData(sourceFile, transactionId1, transactionKey, 1);
                initialisationRequest.CreateXml(out requestIni);
                xmlSigning = new ClassXmlSigning(
                        ctrct.keysIni, ctrct.keysHiaAuth, ctrct.keysHiaCryp, ebicsVersion);
                xmlSigning.SignHpbRequest(requestIni, out requestIni);
                analyzer = new ClassTestEbicsMessage1(requestIni);
                analyzer.AnalyseMessage();
                analyzer.DisplayDebugResult(string.Format(
                                "Validation Result: Request Transfer Message Tr.ID'{0}.",
                                transactionId1));
                httpClient = new ClassHttp();
                httpClient.Post(
                    ptk, dnsName, port, path,
                    requestIni, out response, -1);

                // Test response..                
                analyzer = new ClassTestEbicsMessage1(response);
                analyzer.AnalyseMessage();
                analyzer.DisplayDebugResult(string.Format(
                                "Validation Result: Response Transfer Message Tr.ID'{0}.",
                                transactionId1));
                // End test.

                // Check "Abwicklungsparameter" and get transactionId.
                responseParser = new ClassResponseTypeUpldInitialisationData(
                                            response, ctrct, hostId, ebicsVersion);
                responseParser.ParseResponse();
                if (string.IsNullOrEmpty(responseParser.SignProofString))
                {
                    WriteLog("Signature: OK");
                }
                else
                {
                    WriteLog(string.Format("Signed Fragment: '{0}'", responseParser.SignProofString));
                }
                // sets: transactionId. Checks: flags.
                string transactionId2;
                // The transfer response must again pass the header check and return code 0
                // together with a transaction ID.
                string ebicsRcSecondStep = DisplayResponseDetail(orderType, out transactionId2, out ctr, responseParser, ebicsVersion);

                // Second Step failed?
                if (string.IsNullOrEmpty(transactionId2) || Convert.ToInt32(ebicsRcSecondStep) != 0)
                {
                    success = false;
                    nodata = true;
                    errMsg = string.Format("Upload error: {0} {1} (Header rc: {2})",
                                                    ebicsRcSecondStep,
                                                    responseParser.GetHeaderReportText(),
                                                    responseParser.GetHeaderRc());
                    SaveJobResult(9, errMsg);
                    WriteLog(errMsg);
                    return errMsg;
                }

                // Generell O.k.!
                success = true;
                nodata = false;
                // For bc 230, Execute passes false here for most types, so success is reported
                // later by its ACK step.
                if (saveJobResult)
                {
                    SaveJobResult(1, "000000 (EBICS_OK)");
                }

                WriteLog("Datei erfolgreich übermittelt und über 'transactionId' betätigt.");
                return string.Empty;

            }
            catch (Exception exc)
            {
                // Exceptions from signing, HTTP or parsing end here. They are reported with code 9
                // and return an empty string, so the caller sees the failure only through success
                // and nodata.
                success = false;
                nodata = true;
                errMsg = string.Format("Error: {0}", exc.ToString());
                SaveJobResult(9, errMsg);
                WriteLog(errMsg);
            }
            return string.Empty;
        }

        /// <summary>
        /// Extracts sourceZipFile into the folder of targetFileXml, or of the zip when
        /// createTargetFileXml is false. In the first mode it renames the first extracted '.xml'
        /// entry to targetFileXml, then deletes the zip; if no XML entry was found, the zip itself
        /// is renamed to targetFileXml. Entries whose full path resolves outside that folder are
        /// skipped. A missing zip file does nothing.
        /// </summary>
        private void ExtractZip(string sourceZipFile, string targetFileXml, bool createTargetFileXml)
        {
            if (!File.Exists(sourceZipFile))
            {
                return;
            }
            if (createTargetFileXml && File.Exists(targetFileXml))
            {
                // Deleted first because File.Move below throws when the destination already
                // exists.
                File.Delete(targetFileXml);
            }
            FileInfo fInfo = new FileInfo(
                createTargetFileXml ? targetFileXml : sourceZipFile);
            string path = fInfo.DirectoryName;
            string basePath = Path.GetFullPath(path);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator keeps a sibling folder with the same prefix, such as
                // 'C:\out2' against 'C:\out', from passing the StartsWith test.
                basePath += Path.DirectorySeparatorChar;
            }
            bool found = false;
            using (Ionic.Zip.ZipFile zfile = Ionic.Zip.ZipFile.Read(sourceZipFile))
            {
                foreach (Ionic.Zip.ZipEntry e in zfile)
                {
                    string fpath = Path.GetFullPath(Path.Combine(path, e.FileName));
                    if (!fpath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        WriteLog(string.Format("Zip entry '{0}' skipped: outside of target folder.", e.FileName));
                        continue;
                    }
                    // Entries are extracted with their relative paths under path, silently
                    // overwriting existing files.
                    e.Extract(path, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                    // Accepts names whose '.xml', in any case, starts at the fourth-last
                    // character, that is, names ending in '.xml'. Example: 'a/report.xml' has
                    // length 12 and '.xml' at index 8, which is greater than 7.
                    if (createTargetFileXml && !found &&
                        e.FileName.ToLower().LastIndexOf(".xml") > (e.FileName.Length - 5))
                    {
                        File.Move(fpath, targetFileXml);
                        found = true;
                    }
                }
            }
            if (createTargetFileXml)
            {
                if (found)
                {
                    File.Delete(sourceZipFile);
                }
                else
                {
                    File.Move(sourceZipFile, targetFileXml);
                }
            }
        }

        /// <summary>
        /// Loads sourceFile as XML and classifies it by the namespace of its root element. The two
        /// accepted pain.001.001.03 namespaces both give pain_001_001_03, and any other namespace
        /// gives AnotherVersion. Any load error, such as a missing file or invalid XML, is
        /// swallowed and gives Unknown.
        /// </summary>
        private Pain001Version GetDetailedPain001Version(string sourceFile)
        {
            Pain001Version retVal = Pain001Version.Unknown;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(sourceFile);
                switch (doc.DocumentElement.NamespaceURI)
                {
                    case "urn:iso:std:iso:20022:tech:xsd:pain.001.001.03":
                        retVal = Pain001Version.pain_001_001_03;
                        break;
                    case "http://www.six-interbank-clearing.com/de/pain.001.001.03.ch.02.xsd":
                        retVal = Pain001Version.pain_001_001_03;
                        break;
                    default:
                        retVal = Pain001Version.AnotherVersion;
                        break;
                }
            }
            catch (Exception) { }
            return retVal;
        }
    }
}
