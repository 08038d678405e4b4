/*
 * Checks the client's EBICS messages against a bank played inside the test. The constructor writes
 * a client configuration into a per-test temp directory and registers freshly generated bank X002
 * and E002 public keys as accepted partner keys. Those keys let requests carry the bank's key
 * digests, and their private halves let the test decrypt what the client encrypts and sign the
 * responses it feeds back. Each test builds messages through the client classes, then checks them
 * independently with raw RSA, SHA-256 and the client's own decryptor. Dispose removes the
 * directory afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Ionic.Zlib;
using Xunit;

namespace NorviVo.Tests
{
    /// <summary>
    /// The EBICS messages as ClassEClientJob1 builds and reads them: the X002 AuthSignature, the
    /// upload initialisation and transfer, and a download answered in two bank-signed segments.
    /// The bank's side is made here with the test's own bank keys.
    /// </summary>
    public class MessageTests : IDisposable
    {
        /// <summary>
        /// Used both as the key of the partner-keys row and as the host in every request and
        /// parser, so the two must match for the bank keys to be found.
        /// </summary>
        const string HostId = "CSEBICS";
        /// <summary>
        /// Written as the Algorithm attribute of the EncryptionPubKeyDigest in the fabricated
        /// download response.
        /// </summary>
        const string Sha256 = "http://www.w3.org/2001/04/xmlenc#sha256";
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own directory and keys.
        /// </summary>
        readonly string dir = Host.NewTempDir();
        readonly ClassKeyHandling bankAuth = NewKey(), bankCrypt = NewKey();
        readonly ClassClientConfiguration config;

        public MessageTests()
        {
            config = new ClassClientConfiguration(Path.Combine(dir, "contract.000"));
            config.LoadConfigData();
            // the bank's keys, received by HPB and accepted
            RSAParameters a = bankAuth.GetRsaProvider().ExportParameters(false), c = bankCrypt.GetRsaProvider().ExportParameters(false);
            // Rows.Add is positional, so these values must follow the column order of
            // DataTablePartnerKeys; only public parts are exported here.
            config.dataSetClientConfig.Tables["DataTablePartnerKeys"].Rows.Add(HostId,
                "X002", Convert.ToBase64String(a.Modulus), Convert.ToBase64String(a.Exponent),
                "E002", Convert.ToBase64String(c.Modulus), Convert.ToBase64String(c.Exponent), DateTime.Now, true, null);
        }

        public void Dispose()
        {
            // Recursive, because tests leave the config and their own files in the directory.
            Directory.Delete(dir, true);
        }

        static ClassKeyHandling NewKey()
        {
            var k = new ClassKeyHandling();
            k.CreateRsaKeys();
            return k;
        }

        static XmlDocument Load(string xml)
        {
            // PreserveWhitespace keeps the text exactly as received, so signatures are checked
            // over the same bytes the signer saw and NextSibling is not skipped past whitespace.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            return doc;
        }

        static string Text(XmlDocument doc, string localName)
        {
            // Matching on local-name ignores the H004 default namespace and the ds prefix; the
            // first match in document order wins, and a missing element throws and fails the test.
            return doc.SelectSingleNode("//*[local-name()='" + localName + "']").InnerText;
        }

        /// <summary>The bank's key digest: "exp mod" in lower-case hex without leading zeros, SHA-256.</summary>
        static string Digest(ClassKeyHandling key)
        {
            // Example: exponent bytes 01 00 01 give "010001", trimmed to "10001"; the string
            // "10001 " plus the modulus hex is hashed as ASCII and Base64-encoded.
            RSAParameters p = key.GetRsaProvider().ExportParameters(false);
            // TrimStart works on the whole hex string, so a leading zero nibble is dropped as well
            // as whole zero bytes.
            Func<byte[], string> hex = b => BitConverter.ToString(b).Replace("-", "").ToLower().TrimStart('0');
            return Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(hex(p.Exponent) + " " + hex(p.Modulus))));
        }

        [Fact]
        public void AuthSignatureVerifiesWithTheAuthenticationKeyAndFailsOnceASignedElementChanges()
        {
            string xml;
            new ClassOrderTypeHpbData(HostId, "P", "U", config, "H004").CreateXml(out xml);
            // The request is signed with the client's authentication key; the returned string
            // replaces the unsigned one.
            new ClassXmlSigning(config.keysIni, config.keysHiaAuth, config.keysHiaCryp, "H004").SignHpbRequest(xml, out xml);

            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);
            XmlDocument doc = Load(xml);
            // With whitespace preserved, this also requires AuthSignature to follow the header
            // element with no text in between.
            Assert.Equal("AuthSignature", doc.SelectSingleNode("/*/*[local-name()='header']").NextSibling.LocalName);
            RSAParameters auth = config.keysHiaAuth.GetRsaProvider().ExportParameters(false);
            Assert.True(ClassXmlSigning.VerifyAuthSignature(doc, auth));
            // The same signature checked against the encryption key must fail, so it is bound to
            // the authentication key alone.
            Assert.False(ClassXmlSigning.VerifyAuthSignature(doc, config.keysHiaCryp.GetRsaProvider().ExportParameters(false)));

            // signed as a bank reads it: SignedInfo canonicalised in place, with the default
            // namespace it inherits from the request's root
            byte[] signedInfo = ClassXmlSigning.GetCanonicalBytes((XmlElement)doc.GetElementsByTagName("SignedInfo", "http://www.w3.org/2000/09/xmldsig#")[0]);
            Assert.StartsWith("<ds:SignedInfo xmlns=\"urn:org:ebics:H004\" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">", Encoding.UTF8.GetString(signedInfo));
            // Verifies SignatureValue directly with RSA and SHA-256 over the canonical bytes,
            // without relying on VerifyAuthSignature.
            Assert.True(config.keysHiaAuth.GetRsaProvider().VerifyData(signedInfo, "SHA256", Convert.FromBase64String(Text(doc, "SignatureValue"))));

            // PartnerID sits inside the signed part of the request, so changing it must break the
            // signature.
            doc.SelectSingleNode("//*[local-name()='PartnerID']").InnerText = "Q";
            Assert.False(ClassXmlSigning.VerifyAuthSignature(doc, auth));
        }

        [Fact]
        public void UploadInitialisationCarriesSegmentsKeyAndSignatureAndTheTransferTheFile()
        {
            // About 5000 repeated characters; the test expects this to need one segment
            // (NumSegments 1).
            byte[] content = Encoding.ASCII.GetBytes("<Document>" + new string('x', 5000) + "</Document>");
            string file = Path.Combine(dir, "pain.xml");
            File.WriteAllBytes(file, content);
            const string signature = "<UserSignatureData xmlns=\"http://www.ebics.org/S001\"><OrderSignatureData/></UserSignatureData>";

            // as GenericUpload calls it
            string xml;
            var init = new ClassReqInitialisationData(HostId, "P", "U", "XE2", config, "H004", true, false);
            init.LoadUploadData(file, signature);
            init.CreateXml(out xml);
            // Called after CreateXml because it edits the finished XML string by reference; the
            // test expects the digests directly after OrderDetails.
            init.AddBankPubKeyDigests(ref xml);
            XmlDocument doc = Load(xml);

            Assert.Equal("OZHNN", Text(doc, "OrderAttribute"));
            Assert.Equal("1", Text(doc, "NumSegments"));
            Assert.Equal("BankPubKeyDigests", doc.SelectSingleNode("//*[local-name()='OrderDetails']").NextSibling.LocalName);
            Assert.Equal(Digest(bankAuth), Text(doc, "Authentication"));
            Assert.Equal(Digest(bankCrypt), Text(doc, "Encryption"));
            Assert.Equal(Digest(bankCrypt), Text(doc, "EncryptionPubKeyDigest"));
            // Acting as the bank: the transaction key is recovered with the bank's private E002
            // key and PKCS#1 v1.5 padding (false means no OAEP).
            byte[] key = bankCrypt.GetRsaProvider().Decrypt(Convert.FromBase64String(Text(doc, "TransactionKey")), false);
            Assert.Equal(init.GetTransactionKey().Key, key);
            // The signature data is encrypted with the same transaction key, and the HPB response
            // decryptor is reused here on the bank's side.
            Assert.Equal(signature, Encoding.UTF8.GetString(
                ClassResponseTypeHpbData.DecryptOrderData(key, Convert.FromBase64String(Text(doc, "SignatureData")))));

            var transfer = new ClassReqInitialisationData(HostId, "P", "U", "XE2", config, "H004", true, false);
            // A second instance serves the transfer phase: it takes the transaction id, the
            // initialisation's transaction key and segment number 1.
            transfer.LoadUploadData(file, "TX1", init.GetTransactionKey(), 1);
            transfer.CreateXml(out xml);
            doc = Load(xml);

            Assert.Equal("TX1", Text(doc, "TransactionID"));
            Assert.Equal("Transfer", Text(doc, "TransactionPhase"));
            Assert.Equal("true", doc.SelectSingleNode("//*[local-name()='SegmentNumber']/@lastSegment").Value);
            // The decrypted order data must equal the raw file bytes.
            Assert.Equal(content, ClassResponseTypeHpbData.DecryptOrderData(key, Convert.FromBase64String(Text(doc, "OrderData"))));
        }

        /// <summary>An ebicsResponse of a download as the bank sends it, signed with the bank's X002 key.</summary>
        string Response(string phase, string staticPart, int segment, bool last, string dataPart)
        {
            // staticPart is inserted right after TransactionID; the header and the body ReturnCode
            // are marked authenticate="true".
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><ebicsResponse xmlns=\"urn:org:ebics:H004\" Version=\"H004\" Revision=\"1\">"
                + "<header authenticate=\"true\"><static><TransactionID>0123456789ABCDEF0123456789ABCDEF</TransactionID>" + staticPart + "</static>"
                + "<mutable><TransactionPhase>" + phase + "</TransactionPhase><SegmentNumber lastSegment=\"" + (last ? "true" : "false") + "\">" + segment
                + "</SegmentNumber><ReturnCode>000000</ReturnCode><ReportText>[EBICS_OK] OK</ReportText></mutable></header>"
                + "<body><DataTransfer>" + dataPart + "</DataTransfer><ReturnCode authenticate=\"true\">000000</ReturnCode></body></ebicsResponse>";
            // The client's signing routine is reused with only the bank's authentication key, so
            // the client must verify it against the X002 key in the config.
            new ClassXmlSigning(null, bankAuth, null, "H004").SignHpbRequest(xml, out xml);
            return xml;
        }

        [Fact]
        public void DownloadInTwoSegmentsIsJoinedInOrderFromBankSignedResponses()
        {
            // Gives 400 varied lines, for example i=1 gives 7919 and i=2 gives 15838 - 10007 =
            // 5831.
            string statement = string.Join("\r\n", Enumerable.Range(1, 400).Select(i => ":61:" + (i * 7919 % 10007)));
            byte[] encrypted;
            string keyB64;
            // Built as the bank would: AES-128, a zero IV and ISO 10126 padding, with the key
            // encrypted to the client's E002 public key.
            using (var aes = new RijndaelManaged { KeySize = 128, IV = new byte[16], Padding = PaddingMode.ISO10126 })
            {
                aes.GenerateKey();
                keyB64 = Convert.ToBase64String(config.keysHiaCryp.GetRsaProvider().Encrypt(aes.Key, false));
                // Compressed first, then encrypted, so the parser has to decrypt before it
                // inflates.
                byte[] zipped = ZlibStream.CompressBuffer(Encoding.ASCII.GetBytes(statement));
                encrypted = aes.CreateEncryptor().TransformFinalBlock(zipped, 0, zipped.Length);
            }
            // The ciphertext length is a multiple of 16, so len/2 + 5 is odd and cuts inside a
            // block (length 2000 gives 1005). The parser must therefore join the raw segments
            // before decrypting.
            int half = encrypted.Length / 2 + 5;
            string first = Response("Initialisation", "<NumSegments>2</NumSegments>", 1, false,
                "<DataEncryptionInfo authenticate=\"true\"><EncryptionPubKeyDigest Version=\"E002\" Algorithm=\"" + Sha256 + "\">"
                + Digest(config.keysHiaCryp) + "</EncryptionPubKeyDigest><TransactionKey>" + keyB64 + "</TransactionKey></DataEncryptionInfo>"
                + "<OrderData>" + Convert.ToBase64String(encrypted, 0, half) + "</OrderData>");
            string second = Response("Transfer", "", 2, true,
                "<OrderData>" + Convert.ToBase64String(encrypted, half, encrypted.Length - half) + "</OrderData>");

            // as GenericDownload and DisplayResponseDetail use it
            string rc, report, rcBody, id, phase, data;
            int segments, segment;
            bool last;
            var parser = new ClassResponseTypeDwnldInitialisationData(first, config, HostId, "H004");
            parser.SetTargetFile(Path.Combine(dir, "sta.txt"));
            parser.ParseResponse(ClassResponseTypeDwnldInitialisationData.ExpectedEncoding.defaultEncoding);
            // An empty SignProofString means the response verified; a failure fills it with the
            // signed fragment.
            Assert.Equal("", parser.SignProofString);
            parser.GetResultDetails(out rc, out report, out rcBody, out id, out phase, out segments, out segment, out last, out data);
            // Data stays empty after the first segment, because nothing can be decrypted until the
            // last one arrives.
            Assert.Equal(new object[] { "000000", "000000", "Initialisation", 2, 1, false, "" },
                         new object[] { rc, rcBody, phase, segments, segment, last, data });

            // The same parser is reused, so the transaction key and first half must survive
            // LoadResponseXml for the join to work.
            parser.LoadResponseXml(second);
            parser.ParseResponse(ClassResponseTypeDwnldInitialisationData.ExpectedEncoding.defaultEncoding);
            Assert.Equal("", parser.SignProofString);
            parser.GetResultDetails(out rc, out report, out rcBody, out id, out phase, out segments, out segment, out last, out data);
            Assert.Equal(new object[] { "0123456789ABCDEF0123456789ABCDEF", "Transfer", 2, 2, true },
                         new object[] { id, phase, segments, segment, last });
            Assert.Equal(statement, data);

            // a changed signed element is reported with the signed fragment
            parser.LoadResponseXml(second.Replace("[EBICS_OK] OK", "[EBICS_OK] changed"));
            parser.ParseResponse(ClassResponseTypeDwnldInitialisationData.ExpectedEncoding.defaultEncoding);
            Assert.Contains("[EBICS_OK] changed", parser.SignProofString);
        }
    }
}
