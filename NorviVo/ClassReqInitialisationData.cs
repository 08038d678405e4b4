using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace NorviVo
{
    /// <summary>
    /// Builds the requests of a download or upload transaction: the initialisation (download:
    /// DZHNN with StandardOrderParams; upload: OZHNN with NumSegments and the signature data), the
    /// transfer of one segment, and the bank key digests of the initialisation. CreateXml writes
    /// the XML from the fields set here.
    /// </summary>
    internal class ClassReqInitialisationData : ClassOrderTypeBaseData
    {
        /// <param name="useNonce">Nonce and Timestamp in the initialisation's static header</param>
        /// <param name="isDownload">true: download (DZHNN), false: upload (OZHNN)</param>
        public ClassReqInitialisationData(string hostId, string partnerId, string userId, string orderType,
            ClassClientConfiguration config, string ebicsVersion, bool useNonce, bool isDownload) : base(ebicsVersion)
        {
            this.hostId = hostId;
            this.partnerId = partnerId;
            this.userId = userId;
            this.config = config;
            this.orderdetailsOrderType = orderType;
            this.orderdetailsOrderAttribute = isDownload ? "DZHNN" : "OZHNN";

            this.useXmldsigReference = true;
            this.useNonce = useNonce;
            if (useNonce)
            {
                CreateNonce(out nonce);
            }
            this.sendPubKeys = false;
            // H003 uploads carry an OrderID; CreateXml writes it only for H003.
            this.useOrderId = !isDownload;
            this.useStandardOrderParams = true;
            this.transactionPhase = "Initialisation";
            this.rootElementName = "ebicsRequest";
        }

        /// <summary>
        /// Upload initialisation: NumSegments of the file, and the user's signature data sent
        /// encrypted with a new transaction key for the bank's E002 key.
        /// </summary>
        public void LoadUploadData(string sourceFile, string userSignatureData)
        {
            this.sourceFile = sourceFile;
            this.userSignatureData = userSignatureData;
            this.calculateNumberOfSegments = true;
        }

        /// <summary>
        /// Upload transfer: the segment of the file, compressed and encrypted with the transaction
        /// key of the initialisation.
        /// </summary>
        public void LoadUploadData(string sourceFile, string transactionId, RijndaelManaged transactionKey, int segment)
        {
            this.sourceFile = sourceFile;
            this.transactionKeyAesAlg = transactionKey;
            SetTransfer(transactionId, segment);
        }

        /// <summary>
        /// Download transfer: asks for segment segmentNumber of numSegments.
        /// </summary>
        public void CreateTransferXml(string transactionId, int segmentNumber, int numSegments, out string xml)
        {
            this.maxSegmentsToReceive = numSegments;
            SetTransfer(transactionId, segmentNumber);
            CreateXml(out xml);
        }

        private void SetTransfer(string transactionId, int segment)
        {
            // the static header holds only HostID and TransactionID
            this.ebicsTransactionId = transactionId;
            this.useTransactionId = true;
            this.useNonce = false;
            this.transactionPhase = "Transfer";
            this.useSegmentNumber = true;
            this.segmentNumber = segment;
        }

        /// <summary>
        /// Inserts BankPubKeyDigests (the accepted bank X002 and E002 keys) right after
        /// OrderDetails of the initialisation request.
        /// </summary>
        public void AddBankPubKeyDigests(ref string xml)
        {
            string modulusAuth, exponentAuth, versionAuth, modulusCrypt, exponentCrypt, versionCrypt;
            config.GetBancsPublicKeys(hostId, out modulusAuth, out exponentAuth, out versionAuth,
                out modulusCrypt, out exponentCrypt, out versionCrypt);

            string ebicsXmlns = ClassEbicsNameSpaces1.GetEbicsXmlns(ebicsVersion);
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);
            XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("e", ebicsXmlns);
            XmlNode orderDetails = doc.SelectSingleNode("/e:*/e:header/e:static/e:OrderDetails", nsm);

            XmlElement digests = doc.CreateElement("BankPubKeyDigests", ebicsXmlns);
            AppendDigest(digests, "Authentication", versionAuth, exponentAuth, modulusAuth);
            AppendDigest(digests, "Encryption", versionCrypt, exponentCrypt, modulusCrypt);
            orderDetails.ParentNode.InsertAfter(digests, orderDetails);

            xml = doc.OuterXml;
        }

        private void AppendDigest(XmlElement digests, string name, string version, string exponentB64, string modulusB64)
        {
            string exponent = BytesToHexString(Convert.FromBase64String(exponentB64)).ToLower();
            string modulus = BytesToHexString(Convert.FromBase64String(modulusB64)).ToLower();

            XmlElement digest = digests.OwnerDocument.CreateElement(name, digests.NamespaceURI);
            digest.SetAttribute("Version", version);
            digest.SetAttribute("Algorithm", ebicsDigestMethod);
            digest.InnerText = CreateHash(exponent, modulus);
            digests.AppendChild(digest);
        }
    }
}
