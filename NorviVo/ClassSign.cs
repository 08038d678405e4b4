/*
 * Builds the XML text of a UserSignatureData document holding one order signature's version,
 * base64 value, partner id and user id.
 */
using System.Text;
using System.Xml;

namespace NorviVo
{
    /// <summary>
    /// Wraps a user's signature in the UserSignatureData document (namespace S001)
    /// </summary>
    internal class ClassSign
    {
        private const string XmlnsS001 = "http://www.ebics.org/S001";

        public ClassSign(ClassKeyHandling keysIni, ClassKeyHandling keysHiaAuth, ClassKeyHandling keysHiaCryp)
        {
        }

        /// <summary>
        /// UserSignatureData with one OrderSignatureData
        /// </summary>
        /// <param name="signatureVersion">e.g. "A005"</param>
        /// <param name="signatureB64">The signature value (base64)</param>
        public string CreateSignatureDataDocument(string signatureVersion, string signatureB64, string partnerId, string userId)
        {
            StringBuilder sb = new StringBuilder();
            // The writer fills the StringBuilder, and Close at the end flushes it; calling
            // ToString before that could return partial text.
            XmlWriter writer = XmlWriter.Create(sb);
            writer.WriteStartDocument();
            writer.WriteStartElement("UserSignatureData", XmlnsS001);
            // Child elements get no namespace argument, so no xmlns is written and they fall under
            // the root's S001 default namespace.
            writer.WriteStartElement("OrderSignatureData");
            writer.WriteElementString("SignatureVersion", signatureVersion);
            writer.WriteElementString("SignatureValue", signatureB64);
            writer.WriteElementString("PartnerID", partnerId);
            writer.WriteElementString("UserID", userId);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();

            // A writer over a StringBuilder declares utf-16. The replace makes the declaration
            // read utf-8, while the returned value is still a .NET string.
            return sb.ToString().Replace("\"utf-16\"", "\"utf-8\"");
        }
    }
}
