using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace NorviVo
{
    /// <summary>
    /// Reads the bank's ebicsResponse of an upload (initialisation or transfer): return codes,
    /// transaction id and phase, and whether its AuthSignature verifies with the bank's accepted
    /// X002 key. The download parser extends it with segments and order data.
    /// </summary>
    class ClassResponseTypeUpldInitialisationData
    {
        protected ClassClientConfiguration config;
        protected string hostId;
        protected string ebicsVersion;
        protected XmlDocument responseXml;
        protected XmlNamespaceManager nsm;

        protected string rcHeader = string.Empty;
        protected string rcHeaderReport = string.Empty;
        protected string rcBody = string.Empty;
        protected string transactionId = string.Empty;
        protected string transactionPhase = string.Empty;

        /// <summary>
        /// Empty when the AuthSignature verifies, else the signed fragment (canonical text of the
        /// authenticated elements).
        /// </summary>
        public string SignProofString { get; private set; } = string.Empty;

        public ClassResponseTypeUpldInitialisationData(string response, ClassClientConfiguration config, string hostId, string ebicsVersion)
        {
            this.config = config;
            this.hostId = hostId;
            this.ebicsVersion = ebicsVersion;
            LoadResponseXml(response);
        }

        public void LoadResponseXml(string response)
        {
            responseXml = new XmlDocument();
            responseXml.PreserveWhitespace = true;
            responseXml.LoadXml(response);
            nsm = new XmlNamespaceManager(responseXml.NameTable);
            nsm.AddNamespace("e", responseXml.DocumentElement.NamespaceURI);
        }

        public void ParseResponse()
        {
            rcHeader = GetText("/e:*/e:header/e:mutable/e:ReturnCode");
            rcHeaderReport = GetText("/e:*/e:header/e:mutable/e:ReportText");
            rcBody = GetText("/e:*/e:body/e:ReturnCode");
            transactionPhase = GetText("/e:*/e:header/e:mutable/e:TransactionPhase");
            // later responses of a transaction keep the id of the initialisation
            string id = GetText("/e:*/e:header/e:static/e:TransactionID");
            if (id.Length > 0)
            {
                transactionId = id;
            }
            SignProofString = GetSignProof();
        }

        /// <summary>
        /// Text of the element, or an empty string when it is missing.
        /// </summary>
        protected string GetText(string xpath)
        {
            XmlNode node = responseXml.SelectSingleNode(xpath, nsm);
            return node == null ? string.Empty : node.InnerText.Trim();
        }

        private string GetSignProof()
        {
            string signedFragment = Encoding.UTF8.GetString(ClassXmlSigning.GetAuthenticatedBytes(responseXml));
            if (signedFragment.Length == 0)
            {
                signedFragment = responseXml.OuterXml;
            }
            try
            {
                string modulusAuth, exponentAuth, versionAuth, modulusCrypt, exponentCrypt, versionCrypt;
                config.GetBancsPublicKeys(hostId, out modulusAuth, out exponentAuth, out versionAuth,
                    out modulusCrypt, out exponentCrypt, out versionCrypt);
                RSAParameters bankAuthKey = new RSAParameters();
                bankAuthKey.Modulus = Convert.FromBase64String(modulusAuth);
                bankAuthKey.Exponent = Convert.FromBase64String(exponentAuth);
                if (ClassXmlSigning.VerifyAuthSignature(responseXml, bankAuthKey))
                {
                    return string.Empty;
                }
            }
            catch (Exception)
            {
                // no accepted bank key or an unreadable signature: not verified
            }
            return signedFragment;
        }

        public void GetResultDetails(out string rcHeader, out string rcHeaderReport, out string rcBody,
            out string transactionId, out string transactionPhase)
        {
            rcHeader = this.rcHeader;
            rcHeaderReport = this.rcHeaderReport;
            rcBody = this.rcBody;
            transactionId = this.transactionId;
            transactionPhase = this.transactionPhase;
        }

        public string GetHeaderRc()
        {
            return rcHeader;
        }

        public string GetHeaderReportText()
        {
            return rcHeaderReport;
        }
    }
}
