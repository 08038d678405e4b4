using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace NorviVo
{
    /// <summary>
    /// X002 authentication signature (AuthSignature) of EBICS messages: SHA-256 digest over the
    /// canonical text of every element marked authenticate="true", SignedInfo signed RSA-SHA256.
    /// The same rule checks the bank's responses (VerifyAuthSignature).
    /// </summary>
    class ClassXmlSigning
    {
        private const string xmlnsDs = "http://www.w3.org/2000/09/xmldsig#";
        private const string c14nAlgorithm = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
        private const string signatureAlgorithm = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        private const string digestAlgorithm = "http://www.w3.org/2001/04/xmlenc#sha256";
        private const string referenceUri = "#xpointer(//*[@authenticate='true'])";

        private ClassKeyHandling keysIni;
        private ClassKeyHandling keysHiaAuth;
        private ClassKeyHandling keysHiaCryp;
        private string ebicsVersion;

        public ClassXmlSigning(ClassKeyHandling keysIni, ClassKeyHandling keysHiaAuth, ClassKeyHandling keysHiaCryp, string ebicsVersion)
        {
            this.keysIni = keysIni;
            this.keysHiaAuth = keysHiaAuth;
            this.keysHiaCryp = keysHiaCryp;
            this.ebicsVersion = ebicsVersion;
        }

        /// <summary>
        /// Inserts the AuthSignature, made with the authentication key (X002), right after the
        /// header. Used for HPB and every request of a download or upload transaction.
        /// </summary>
        public void SignHpbRequest(string xml, out string signedXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;

            byte[] digest;
            using (SHA256 sha = SHA256.Create())
            {
                digest = sha.ComputeHash(GetAuthenticatedBytes(doc));
            }

            XmlElement authSignature = doc.CreateElement("AuthSignature", root.NamespaceURI);
            XmlElement signedInfo = AppendDs(authSignature, "SignedInfo");
            AppendDs(signedInfo, "CanonicalizationMethod").SetAttribute("Algorithm", c14nAlgorithm);
            AppendDs(signedInfo, "SignatureMethod").SetAttribute("Algorithm", signatureAlgorithm);
            XmlElement reference = AppendDs(signedInfo, "Reference");
            reference.SetAttribute("URI", referenceUri);
            AppendDs(AppendDs(reference, "Transforms"), "Transform").SetAttribute("Algorithm", c14nAlgorithm);
            AppendDs(reference, "DigestMethod").SetAttribute("Algorithm", digestAlgorithm);
            AppendDs(reference, "DigestValue").InnerText = Convert.ToBase64String(digest);

            XmlNode header = root.SelectSingleNode("*[local-name()='header']");
            root.InsertAfter(authSignature, header);

            byte[] signature = keysHiaAuth.GetRsaProvider().SignData(GetCanonicalBytes(signedInfo), "SHA256");
            AppendDs(authSignature, "SignatureValue").InnerText = Convert.ToBase64String(signature);

            signedXml = doc.OuterXml;
        }

        private static XmlElement AppendDs(XmlElement parent, string localName)
        {
            XmlElement element = parent.OwnerDocument.CreateElement("ds", localName, xmlnsDs);
            parent.AppendChild(element);
            return element;
        }

        /// <summary>
        /// Inclusive C14N of one element in place, as a subset of its own document, so that it
        /// keeps the namespace declarations it inherits from its ancestors.
        /// </summary>
        internal static byte[] GetCanonicalBytes(XmlElement element)
        {
            XmlDsigC14NTransform transform = new XmlDsigC14NTransform(false);
            transform.LoadInput(element.SelectNodes("descendant-or-self::node()|descendant-or-self::*/@*"));
            return ((MemoryStream)transform.GetOutput(typeof(Stream))).ToArray();
        }

        /// <summary>
        /// Canonical bytes of every element marked authenticate="true", joined in document order.
        /// </summary>
        internal static byte[] GetAuthenticatedBytes(XmlDocument doc)
        {
            MemoryStream joined = new MemoryStream();
            foreach (XmlElement element in doc.SelectNodes("//*[@authenticate='true']"))
            {
                byte[] bytes = GetCanonicalBytes(element);
                joined.Write(bytes, 0, bytes.Length);
            }
            return joined.ToArray();
        }

        /// <summary>
        /// True when the AuthSignature's digest matches the authenticated elements and its
        /// SignatureValue verifies with the sender's X002 public key.
        /// </summary>
        internal static bool VerifyAuthSignature(XmlDocument doc, RSAParameters senderAuthKey)
        {
            XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("ds", xmlnsDs);
            XmlElement signedInfo = (XmlElement)doc.SelectSingleNode("/*/*[local-name()='AuthSignature']/ds:SignedInfo", nsm);
            XmlNode signatureValue = doc.SelectSingleNode("/*/*[local-name()='AuthSignature']/ds:SignatureValue", nsm);
            if (signedInfo == null || signatureValue == null)
            {
                return false;
            }
            XmlNode digestValue = signedInfo.SelectSingleNode("ds:Reference/ds:DigestValue", nsm);
            if (digestValue == null)
            {
                return false;
            }

            byte[] digest;
            using (SHA256 sha = SHA256.Create())
            {
                digest = sha.ComputeHash(GetAuthenticatedBytes(doc));
            }
            if (Convert.ToBase64String(digest) != digestValue.InnerText.Trim())
            {
                return false;
            }

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(senderAuthKey);
                return rsa.VerifyData(GetCanonicalBytes(signedInfo), "SHA256", Convert.FromBase64String(signatureValue.InnerText.Trim()));
            }
        }
    }
}
