/*
 * Builds EBICS request XML for one order type; derived classes only set the protected fields and
 * flags, then CreateXml is called. CreateXml first gathers the order data. That is either
 * public-key XML from ClassKeyHandling or the configuration, Zlib-compressed when sendPubKeys is
 * set, or one AES-encrypted segment of sourceFile for uploads. It then writes the header (static
 * and mutable parts) and a body whose shape follows the flags. For signature data it calls
 * GetDataTransferAnswerParts, which hashes the bank's encryption key, creates a fresh 128-bit AES
 * transaction key, RSA-encrypts that key and encrypts the compressed signature. The key stays in
 * transactionKeyAesAlg, which the segment upload path reads and GetTransactionKey returns, so it
 * must exist before segment data is built.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.IO;

using Security.Cryptography;
using RSACng = Security.Cryptography.RSACng;
using Ionic.Zlib;


using System.Security.Cryptography.Xml;

using System.CodeDom.Compiler;

namespace NorviVo
{
    /// <summary>
    /// All request state lives in protected fields that CreateXml reads, and nothing is reset
    /// between calls, so repeated CreateXml calls reuse the nonce, segment number and stored
    /// transaction key unless a caller changes them.
    /// </summary>
    class ClassOrderTypeBaseData
    {        
        /// <summary>
        /// Written as the Revision attribute of every root element except the HEV one.
        /// </summary>
        protected const string ebicsRevision = "1";
        protected const string xmlns_ds = "http://www.w3.org/2000/09/xmldsig#";
        /// <summary>
        /// XML Encryption SHA-256 identifier, written as the Algorithm attribute of
        /// EncryptionPubKeyDigest; the digest value itself comes from CreateHash.
        /// </summary>
        protected const string ebicsDigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
        /// <summary>
        /// Namespace of the HEV request, which unlike every other request does not depend on
        /// ebicsVersion.
        /// </summary>
        protected const string XmlnsEbicsH000 = "http://www.ebics.org/H000";
        /// <summary>
        /// Written as the Version attribute of EncryptionPubKeyDigest.
        /// </summary>
        protected const string ebicsEncryptionVersion = "E002";
        /// <summary>
        /// Bytes per upload segment (1024 × 1024); GetNumSegments and GetUploadFileOrderData both
        /// divide the file by it, so changing it moves segment count and segment boundaries
        /// together.
        /// </summary>
        private const int segmentSize = 1048576;

        // base elements
        protected string ebicsVersion = "H003";
        /// <summary>
        /// Written as HostID in every request including HEV, and used as a lookup key for
        /// GetNextOrderID and GetBancsPublicKeys.
        /// </summary>
        protected string hostId = string.Empty;
        /// <summary>
        /// partnerId and userId go into the static header unless a transaction ID is used, and are
        /// passed into the generated key XML.
        /// </summary>
        protected string partnerId = string.Empty;
        protected string userId = string.Empty;


        /// <summary>
        /// These three values fill the Product element's InstituteID attribute, Language attribute
        /// and text.
        /// </summary>
        protected string productInstituteId = "Melbetra AG, (E-Payment)";
        protected string productLanguage = "de";
        protected string product = "SELLAZA.FTX NG (EBICS) 1.0.2.0";

        /// <summary>
        /// Drives key selection in CreateXml, the H3K body layout and the OrderID counter; only the
        /// written OrderType element passes through GetOrderdetailsOrderType.
        /// </summary>
        protected string orderdetailsOrderType = "???";
        protected string orderdetailsOrderAttribute = "DZNNN";

        /// <summary>
        /// Written unchanged as SecurityMedium.
        /// </summary>
        protected string securityMedium = "0000";

        // INI/HIA/HPB,..
        protected byte[] orderdata;
        /// <summary>
        /// When null, CreateXml generates RSA keys on the spot and writes OrderID AAAA;
        /// GetDataTransferAnswerParts dereferences it without a check, so encrypted signature data
        /// needs a configuration.
        /// </summary>
        protected ClassClientConfiguration config;//must be set from ouside 
        /// <summary>
        /// Compresses the key XML into orderdata and forces a body containing OrderData.
        /// </summary>
        protected bool sendPubKeys = false;
        /// <summary>
        /// OrderID is written only when this is set and ebicsVersion is H003.
        /// </summary>
        protected bool useOrderId = false;
        /// <summary>
        /// Adds Nonce and a UTC Timestamp to the static header.
        /// </summary>
        protected bool useNonce = false;
        protected bool useXmldsigReference = false;
        protected bool useStandardOrderParams = false;
        /// <summary>
        /// Replaces PartnerID, UserID, Product, OrderDetails, SecurityMedium and NumSegments with a
        /// single TransactionID element.
        /// </summary>
        protected bool useTransactionId = false;
        /// <summary>
        /// Makes the body a TransferReceipt carrying transferReceiptCode instead of DataTransfer.
        /// </summary>
        protected bool useTransferReceipt = false;
        /// <summary>
        /// Adds NumSegments computed from the size of sourceFile, so the file must exist.
        /// </summary>
        protected bool calculateNumberOfSegments = false;
        /// <summary>
        /// Enables SegmentNumber in the mutable header and, together with a non-empty sourceFile,
        /// the upload of one encrypted file segment as OrderData.
        /// </summary>
        protected bool useSegmentNumber = false;
        /// <summary>
        /// When true, CreateXml writes only a HostID element in the H000 namespace and returns
        /// before any other flag is read.
        /// </summary>
        protected bool isHev = false; // Hostinformationanforderung 

        protected string nonce = string.Empty;
        /// <summary>
        /// Local name of the root element, chosen by each derived class.
        /// </summary>
        protected string rootElementName = string.Empty;
        protected string transactionPhase = string.Empty; //Transfer, Receipt
        /// <summary>
        /// Written as TransactionID when useTransactionId is set.
        /// </summary>
        protected string ebicsTransactionId = string.Empty;
        protected string transferReceiptCode = string.Empty;
        protected string sourceFile = string.Empty;
        /// <summary>
        /// Plain signature XML; a non-empty value turns the body into DataTransfer with
        /// SignatureData, and for H3K CreateXml overwrites it with freshly created data.
        /// </summary>
        protected string userSignatureData = string.Empty;
        /// <summary>
        /// 1-based: segment n starts at byte (n − 1) × segmentSize, so segment 1 starts at 0 and
        /// segment 3 at 2097152.
        /// </summary>
        protected int segmentNumber = 0;
        /// <summary>
        /// Upper bound compared with segmentNumber to set lastSegment when no sourceFile is given
        /// on H004 or later.
        /// </summary>
        protected int maxSegmentsToReceive = 0;
        

        /// <summary>
        /// These two values are passed only to the H3K key creation.
        /// </summary>
        protected string privateKeyFile = string.Empty;
        protected string privateKeyFilePwd = string.Empty;
        /// <summary>
        /// Replaced by GetDataTransferAnswerParts on each call; its Key, IV and Padding also
        /// encrypt upload segments, and GetTransactionKey returns this same instance.
        /// </summary>
        protected RijndaelManaged transactionKeyAesAlg = null; // used for encryption
        /// <summary>
        /// Public key certificate handed only to the H3K key creation.
        /// </summary>
        protected ClassCertificate1 certificate;
        
        /// <summary>
        /// Stores only the version; everything else comes from field defaults or the derived
        /// constructor.
        /// </summary>
        public ClassOrderTypeBaseData(string ebicsVersion)
        {
            this.ebicsVersion = ebicsVersion; 
        }

        /// <summary>
        /// Yields 32 uppercase hex characters from 16 random bytes.
        /// </summary>
        protected void CreateNonce(out string nonce)
        {
            nonce = BytesToHexString(CreateNonceByteArray(16));

        }
        /// <summary>
        /// Fills an array of numBytes bytes from the cryptographic random number generator.
        /// </summary>
        protected static byte[] CreateNonceByteArray(int numBytes)
        {
            RNGCryptoServiceProvider generator = new RNGCryptoServiceProvider();
            byte[] nonce = new byte[numBytes];
            generator.GetBytes(nonce);
            return nonce;
        }
        /// <summary>
        /// Two uppercase hex digits per byte, so {0x0A, 0xFF} gives 0AFF and an empty array gives
        /// an empty string; the 64 is only the initial capacity.
        /// </summary>
        protected static string BytesToHexString(byte[] bytes)
        {

            StringBuilder sb = new StringBuilder(64);

            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(String.Format("{0:X2}", bytes[i]));
            }

            return sb.ToString();
        }


        /// <summary>
        /// Produces the whole request as a string with a utf-8 declaration: order data first, then
        /// header, then body, where the body branches read orderdata, userSignatureData and the
        /// transaction key prepared earlier.
        /// </summary>
        public void CreateXml(out string ebicsRequestXml)
        {
            string keyOrderData = string.Empty;

            // 7.1.1   Wichtige Hinweise 
            // The EBICS protocol uses an element called OrderData 
            // which can be used to deliver any form of data as a Base64 string. 
            // Some data elements (messages) however are compressed (see Section 14.1 ZlibCompliantCompression)
            // before they are Base64-coded. 

            // At the time of print the following messages are exchanged in compressed form:

            // - SPR (Lock access function "Suspend access rights" according Specification 4.7.2.5.3)
            // - "public keys of the participant" (INI, HIA or H3K messages)
            // - "public keys of the remote EBICS station" (HPB messages)
            // - Recovery file of and ES ("Keyusage validation messages" for A005 or X002 according \[210\] chapters 10.4.3.3 or 10.4.3.2)
            // - VEU transferals and VEU data (see Section 12.2.8-and 12.2.12-OrderData)
            // - System protocol (see Section 10.3.2.1-OrderData)

            if (config == null) // no id/key  specified use temporary keys 
            {
                // Without a configuration, keys are generated on each call and only the A005
                // signature key XML is produced, whatever the order type.
                ClassKeyHandling allKeys = new ClassKeyHandling();
                allKeys.CreateRsaKeys();
                allKeys.CreateXmlSigVersionA005(partnerId, userId, out keyOrderData);
            }
            else
            {
                // Order types other than INI, HIA and H3K leave keyOrderData empty.
                if (orderdetailsOrderType == "INI")
                {// gets individual signature keys created with temporary keys and id
                    config.keysIni.CreateXmlSigVersionA005(partnerId, userId, out keyOrderData);
                }
                else if (orderdetailsOrderType == "HIA")
                {// gets individual authorisation AND encryption keys created with temporary keys and id
                    config.keysHiaCryp.CreateXmlKeyVersionXandE002(config.keysHiaAuth, partnerId, userId, ClassEbicsNameSpaces1.GetEbicsXmlns(ebicsVersion), out keyOrderData);
                }

                else if (orderdetailsOrderType == "H3K")
                {// gets individual authorisation AND encryption keys created with temporary keys and id
                    // Also fills userSignatureData, which later makes CreateXml write both
                    // SignatureData and OrderData for H3K.
                    config.CreateXmlAllKeyVersions(privateKeyFile, privateKeyFilePwd, certificate,
                        partnerId, userId, ClassEbicsNameSpaces1.GetEbicsXmlns(ebicsVersion), out keyOrderData, out userSignatureData);
                    ClassLogger.DebugLog($"H3K signature data:\r\n{userSignatureData}\r\n");
                }

                ClassLogger.DebugLog($"INI/HIA/H3K public key order data:\r\n{keyOrderData}\r\n");
            }
            

            // this data will be compressed here
            // 
            if (sendPubKeys)
                orderdata = ZlibStream.CompressString(keyOrderData);

            // if output file is specified
            if (useSegmentNumber && !string.IsNullOrEmpty(sourceFile))
                // HVU, %20, ...
                orderdata = GetUploadFileOrderData();

            

            // build the xml data
            XmlWriterSettings settings = new XmlWriterSettings();
            // Newlines inside written text become \n, so the output does not depend on the
            // platform newline.
            settings.NewLineChars = "\n";
            settings.NewLineHandling = NewLineHandling.Replace;

            ebicsRequestXml = string.Empty;
            StringBuilder sb = new StringBuilder();
            // An XmlWriter over a StringBuilder declares utf-16 in the XML declaration, which the
            // Replace at the end rewrites to utf-8.
            XmlWriter writer = XmlWriter.Create(sb, settings);

            writer.WriteStartDocument();
            
            // Build Xml for any element
            if (isHev)
            {

                // HEV uses the ebics prefix in the fixed H000 namespace; useXmldsigReference only
                // adds an explicit xmlns:ebics declaration here.
                writer.WriteStartElement("ebics", rootElementName, XmlnsEbicsH000);
                if (useXmldsigReference)
                    writer.WriteAttributeString("xmlns", "ebics", null, XmlnsEbicsH000);

                writer.WriteElementString("ebics", "HostID", XmlnsEbicsH000, hostId);
                writer.WriteEndElement();

                writer.WriteEndDocument();
                writer.Close();
                ebicsRequestXml = sb.ToString().Replace("\"utf-16\"", "\"utf-8\"");
                return;
            }

            // The default namespace follows ebicsVersion, so children written without a namespace
            // inherit it.
            writer.WriteStartElement(rootElementName, ClassEbicsNameSpaces1.GetEbicsXmlns(ebicsVersion));
            writer.WriteAttributeString("Version", ebicsVersion);
            writer.WriteAttributeString("Revision", ebicsRevision);

            writer.WriteStartElement("header");
            writer.WriteAttributeString("authenticate", "true");


            writer.WriteStartElement("static");
            writer.WriteElementString("HostID", hostId);
            if (useNonce)
            {
                writer.WriteElementString("Nonce", nonce);
                // The timestamp is taken at write time in UTC using the round-trip format, so it
                // differs on each call even when the nonce is reused.
                writer.WriteElementString("Timestamp", DateTime.Now.ToUniversalTime().ToString("o"));
            }
            if (useTransactionId)
                // initialization successfull? -> there is a transactionid on receipt phase 
                // use it on all communication with that transaction!
                writer.WriteElementString("TransactionID", ebicsTransactionId);
            else
            {
                writer.WriteElementString("PartnerID", partnerId);
                writer.WriteElementString("UserID", userId);

                writer.WriteStartElement("Product");
                writer.WriteAttributeString("InstituteID", productInstituteId);
                writer.WriteAttributeString("Language", productLanguage);
                writer.WriteString(product);
                writer.WriteEndElement();

                writer.WriteStartElement("OrderDetails");
                // Only this written value is mapped; the OrderID lookup and the H3K checks use the
                // unmapped type.
                writer.WriteElementString("OrderType", GetOrderdetailsOrderType(orderdetailsOrderType));
                // OrderID is written only for H003; with a configuration, the next ID comes from
                // GetNextOrderID per host, partner and order type.
                if (useOrderId && ebicsVersion == "H003")
                {
                    if (config == null)
                        writer.WriteElementString("OrderID", "AAAA"); // default initial value
                    else writer.WriteElementString("OrderID", config.GetNextOrderID(hostId, partnerId, orderdetailsOrderType));
                }
                writer.WriteElementString("OrderAttribute", orderdetailsOrderAttribute);

                if (useStandardOrderParams)
                {
                    writer.WriteElementString("StandardOrderParams", string.Empty);
                }
                writer.WriteEndElement();
                writer.WriteElementString("SecurityMedium", securityMedium);
                // GetNumSegments reads the file size, so sourceFile must name an existing file
                // when this flag is set.
                if (calculateNumberOfSegments)
                    writer.WriteElementString("NumSegments", GetNumSegments().ToString());
            }

            writer.WriteEndElement();

            // transactionphase: Transfer  or Receipt
            if (string.IsNullOrEmpty(transactionPhase))
                writer.WriteElementString("mutable", "");
            else
            {
                writer.WriteStartElement("mutable");
                writer.WriteElementString("TransactionPhase", transactionPhase);
                if (useSegmentNumber)
                {
                    // Outside the Transfer phase, the number is written bare, without a
                    // lastSegment attribute.
                    if (transactionPhase != "Transfer")
                        writer.WriteElementString("SegmentNumber", segmentNumber.ToString());
                    else
                    {
                        writer.WriteStartElement("SegmentNumber");
                        // outputfile is specified, we need it to determine the last segment
                        if (!string.IsNullOrEmpty(sourceFile))
                        {
                            // With a source file, the last-segment flag comes from the file size:
                            // a 2,500,000-byte file gives 3 segments, so segment numbers 3 and
                            // above are marked last.
                            writer.WriteAttributeString("lastSegment", IsLastSegment() ? "true" : "false");
                        }
                        else
                        {
                            // if it's ebicsversion 3 and there is no outputfile specified
                            // the default is 1
                            if (ebicsVersion.CompareTo("H004") >= 0)
                            {
                                // Plain string comparison: H004 and H005 pass and H003 does not,
                                // so H003 gets no lastSegment attribute here.
                                writer.WriteAttributeString("lastSegment", IsLastRequestedSegment() ? "true" : "false");
                            }

                            // if ebics 2 and no output file is specified
                            // don't specify the last element segmentnumber
                        }
                        writer.WriteString(segmentNumber.ToString());
                        writer.WriteEndElement();
                    }
                }
                writer.WriteEndElement();  // end <mutable>
            }
            writer.WriteEndElement();// end <header>

            // begin body
            if (sendPubKeys || useTransferReceipt || !string.IsNullOrEmpty(userSignatureData)
                || (useSegmentNumber && !string.IsNullOrEmpty(sourceFile)))
            {
                // Reached when keys are sent, a receipt is due, signature data exists or a file
                // segment is uploaded; every other request gets an empty body element instead.
                writer.WriteStartElement("body");
                if (useTransferReceipt)
                {
                    writer.WriteStartElement("TransferReceipt");
                    writer.WriteAttributeString("authenticate", "true");
                    writer.WriteElementString("ReceiptCode", transferReceiptCode);
                    writer.WriteEndElement();
                }
                else
                {
                    writer.WriteStartElement("DataTransfer");

                    if (!string.IsNullOrEmpty(userSignatureData))
                    {
                        string dataB64 = string.Empty;
                        
                        // Every type except H3K encrypts the signature, and the digest and
                        // RSA-encrypted transaction key go into DataEncryptionInfo ahead of
                        // SignatureData.
                        if (orderdetailsOrderType != "H3K")
                        {
                            writer.WriteStartElement("DataEncryptionInfo", ClassEbicsNameSpaces1.GetEbicsXmlns(ebicsVersion));
                            writer.WriteAttributeString("authenticate", "true");

                            // get encryptionKeyDigest, aes transaction encryption of plaintext xml from signature with random iv, transkey base64 encoded str

                            string encryptionPubKeyDigestB64, transactionKeyB64;
                            // Replaces transactionKeyAesAlg, so an instance obtained earlier from
                            // GetTransactionKey no longer matches this request.
                            GetDataTransferElementDataForSignatureData(out encryptionPubKeyDigestB64, out transactionKeyB64, out dataB64);

                            writer.WriteStartElement("EncryptionPubKeyDigest", ClassEbicsNameSpaces1.GetEbicsXmlns(ebicsVersion));
                            writer.WriteAttributeString("Algorithm", ebicsDigestMethod);
                            writer.WriteAttributeString("Version", ebicsEncryptionVersion);
                            writer.WriteString(encryptionPubKeyDigestB64);
                            writer.WriteEndElement();
                            writer.WriteElementString("TransactionKey", ClassEbicsNameSpaces1.GetEbicsXmlns(ebicsVersion), transactionKeyB64);
                            writer.WriteEndElement();
                        }

                        writer.WriteStartElement("SignatureData");
                        writer.WriteAttributeString("authenticate", "true");
                        // H3K sends the signature compressed and Base64-encoded but not encrypted,
                        // overwriting dataB64.
                        if (orderdetailsOrderType == "H3K")
                        {
                            byte[] compressedSignatureData = ZlibStream.CompressString(userSignatureData);
                            dataB64 = Convert.ToBase64String(compressedSignatureData);
                        }

                        // If dataB64 stays empty, the element is written without text.
                        if (!string.IsNullOrEmpty(dataB64))
                            writer.WriteString(dataB64);
                        writer.WriteEndElement();

                        if (orderdetailsOrderType == "H3K")
                        {
                            // H3K also carries the compressed key XML, so orderdata must have been
                            // filled, which sendPubKeys does.
                            writer.WriteStartElement("OrderData");
                            writer.WriteBase64(orderdata, 0, orderdata.Length);
                            writer.WriteEndElement();
                        }
                    }
                    else
                    {
                        // orderdata must be non-null here; it is filled by sendPubKeys, by the
                        // segment upload or by a derived class.
                        writer.WriteStartElement("OrderData");
                        writer.WriteBase64(orderdata, 0, orderdata.Length);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();// end <body>
            }
            else
            {
                writer.WriteElementString("body", string.Empty);
            }
            writer.WriteEndElement(); //end <ebicsRequest Version...> / <ebicsNoPubKeyDigestsRequest...>
            writer.WriteEndDocument();
            writer.Close();
            ebicsRequestXml = sb.ToString().Replace("\"utf-16\"", "\"utf-8\""); // remove windows File header

        }

        /// <summary>
        /// Maps three order types to other codes for the OrderType element only; any other value,
        /// including an empty one, passes through unchanged.
        /// </summary>
        private string GetOrderdetailsOrderType(string origOrderType)
        {
            // OEV
            switch (origOrderType)
            {
                case "ZN1": return "XKC";
                case "ZN2": return "XKD";
                case "ZN7": return "XL1";
                default:
                    break;
            }
            return origOrderType;
        }

        

        /// <summary>
        /// Reads one segment of sourceFile, Zlib-compresses it and AES-encrypts it with
        /// transactionKeyAesAlg, which must already be set because CreateXml calls this before any
        /// new key is created.
        /// </summary>
        private byte[] GetUploadFileOrderData()
        {
            if (string.IsNullOrEmpty(sourceFile))
                throw new Exception("Invalid 'sourceFile' name.");

            FileInfo fInfo = new FileInfo(sourceFile);
            byte[] dataToSend = null;
            using (FileStream fStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read))
            {
                // seek to position
                int offset = (segmentNumber - 1) * segmentSize;
                // A segment starting at or beyond the end of the file throws, so an empty file
                // throws even for segment 1.
                if (offset >= fInfo.Length)
                    throw new Exception("Invalid Segment number. Cannot read behind EOF.");
                int byteCount = segmentSize;
                // The final segment is shorter: for 2,500,000 bytes, segment 3 starts at 2097152
                // and reads 402848 bytes.
                if (offset + byteCount > fInfo.Length)
                    byteCount = Convert.ToInt32(fInfo.Length - offset);

                fStream.Seek(offset, SeekOrigin.Begin);
                // Closing the BinaryReader also closes fStream before the using block ends.
                BinaryReader br = new BinaryReader(fStream, Encoding.Default);
                dataToSend = br.ReadBytes(byteCount);
                br.Close();
            }
            if (dataToSend == null)
                throw new Exception("No 'data to send' found.");

            // compress
            byte[] compressedData = ZlibStream.CompressBuffer(dataToSend);

            // encrypt with aes
            return EncryptStringToBytesAes(compressedData, transactionKeyAesAlg.Key, transactionKeyAesAlg.IV, transactionKeyAesAlg.Padding);

        }

        /// <summary>
        /// Ceiling of file length over segmentSize via (length − 1) / size + 1: 1048576 bytes give
        /// 1, 1048577 bytes give 2, and an empty file gives 1 because −1 / size truncates to 0.
        /// </summary>
        private int GetNumSegments()
        {
            if (string.IsNullOrEmpty(sourceFile))
                throw new Exception("'sourceFile' is NULL or empty.");
            if (!File.Exists(sourceFile))
                throw new FileNotFoundException("GetNumSegments() cannot find file.", "sourceFile");

            FileInfo fInfo = new FileInfo(sourceFile);
            long fLen = fInfo.Length;
            long numSegments = (fLen - 1) / segmentSize;

            return Convert.ToInt32(numSegments + 1);
        }
        /// <summary>
        /// True from the computed segment count onward; reads the file size on every call.
        /// </summary>
        private bool IsLastSegment()
        {
            return (segmentNumber >= GetNumSegments());            
        }

        /// <summary>
        /// Compares against maxSegmentsToReceive, so with its default of 0 every non-negative
        /// segment number counts as last.
        /// </summary>
        private bool IsLastRequestedSegment()
        {
            return (segmentNumber >= maxSegmentsToReceive);
        }

        /// <summary>
        /// Guard over GetDataTransferAnswerParts that requires non-empty signature data.
        /// </summary>
        private void GetDataTransferElementDataForSignatureData(out string encryptionPubKeyDigestB64, out string transactionKeyB64, out string signatureDataB64)
        {
            if (string.IsNullOrEmpty(userSignatureData))
                throw new Exception("'userSignatureData' is NULL or empty.");

            GetDataTransferAnswerParts(userSignatureData, out encryptionPubKeyDigestB64, out transactionKeyB64, out signatureDataB64);
        }

        /// <summary>
        /// Hashes the bank's encryption key, creates and stores a new AES transaction key,
        /// RSA-encrypts that key with the bank key and encrypts the compressed text with it; all
        /// three outputs are Base64.
        /// </summary>
        protected void GetDataTransferAnswerParts(string plainOrderDataText, out string encryptionDigestB64, out string transactionKeyB64, out string orderDataB64)
        {
            string modulusAuth, exponentAuth, versionAuth, modulusCrypt, exponentCrypt, versionCrypt;
            // Only the encryption modulus and exponent are used below.
            config.GetBancsPublicKeys(hostId, out modulusAuth, out exponentAuth, out versionAuth, out modulusCrypt, out exponentCrypt, out versionCrypt);

            // encryption should be done with the public key of the bank
            RSAParameters publicKey = new RSAParameters();
            publicKey.Exponent = Convert.FromBase64String(exponentCrypt);
            publicKey.Modulus = Convert.FromBase64String(modulusCrypt);
            // A single leading zero byte is dropped when it makes the modulus 257 or 129 bytes
            // long, leaving 256 or 128; other lengths are kept as they are.
            if (publicKey.Modulus[0] == 0)
            {
                // take over as it is the bank's signing key if A006, but remove leading 0x00 if length is 256 or 128
                if ((publicKey.Modulus.Length == 257) || (publicKey.Modulus.Length == 129))           
                    publicKey.Modulus = publicKey.Modulus.Skip(1).ToArray();                
            }

            // encryptionPubKeyDigest 
            string modHex = BytesToHexString(publicKey.Modulus).ToLower();
            // Lower-case hex of both values feeds CreateHash, which also strips leading zero
            // characters, so the digest does not depend on a leading zero byte.
            string expHex = BytesToHexString(publicKey.Exponent).ToLower();
            encryptionDigestB64 = CreateHash(expHex, modHex);

            // create 128 bit symmetric transaction key
            transactionKeyAesAlg = new RijndaelManaged();                       
            // IV, padding and key size are set before GenerateKey so the generated key is 16
            // bytes; the same IV and padding are later reused for segment encryption.
            byte[] iv = new byte[16] { 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0 };
            transactionKeyAesAlg.IV = iv;
            transactionKeyAesAlg.Padding = PaddingMode.ISO10126;
            transactionKeyAesAlg.KeySize = 128;
            transactionKeyAesAlg.GenerateKey();
                     
            // rsa encrypt the transaction key
            string signatureAlgorithm;

            // false selects PKCS#1 padding in RsaEncrypt.
            bool padding = false; //true=ESPV
            // and base64 encode
            transactionKeyB64 = Convert.ToBase64String(RsaEncrypt(transactionKeyAesAlg.Key, publicKey, padding, out signatureAlgorithm));

            // compress plain signature data
            byte[] compSignatureData = ZlibStream.CompressString(plainOrderDataText);
            // Output length is the compressed length rounded up to the next 16-byte block, and ISO
            // 10126 adds a full block when the length is already aligned: 20 bytes become 32, 32
            // become 48.
            byte[] encryptedSignatureData = EncryptStringToBytesAes(compSignatureData, transactionKeyAesAlg.Key, transactionKeyAesAlg.IV, transactionKeyAesAlg.Padding);


            // and base64 encode
            orderDataB64 = Convert.ToBase64String(encryptedSignatureData);

          }

        /// <summary>
        /// Hashes the ASCII text "exponent modulus" with SHA-256 after stripping leading '0'
        /// characters; exponent bytes 01 00 01 give hex 010001, trimmed to 10001. The hash is
        /// returned as Base64.
        /// </summary>
        protected string CreateHash(string exponent, string modulus)
        {
            while (exponent[0] == '0') // delete leading zeros
                exponent = exponent.Substring(1);
            while (modulus[0] == '0') // delete leading zeros
                modulus = modulus.Substring(1);

            string modExpSeparated = string.Format("{0} {1}", exponent, modulus);
            byte[] barr = System.Text.Encoding.ASCII.GetBytes(modExpSeparated);
            SHA256 sha = new SHA256Managed();
            return Convert.ToBase64String(sha.ComputeHash(barr));
        }

        /// <summary>
        /// Imports only the public parameters and encrypts with OAEP when mitOaepPadding is true,
        /// otherwise with PKCS#1; signatureAlgorithm reports the provider's value.
        /// </summary>
        private static byte[] RsaEncrypt(byte[] klartext, RSAParameters schluessel, bool mitOaepPadding, out string signatureAlgorithm)
        {

            try
            {
                RSACng rsaRSA = new RSACng();
                rsaRSA.ImportParameters(schluessel);
                rsaRSA.EncryptionPaddingMode = ( mitOaepPadding ? Security.Cryptography.AsymmetricPaddingMode.Oaep : Security.Cryptography.AsymmetricPaddingMode.Pkcs1);
                byte[] encryptedData = rsaRSA.EncryptValue(klartext);
                signatureAlgorithm = rsaRSA.SignatureAlgorithm;
                rsaRSA.Clear();
                return encryptedData;
            }
            catch (Exception exc)
            {
                throw exc;
            }

        }

        /// <summary>
        /// Rejects null or empty input, key and IV, then encrypts the whole array in one pass.
        /// </summary>
        private static byte[] EncryptStringToBytesAes(byte[] plainByteArray, byte[] key, byte[] IV, PaddingMode padding)
        {
            // Check arguments.
            if (plainByteArray == null || plainByteArray.Length <= 0)
                throw new ArgumentNullException("plainByteArray");
            if (key == null || key.Length <= 0)
                throw new ArgumentNullException("Key");
            if (IV == null || IV.Length <= 0)
                throw new ArgumentNullException("Key");
            byte[] encrypted;
            // Create an RijndaelManaged object
            // with the specified key and IV.
            MemoryStream msEncrypt = null;
            CryptoStream csEncrypt = null;
            RijndaelManaged aesAlg = null;
            try
            {
                aesAlg = new RijndaelManaged();
                aesAlg.Key = key;
                aesAlg.IV = IV;
                aesAlg.Padding = padding;

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
                msEncrypt = new MemoryStream();
                // Create the streams used for encryption.
                csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write);

                csEncrypt.Write(plainByteArray, 0, plainByteArray.Length);
                // Without FlushFinalBlock, the padded last block would never reach msEncrypt.
                csEncrypt.FlushFinalBlock();                

                encrypted = msEncrypt.ToArray();


            }
            finally
            {
                // Clean things up.

                // Close the streams.
                if (csEncrypt != null)
                {
                    // Cleanup sits in finally, so streams and the Rijndael object are released
                    // even when encryption throws.
                    csEncrypt.Close();
                }
                if (msEncrypt != null)
                {
                    msEncrypt.Close();
                }
                // Clear the Rijndael.
                if (aesAlg != null)
                {
                    aesAlg.Clear();
                }
            }
            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        /// <summary>
        /// Returns the stored instance itself, not a copy, and throws while the field is still
        /// null.
        /// </summary>
        public RijndaelManaged GetTransactionKey()
        {
            if (transactionKeyAesAlg == null)
                throw new Exception("No transactionkey defined.");

            return transactionKeyAesAlg;
        }
    }
}
