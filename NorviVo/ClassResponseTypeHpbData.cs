/*
 * Turns the bank's HPB response into a stored partner-keys row. ParseResponse unwraps the
 * transaction key with the user's encryption RSA key, passes it with the order data to
 * DecryptOrderData, and reads both public keys and their versions from the decrypted XML. Rows for
 * the same host id are replaced by one new, unaccepted row, and the configuration is saved.
 * theXmlFragment follows the step reached, so after a failure it holds either the raw response or
 * the decrypted order data.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Ionic.Zlib;

namespace NorviVo
{
    /// <summary>
    /// Reads the HPB answer: decrypts the order data (transaction key with the user's E002 key,
    /// AES-128-CBC, zlib), takes the bank's X002 and E002 public keys from it and stores them for
    /// the host, received now and not yet accepted.
    /// </summary>
    class ClassResponseTypeHpbData
    {
        /// <summary>
        /// XML Signature namespace, bound to the ds prefix for the RSAKeyValue elements inside the
        /// order data.
        /// </summary>
        private const string xmlnsDs = "http://www.w3.org/2000/09/xmldsig#";

        /// <summary>
        /// The decrypted order data (the response itself until it is decrypted), shown when
        /// parsing fails.
        /// </summary>
        public string theXmlFragment = string.Empty;

        private string response;
        private ClassClientConfiguration config;
        private string ebicsVersion;

        public ClassResponseTypeHpbData(string response, ClassClientConfiguration config, string ebicsVersion)
        {
            this.response = response;
            this.config = config;
            this.ebicsVersion = ebicsVersion;
        }

        public void ParseResponse()
        {
            // Set before parsing, so a malformed response or a failed decryption still leaves the
            // raw response to show.
            theXmlFragment = response;

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(response);
            XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
            // XPath has no default namespace, so the root's namespace gets the prefix e, and the
            // /e:* step accepts any root name in it.
            nsm.AddNamespace("e", doc.DocumentElement.NamespaceURI);
            string transactionKeyB64 = GetText(doc, nsm, "/e:*/e:body/e:DataTransfer/e:DataEncryptionInfo/e:TransactionKey");
            string orderDataB64 = GetText(doc, nsm, "/e:*/e:body/e:DataTransfer/e:OrderData");

            // The false argument selects PKCS#1 v1.5 padding rather than OAEP for unwrapping the
            // transaction key.
            byte[] transactionKey = config.keysHiaCryp.GetRsaProvider().Decrypt(Convert.FromBase64String(transactionKeyB64), false);
            byte[] orderData = DecryptOrderData(transactionKey, Convert.FromBase64String(orderDataB64));
            theXmlFragment = Encoding.UTF8.GetString(orderData);

            XmlDocument keys = new XmlDocument();
            // Loaded from the bytes rather than the string, so the parser reads the encoding from
            // the document itself.
            keys.Load(new MemoryStream(orderData));
            XmlNamespaceManager kns = new XmlNamespaceManager(keys.NameTable);
            kns.AddNamespace("e", keys.DocumentElement.NamespaceURI);
            kns.AddNamespace("ds", xmlnsDs);
            const string auth = "/e:HPBResponseOrderData/e:AuthenticationPubKeyInfo/";
            const string crypt = "/e:HPBResponseOrderData/e:EncryptionPubKeyInfo/";
            // Joined, auth + rsaKey + "Modulus" gives
            // /e:HPBResponseOrderData/e:AuthenticationPubKeyInfo/e:PubKeyValue/ds:RSAKeyValue/ds:Modulus.
            const string rsaKey = "e:PubKeyValue/ds:RSAKeyValue/ds:";

            // the contract's host id, as GetBancsPublicKeys and AcceptKey look for it
            string bic, protocol, dns, path, hostId, partnerId, userId, version;
            int port, initState;
            // Only hostId is used here. When the contract parameters can't be read, the HostID
            // element of the order data is taken instead.
            if (!config.GetContractParameters(out bic, out protocol, out dns, out path, out port,
                out hostId, out partnerId, out userId, out initState, out version))
            {
                hostId = GetText(keys, kns, "/e:HPBResponseOrderData/e:HostID");
            }

            DataSetClientConfig.DataTablePartnerKeysDataTable table = config.dataSetClientConfig.DataTablePartnerKeys;
            // ToArray takes a snapshot before any Delete, because deleting a row still in Added
            // state removes it from Rows at once, which would disturb the enumeration. Deleting
            // every match keeps one row per host.
            foreach (DataSetClientConfig.DataTablePartnerKeysRow old in table.Where(k => k.HostID == hostId).ToArray())
            {
                old.Delete();
            }
            DataSetClientConfig.DataTablePartnerKeysRow row = table.NewDataTablePartnerKeysRow();
            row.HostID = hostId;
            row.VersionAuth = GetText(keys, kns, auth + "e:AuthenticationVersion");
            row.ModulusAuthB64 = GetText(keys, kns, auth + rsaKey + "Modulus");
            row.ExponentAuthB64 = GetText(keys, kns, auth + rsaKey + "Exponent");
            row.VersionCrypt = GetText(keys, kns, crypt + "e:EncryptionVersion");
            row.ModulusCryptB64 = GetText(keys, kns, crypt + rsaKey + "Modulus");
            row.ExponentCryptB64 = GetText(keys, kns, crypt + rsaKey + "Exponent");
            row.TsReceived = DateTime.Now;
            row.Accepted = false;
            table.AddDataTablePartnerKeysRow(row);
            // Commits the deletions and the addition, so deleted rows leave the table and the new
            // row is Unchanged before saving.
            table.AcceptChanges();

            config.SaveConfigData();
        }

        /// <summary>
        /// Unlike the lookup in the upload parser, a missing element here is an error: the
        /// exception names the XPath. Found text is trimmed.
        /// </summary>
        private static string GetText(XmlDocument doc, XmlNamespaceManager nsm, string xpath)
        {
            XmlNode node = doc.SelectSingleNode(xpath, nsm);
            if (node == null)
            {
                throw new Exception(string.Format("Missing element '{0}'.", xpath));
            }
            return node.InnerText.Trim();
        }

        /// <summary>
        /// E002 order data: AES-128-CBC with a zero IV, then zlib.
        /// </summary>
        internal static byte[] DecryptOrderData(byte[] transactionKey, byte[] encryptedOrderData)
        {
            using (RijndaelManaged aes = new RijndaelManaged())
            {
                aes.Key = transactionKey;
                aes.IV = new byte[16];
                // ISO10126 removal reads only the last byte as the pad length and ignores the
                // pad's other bytes.
                aes.Padding = PaddingMode.ISO10126;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // TransformFinalBlock decrypts the whole buffer in one call. Its output is a
                    // zlib stream, which UncompressBuffer inflates into the order-data XML bytes.
                    return ZlibStream.UncompressBuffer(decryptor.TransformFinalBlock(encryptedOrderData, 0, encryptedOrderData.Length));
                }
            }
        }
    }
}
