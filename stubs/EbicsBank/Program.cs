// Stand-in for the bank's EBICS server (own code, loopback only): answers INI, HIA, H3K, HPB,
// downloads and uploads with real crypto (X002, E002, A005), keeping its keys, users and files in a
// data folder. Usage: mono EbicsBank.exe [port=2534] [dataDir=./ebicsbank-data] [segmentSize=1048576]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Ionic.Zlib;

namespace EbicsBank
{
    class Program
    {
        const string HostId = "CSEBICS";
        const string DsNs = "http://www.w3.org/2000/09/xmldsig#";
        const string Sha256Uri = "http://www.w3.org/2001/04/xmlenc#sha256";
        const string C14nUri = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";

        static readonly Dictionary<string, string> ReportTexts = new Dictionary<string, string>
        {
            { "000000", "[EBICS_OK] OK" },
            { "011000", "[EBICS_DOWNLOAD_POSTPROCESS_DONE] Positive acknowledgement received" },
            { "011001", "[EBICS_DOWNLOAD_POSTPROCESS_SKIPPED] Negative acknowledgement received" },
            { "061001", "[EBICS_AUTHENTICATION_FAILED] Authentication signature error" },
            { "061099", "[EBICS_INTERNAL_ERROR] Internal EBICS error" },
            { "090005", "[EBICS_NO_DOWNLOAD_DATA_AVAILABLE] No download data available" },
            { "091002", "[EBICS_INVALID_USER_OR_USER_STATE] Subscriber unknown or subscriber state inadmissible" },
            { "091011", "[EBICS_INVALID_HOST_ID] The transmitted host ID is not known to the bank" },
            { "091101", "[EBICS_TX_UNKNOWN_TXID] Supplied transaction ID is invalid" },
            { "091104", "[EBICS_TX_SEGMENT_NUMBER_EXCEEDED] Segment number exceeded" },
            { "091301", "[EBICS_SIGNATURE_VERIFICATION_FAILED] Verification of the signature was not successful" },
        };

        class Transaction
        {
            public string Id, PartnerId, UserId, OrderType;
            public bool Upload;
            public string File;                 // download: the file served
            public List<string> Segments;       // download: base64 of each slice of the encrypted data
            public byte[] Key;                  // upload: the client's transaction key
            public string UserSignatureData;    // upload: the decrypted signature document
            public int NumSegments;
            public MemoryStream Data = new MemoryStream();
        }

        /// <summary>The parts of one request every handler needs.</summary>
        class Req
        {
            public XmlDocument Doc;
            public string Root, Ns, Version, Revision;
            public XmlElement Static, Mutable, Body;
            public string Info = string.Empty;   // for the log line
            public string Codes = string.Empty;
        }

        static string dataDir;
        static int segmentSize;
        static RSACryptoServiceProvider bankX002, bankE002;
        static readonly Dictionary<string, Transaction> transactions = new Dictionary<string, Transaction>();

        static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 2534;
            dataDir = Path.GetFullPath(args.Length > 1 ? args[1] : "ebicsbank-data");
            segmentSize = args.Length > 2 ? int.Parse(args[2]) : 1048576;
            Directory.CreateDirectory(dataDir);
            bankX002 = LoadOrCreateKey("bank-x002.xml");
            bankE002 = LoadOrCreateKey("bank-e002.xml");

            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("EbicsBank listening on http://localhost:{0}/ host id {1}, data folder {2}", port, HostId, dataDir);
            while (true)
            {
                Handle(listener.GetContext());
            }
        }

        static RSACryptoServiceProvider LoadOrCreateKey(string fileName)
        {
            string file = Path.Combine(dataDir, fileName);
            var rsa = new RSACryptoServiceProvider(2048);
            if (File.Exists(file))
            {
                rsa.FromXmlString(File.ReadAllText(file));
            }
            else
            {
                File.WriteAllText(file, rsa.ToXmlString(true));
            }
            return rsa;
        }

        static void Handle(HttpListenerContext ctx)
        {
            string answer;
            int status = 200;
            Req r = null;
            try
            {
                string text;
                using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    text = sr.ReadToEnd();
                }
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(text);
                r = new Req { Doc = doc, Root = doc.DocumentElement.LocalName, Ns = doc.DocumentElement.NamespaceURI };
                answer = Dispatch(r);
            }
            catch (Exception e)
            {
                status = 400;
                answer = "Bad request: " + e.Message;
                if (r != null)
                {
                    r.Codes = e.GetType().Name + ": " + e.Message;
                }
            }
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3} -> {4}", DateTime.Now, ctx.Request.HttpMethod,
                r == null ? "(no xml)" : r.Root, r == null ? string.Empty : r.Info, r == null ? answer : r.Codes);
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(answer);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = status == 200 ? "text/xml; charset=utf-8" : "text/plain; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("  answer not sent: " + e.Message);
            }
        }

        static string Dispatch(Req r)
        {
            if (r.Root == "ebicsHEVRequest")
            {
                r.Codes = "000000";
                return "<?xml version=\"1.0\" encoding=\"utf-8\"?><ebicsHEVResponse xmlns=\"http://www.ebics.org/H000\">"
                    + "<SystemReturnCode><ReturnCode>000000</ReturnCode><ReportText>[EBICS_OK] OK</ReportText></SystemReturnCode>"
                    + "<VersionNumber ProtocolVersion=\"H003\">02.40</VersionNumber><VersionNumber ProtocolVersion=\"H004\">02.50</VersionNumber>"
                    + "</ebicsHEVResponse>";
            }
            if (r.Ns != "http://www.ebics.org/H003" && r.Ns != "urn:org:ebics:H004")
            {
                throw new Exception("Unknown namespace '" + r.Ns + "'.");
            }
            r.Version = r.Doc.DocumentElement.GetAttribute("Version");
            r.Revision = r.Doc.DocumentElement.GetAttribute("Revision");
            XmlElement header = Child(r.Doc.DocumentElement, "header");
            r.Static = Child(header, "static");
            r.Mutable = Child(header, "mutable");
            r.Body = Child(r.Doc.DocumentElement, "body");
            bool isEbicsRequest = r.Root == "ebicsRequest";
            string host = Text(r.Static, "HostID");
            r.Info = string.Format("{0} {1}/{2}", Text(r.Static, "OrderType") ?? Text(r.Mutable, "TransactionPhase"),
                Text(r.Static, "PartnerID"), Text(r.Static, "UserID"));
            try
            {
                if (host != HostId)
                {
                    return isEbicsRequest ? Response(r, "091011", "091011", null, 0, "Initialisation", 0, false, string.Empty)
                                          : KeyManagementResponse(r, "091011", "091011", string.Empty);
                }
                switch (r.Root)
                {
                    case "ebicsUnsecuredRequest":
                        return IniHia(r);
                    case "ebicsUnsignedRequest":
                        return H3k(r);
                    case "ebicsNoPubKeyDigestsRequest":
                        return Hpb(r);
                    case "ebicsRequest":
                        return Transact(r);
                    default:
                        throw new Exception("Unknown request '" + r.Root + "'.");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("  " + e);
                return isEbicsRequest ? Response(r, "061099", "061099", null, 0, Text(r.Mutable, "TransactionPhase") ?? "Initialisation", 0, false, string.Empty)
                                      : KeyManagementResponse(r, "061099", "061099", string.Empty);
            }
        }

        // ---------------------------------------------------------------- key management

        static string IniHia(Req r)
        {
            string orderType = Text(r.Static, "OrderType");
            string partnerId = Text(r.Static, "PartnerID"), userId = Text(r.Static, "UserID");
            var orderData = new XmlDocument();
            orderData.LoadXml(Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(Text(r.Body, "OrderData")))));
            Dictionary<string, RSAParameters> user = LoadUser(partnerId, userId);
            // Here the first INI creates the subscriber, and a repeated INI replaces the stored
            // A005 key. In EBICS the bank sets up subscribers beforehand and accepts INI only in a
            // subscriber state that allows it, answering otherwise with 091002.
            if (orderType == "INI")
            {
                user = user ?? new Dictionary<string, RSAParameters>();
                user["A005"] = ReadRsaKeyValue(Find(orderData, "RSAKeyValue"));
            }
            else if (orderType == "HIA")
            {
                // HIA is refused here until an INI has stored the user, while EBICS lets INI and
                // HIA arrive in either order.
                if (user == null)
                {
                    return KeyManagementResponse(r, "091002", "091002", string.Empty);
                }
                user["X002"] = ReadRsaKeyValue(Find(Find(orderData, "AuthenticationPubKeyInfo"), "RSAKeyValue"));
                user["E002"] = ReadRsaKeyValue(Find(Find(orderData, "EncryptionPubKeyInfo"), "RSAKeyValue"));
            }
            else
            {
                throw new Exception("Unknown order type '" + orderType + "' for " + r.Root + ".");
            }
            SaveUser(partnerId, userId, user);
            return KeyManagementResponse(r, "000000", "000000", string.Empty);
        }

        static string H3k(Req r)
        {
            string partnerId = Text(r.Static, "PartnerID"), userId = Text(r.Static, "UserID");
            string orderDataText = Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(Text(r.Body, "OrderData"))));
            var orderData = new XmlDocument();
            orderData.LoadXml(orderDataText);
            var user = new Dictionary<string, RSAParameters>
            {
                { "A005", CertificateKey(Find(orderData, "SignatureCertificateInfo")) },
                { "X002", CertificateKey(Find(orderData, "AuthenticationCertificateInfo")) },
                { "E002", CertificateKey(Find(orderData, "EncryptionCertificateInfo")) }
            };
            // The signature (A005): PKCS#1 v1.5 SHA-256 over the ASCII bytes of the order data text.
            var signatureData = new XmlDocument();
            signatureData.LoadXml(Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(Text(r.Body, "SignatureData")))));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(user["A005"]);
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(orderDataText), new SHA256CryptoServiceProvider(),
                                    Convert.FromBase64String(Text(signatureData, "SignatureValue"))))
                {
                    return KeyManagementResponse(r, "000000", "091301", string.Empty);
                }
            }
            SaveUser(partnerId, userId, user);
            return KeyManagementResponse(r, "000000", "000000", string.Empty);
        }

        static string Hpb(Req r)
        {
            Dictionary<string, RSAParameters> user = LoadUser(Text(r.Static, "PartnerID"), Text(r.Static, "UserID"));
            // Here HPB is answered as soon as X002 and E002 are on file. In EBICS the bank first
            // checks the initialisation letters and only then lets the subscriber work.
            if (user == null || !user.ContainsKey("X002") || !user.ContainsKey("E002"))
            {
                return KeyManagementResponse(r, "091002", "091002", string.Empty);
            }
            if (!VerifyAuthSignature(r.Doc, user["X002"]))
            {
                return KeyManagementResponse(r, "061001", "061001", string.Empty);
            }
            string hpb = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<HPBResponseOrderData xmlns=\"" + r.Ns + "\" xmlns:ds=\"" + DsNs + "\">"
                + "<AuthenticationPubKeyInfo><PubKeyValue>" + RsaKeyValue(bankX002.ExportParameters(false)) + "</PubKeyValue>"
                + "<AuthenticationVersion>X002</AuthenticationVersion></AuthenticationPubKeyInfo>"
                + "<EncryptionPubKeyInfo><PubKeyValue>" + RsaKeyValue(bankE002.ExportParameters(false)) + "</PubKeyValue>"
                + "<EncryptionVersion>E002</EncryptionVersion></EncryptionPubKeyInfo>"
                + "<HostID>" + HostId + "</HostID></HPBResponseOrderData>";
            byte[] key = NewTransactionKey();
            string dataTransfer = "<DataTransfer>" + DataEncryptionInfo(user["E002"], key) + "<OrderData>"
                + Convert.ToBase64String(Aes(key, ZlibStream.CompressString(hpb), true)) + "</OrderData></DataTransfer>";
            return KeyManagementResponse(r, "000000", "000000", dataTransfer);
        }

        // ---------------------------------------------------------------- transactions

        static string Transact(Req r)
        {
            string phase = Text(r.Mutable, "TransactionPhase");
            Dictionary<string, RSAParameters> user;
            if (phase == "Initialisation")
            {
                user = LoadUser(Text(r.Static, "PartnerID"), Text(r.Static, "UserID"));
                if (user == null || !user.ContainsKey("X002") || !user.ContainsKey("E002"))
                {
                    return Response(r, "091002", "091002", null, 0, phase, 0, false, string.Empty);
                }
                if (!VerifyAuthSignature(r.Doc, user["X002"]))
                {
                    return Response(r, "061001", "061001", null, 0, phase, 0, false, string.Empty);
                }
                return Find(r.Body, "SignatureData") != null ? UploadInitialisation(r) : DownloadInitialisation(r, user);
            }

            string id = Text(r.Static, "TransactionID") ?? string.Empty;
            Transaction t;
            r.Info = phase + " " + id;
            if (!transactions.TryGetValue(id, out t))
            {
                return Response(r, "091101", "091101", null, 0, phase, 0, false, string.Empty);
            }
            user = LoadUser(t.PartnerId, t.UserId);
            r.Info = string.Format("{0} {1} {2}/{3} {4}", t.OrderType, phase, t.PartnerId, t.UserId, id);
            if (user == null || !user.ContainsKey("X002") || !VerifyAuthSignature(r.Doc, user["X002"]))
            {
                return Response(r, "061001", "061001", null, 0, phase, 0, false, string.Empty);
            }
            if (phase == "Transfer")
            {
                return t.Upload ? UploadTransfer(r, t, user) : DownloadTransfer(r, t);
            }
            if (phase == "Receipt" && !t.Upload)
            {
                return Receipt(r, t);
            }
            throw new Exception("Unexpected transaction phase '" + phase + "'.");
        }

        static string DownloadInitialisation(Req r, Dictionary<string, RSAParameters> user)
        {
            string orderType = Text(r.Static, "OrderType");
            string dir = Path.Combine(dataDir, "download", orderType);
            // The oldest file of the order type is served, and any order parameters are ignored.
            // EBICS download requests can ask for a date range, which this stub never reads.
            FileInfo file = Directory.Exists(dir)
                ? new DirectoryInfo(dir).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal).FirstOrDefault()
                : null;
            if (file == null)
            {
                return Response(r, "000000", "090005", null, 0, "Initialisation", 0, false, string.Empty);
            }
            byte[] key = NewTransactionKey();
            byte[] encrypted = Aes(key, ZlibStream.CompressBuffer(File.ReadAllBytes(file.FullName)), true);
            var t = new Transaction
            {
                Id = NewTransactionId(),
                PartnerId = Text(r.Static, "PartnerID"),
                UserId = Text(r.Static, "UserID"),
                OrderType = orderType,
                File = file.FullName,
                Segments = new List<string>()
            };
            for (int offset = 0; offset < encrypted.Length; offset += segmentSize)
            {
                t.Segments.Add(Convert.ToBase64String(encrypted, offset, Math.Min(segmentSize, encrypted.Length - offset)));
            }
            t.NumSegments = t.Segments.Count;
            transactions[t.Id] = t;
            r.Info += " " + file.Name + " " + t.Id;
            string dataTransfer = "<DataTransfer>" + DataEncryptionInfo(user["E002"], key)
                + "<OrderData>" + t.Segments[0] + "</OrderData></DataTransfer>";
            return Response(r, "000000", "000000", t.Id, t.NumSegments, "Initialisation", 1, t.NumSegments == 1, dataTransfer);
        }

        static string DownloadTransfer(Req r, Transaction t)
        {
            int n = int.Parse(Text(r.Mutable, "SegmentNumber"));
            if (n < 1 || n > t.NumSegments)
            {
                return Response(r, "091104", "091104", null, 0, "Transfer", 0, false, string.Empty);
            }
            return Response(r, "000000", "000000", t.Id, 0, "Transfer", n, n == t.NumSegments,
                            "<DataTransfer><OrderData>" + t.Segments[n - 1] + "</OrderData></DataTransfer>");
        }

        static string Receipt(Req r, Transaction t)
        {
            transactions.Remove(t.Id);
            if (Text(r.Body, "ReceiptCode") != "0")
            {
                return Response(r, "011001", "000000", t.Id, 0, "Receipt", 0, false, string.Empty);
            }
            // Served once: after the positive receipt the file moves out of the download folder.
            string servedDir = Path.Combine(dataDir, "served", t.OrderType);
            Directory.CreateDirectory(servedDir);
            string target = Path.Combine(servedDir, Path.GetFileName(t.File));
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            if (File.Exists(t.File))
            {
                File.Move(t.File, target);
            }
            return Response(r, "011000", "000000", t.Id, 0, "Receipt", 0, false, string.Empty);
        }

        static string UploadInitialisation(Req r)
        {
            XmlElement encryptionInfo = Find(r.Body, "DataEncryptionInfo");
            byte[] key = bankE002.Decrypt(Convert.FromBase64String(Text(encryptionInfo, "TransactionKey")), false);
            byte[] signatureData = Aes(key, Convert.FromBase64String(Text(r.Body, "SignatureData")), false);
            var t = new Transaction
            {
                Id = NewTransactionId(),
                PartnerId = Text(r.Static, "PartnerID"),
                UserId = Text(r.Static, "UserID"),
                OrderType = Text(r.Static, "OrderType"),
                Upload = true,
                Key = key,
                UserSignatureData = Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(signatureData)),
                NumSegments = int.Parse(Text(r.Static, "NumSegments") ?? "1")
            };
            transactions[t.Id] = t;
            r.Info += " " + t.Id;
            return Response(r, "000000", "000000", t.Id, 0, "Initialisation", 0, false, string.Empty);
        }

        static string UploadTransfer(Req r, Transaction t, Dictionary<string, RSAParameters> user)
        {
            XmlElement segmentNumber = Find(r.Mutable, "SegmentNumber");
            int n = int.Parse(segmentNumber.InnerText.Trim());
            byte[] segment = ZlibStream.UncompressBuffer(Aes(t.Key, Convert.FromBase64String(Text(r.Body, "OrderData")), false));
            t.Data.Write(segment, 0, segment.Length);
            if (segmentNumber.GetAttribute("lastSegment") != "true" && n < t.NumSegments)
            {
                return Response(r, "000000", "000000", t.Id, 0, "Transfer", 0, false, string.Empty);
            }
            transactions.Remove(t.Id);
            byte[] data = t.Data.ToArray();
            // A005: PKCS#1 v1.5 with SHA-256 over the whole order data, checked with the user's INI key.
            var signature = new XmlDocument();
            signature.LoadXml(t.UserSignatureData);
            bool verified = false;
            // Only the uploader's own A005 signature is checked. An EBICS bank also checks whether
            // the user is authorised for the order type (090003 otherwise), which this stub does
            // not.
            if (user.ContainsKey("A005"))
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(user["A005"]);
                    verified = rsa.VerifyData(data, "SHA256", Convert.FromBase64String(Text(signature, "SignatureValue")));
                }
            }
            if (!verified)
            {
                return Response(r, "000000", "091301", t.Id, 0, "Transfer", 0, false, string.Empty);
            }
            string dir = Path.Combine(dataDir, "upload", t.OrderType);
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + t.Id + ".dat");
            File.WriteAllBytes(file, data);
            r.Info += " -> " + file;
            return Response(r, "000000", "000000", t.Id, 0, "Transfer", 0, false, string.Empty);
        }

        // ---------------------------------------------------------------- responses

        static string KeyManagementResponse(Req r, string headerCode, string bodyCode, string dataTransfer)
        {
            r.Codes = headerCode + "/" + bodyCode;
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<ebicsKeyManagementResponse xmlns=\"" + r.Ns + "\" xmlns:ds=\"" + DsNs + "\" Version=\"" + r.Version + "\" Revision=\"" + r.Revision + "\">"
                + "<header authenticate=\"true\"><static/><mutable><ReturnCode>" + headerCode + "</ReturnCode>"
                + "<ReportText>" + ReportTexts[headerCode] + "</ReportText></mutable></header>"
                + "<body>" + dataTransfer + "<ReturnCode authenticate=\"true\">" + bodyCode + "</ReturnCode></body>"
                + "</ebicsKeyManagementResponse>";
        }

        /// <summary>An ebicsResponse signed with the bank's X002 key.</summary>
        static string Response(Req r, string headerCode, string bodyCode, string transactionId, int numSegments,
                               string phase, int segmentNumber, bool lastSegment, string dataTransfer)
        {
            r.Codes = headerCode + "/" + bodyCode + (transactionId == null ? string.Empty : " " + transactionId)
                + (segmentNumber > 0 ? " segment " + segmentNumber + (lastSegment ? " (last)" : string.Empty) : string.Empty);
            string head = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<ebicsResponse xmlns=\"" + r.Ns + "\" xmlns:ds=\"" + DsNs + "\" Version=\"" + r.Version + "\" Revision=\"" + r.Revision + "\">"
                + "<header authenticate=\"true\"><static>"
                + (transactionId == null ? string.Empty : "<TransactionID>" + transactionId + "</TransactionID>")
                + (numSegments > 0 ? "<NumSegments>" + numSegments + "</NumSegments>" : string.Empty)
                + "</static><mutable><TransactionPhase>" + phase + "</TransactionPhase>"
                + (segmentNumber > 0 ? "<SegmentNumber lastSegment=\"" + (lastSegment ? "true" : "false") + "\">" + segmentNumber + "</SegmentNumber>" : string.Empty)
                + "<ReturnCode>" + headerCode + "</ReturnCode><ReportText>" + ReportTexts[headerCode] + "</ReportText></mutable></header>";
            string tail = "<body>" + dataTransfer + "<ReturnCode authenticate=\"true\">" + bodyCode + "</ReturnCode></body></ebicsResponse>";

            var unsigned = new XmlDocument { PreserveWhitespace = true };
            unsigned.LoadXml(head + tail);
            string authSignature = "<AuthSignature><ds:SignedInfo>"
                + "<ds:CanonicalizationMethod Algorithm=\"" + C14nUri + "\"/>"
                + "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256\"/>"
                + "<ds:Reference URI=\"#xpointer(//*[@authenticate='true'])\"><ds:Transforms><ds:Transform Algorithm=\"" + C14nUri + "\"/></ds:Transforms>"
                + "<ds:DigestMethod Algorithm=\"" + Sha256Uri + "\"/><ds:DigestValue>" + Convert.ToBase64String(AuthDigest(unsigned)) + "</ds:DigestValue>"
                + "</ds:Reference></ds:SignedInfo><ds:SignatureValue></ds:SignatureValue></AuthSignature>";
            var signed = new XmlDocument { PreserveWhitespace = true };
            signed.LoadXml(head + authSignature + tail);
            XmlElement auth = Child(signed.DocumentElement, "AuthSignature");
            Find(auth, "SignatureValue").InnerText = Convert.ToBase64String(bankX002.SignData(Canonical(Find(auth, "SignedInfo")), "SHA256"));
            return signed.OuterXml;
        }

        static string DataEncryptionInfo(RSAParameters userE002, byte[] transactionKey)
        {
            byte[] encryptedKey;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(userE002);
                encryptedKey = rsa.Encrypt(transactionKey, false);
            }
            return "<DataEncryptionInfo authenticate=\"true\"><EncryptionPubKeyDigest Version=\"E002\" Algorithm=\"" + Sha256Uri + "\">"
                + KeyDigest(userE002) + "</EncryptionPubKeyDigest><TransactionKey>" + Convert.ToBase64String(encryptedKey) + "</TransactionKey></DataEncryptionInfo>";
        }

        // ---------------------------------------------------------------- X002 AuthSignature

        static bool VerifyAuthSignature(XmlDocument doc, RSAParameters x002)
        {
            XmlElement auth = Child(doc.DocumentElement, "AuthSignature");
            XmlElement signedInfo = auth == null ? null : Find(auth, "SignedInfo");
            if (signedInfo == null || Text(signedInfo, "DigestValue") != Convert.ToBase64String(AuthDigest(doc)))
            {
                return false;
            }
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(x002);
                return rsa.VerifyData(Canonical(signedInfo), "SHA256", Convert.FromBase64String(Text(auth, "SignatureValue")));
            }
        }

        /// <summary>SHA-256 over the canonical bytes of every element marked authenticate="true", in document order.</summary>
        static byte[] AuthDigest(XmlDocument doc)
        {
            var all = new MemoryStream();
            foreach (XmlElement e in doc.SelectNodes("//*[@authenticate='true']"))
            {
                byte[] bytes = Canonical(e);
                all.Write(bytes, 0, bytes.Length);
            }
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(all.ToArray());
            }
        }

        /// <summary>Inclusive C14N of one element in place, with the namespaces it inherits.</summary>
        static byte[] Canonical(XmlElement e)
        {
            var t = new XmlDsigC14NTransform(false);
            t.LoadInput(e.SelectNodes("descendant-or-self::node()|descendant-or-self::*/@*"));
            return ((MemoryStream)t.GetOutput(typeof(Stream))).ToArray();
        }

        // ---------------------------------------------------------------- E002, keys, users

        static byte[] NewTransactionKey()
        {
            byte[] key = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(key);
            }
            return key;
        }

        static string NewTransactionId()
        {
            byte[] id = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(id);
            }
            return BitConverter.ToString(id).Replace("-", string.Empty);
        }

        /// <summary>AES-128-CBC with an all-zero IV and ISO 10126 padding.</summary>
        static byte[] Aes(byte[] key, byte[] data, bool encrypt)
        {
            using (var aes = new RijndaelManaged { KeySize = 128, BlockSize = 128, Mode = CipherMode.CBC, Padding = PaddingMode.ISO10126 })
            {
                aes.Key = key;
                aes.IV = new byte[16];
                using (ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    return t.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }

        /// <summary>SHA-256 of "&lt;exponent hex&gt; &lt;modulus hex&gt;" (lower case, leading zeros stripped), base64.</summary>
        static string KeyDigest(RSAParameters key)
        {
            string text = Hex(key.Exponent).TrimStart('0') + " " + Hex(key.Modulus).TrimStart('0');
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(text)));
            }
        }

        static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
        }

        static string RsaKeyValue(RSAParameters key)
        {
            return "<ds:RSAKeyValue><ds:Modulus>" + Convert.ToBase64String(key.Modulus) + "</ds:Modulus><ds:Exponent>"
                + Convert.ToBase64String(key.Exponent) + "</ds:Exponent></ds:RSAKeyValue>";
        }

        static RSAParameters ReadRsaKeyValue(XmlElement keyValue)
        {
            return new RSAParameters
            {
                Modulus = Convert.FromBase64String(Text(keyValue, "Modulus")).SkipWhile(b => b == 0).ToArray(),
                Exponent = Convert.FromBase64String(Text(keyValue, "Exponent"))
            };
        }

        static RSAParameters CertificateKey(XmlElement certificateInfo)
        {
            var certificate = new X509Certificate2(Convert.FromBase64String(Text(certificateInfo, "X509Certificate")));
            return ((RSA)certificate.PublicKey.Key).ExportParameters(false);
        }

        static string UserFile(string partnerId, string userId)
        {
            Func<string, string> safe = s => new string((s ?? string.Empty).Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
            return Path.Combine(dataDir, "users", safe(partnerId) + "." + safe(userId) + ".xml");
        }

        /// <summary>The user's public keys by version (A005, X002, E002), or null for an unknown user.</summary>
        static Dictionary<string, RSAParameters> LoadUser(string partnerId, string userId)
        {
            string file = UserFile(partnerId, userId);
            if (!File.Exists(file))
            {
                return null;
            }
            var doc = new XmlDocument();
            doc.Load(file);
            var keys = new Dictionary<string, RSAParameters>();
            foreach (XmlElement k in doc.DocumentElement.SelectNodes("Key"))
            {
                keys[k.GetAttribute("Version")] = new RSAParameters
                {
                    Modulus = Convert.FromBase64String(k.GetAttribute("Modulus")),
                    Exponent = Convert.FromBase64String(k.GetAttribute("Exponent"))
                };
            }
            return keys;
        }

        static void SaveUser(string partnerId, string userId, Dictionary<string, RSAParameters> keys)
        {
            string file = UserFile(partnerId, userId);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement("User");
            root.SetAttribute("PartnerID", partnerId);
            root.SetAttribute("UserID", userId);
            doc.AppendChild(root);
            foreach (var k in keys.OrderBy(k => k.Key))
            {
                XmlElement e = doc.CreateElement("Key");
                e.SetAttribute("Version", k.Key);
                e.SetAttribute("Modulus", Convert.ToBase64String(k.Value.Modulus));
                e.SetAttribute("Exponent", Convert.ToBase64String(k.Value.Exponent));
                root.AppendChild(e);
            }
            doc.Save(file);
        }

        // ---------------------------------------------------------------- XML helpers

        static XmlElement Child(XmlNode parent, string localName)
        {
            return parent == null ? null : parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == localName);
        }

        static XmlElement Find(XmlNode parent, string localName)
        {
            return parent == null ? null : (XmlElement)parent.SelectSingleNode(".//*[local-name()='" + localName + "']");
        }

        static string Text(XmlNode parent, string localName)
        {
            XmlElement e = Find(parent, localName);
            return e == null ? null : e.InnerText.Trim();
        }
    }
}
