using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace NorviVo
{
    /// <summary>
    /// One RSA key pair of the user (INI: A005, HIA: X002 or E002) and the order data of INI and HIA
    /// that carry its public key.
    /// </summary>
    internal class ClassKeyHandling
    {
        private const string XmlnsS001 = "http://www.ebics.org/S001";
        private const string XmlnsDs = "http://www.w3.org/2000/09/xmldsig#";

        private RSACryptoServiceProvider rsa = null;

        /// <summary>
        /// Creates a new key pair (2048 bit)
        /// </summary>
        public void CreateRsaKeys()
        {
            rsa = new RSACryptoServiceProvider(2048);
        }

        /// <summary>
        /// The key pair with its private part, as kept in DataTableMyKeys.Bazooga (base64 of it)
        /// </summary>
        public byte[] GetKeyBlob()
        {
            return rsa.ExportCspBlob(true);
        }

        /// <summary>
        /// Loads the key pair from the base64 text GetKeyBlob gave
        /// </summary>
        public void LoadKeyFromBlob(string base64)
        {
            rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// The key pair: sign, decrypt, export the public parameters
        /// </summary>
        internal RSACryptoServiceProvider GetRsaProvider()
        {
            return rsa;
        }

        /// <summary>
        /// INI order data: SignaturePubKeyOrderData with this object's public key as A005 key
        /// </summary>
        public void CreateXmlSigVersionA005(string partnerId, string userId, out string xml)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriter writer = XmlWriter.Create(sb);
            writer.WriteStartDocument();
            writer.WriteStartElement("SignaturePubKeyOrderData", XmlnsS001);
            writer.WriteAttributeString("xmlns", "ds", null, XmlnsDs);
            writer.WriteStartElement("SignaturePubKeyInfo");
            writer.WriteStartElement("PubKeyValue");
            WriteRsaKeyValue(writer, rsa);
            writer.WriteElementString("TimeStamp", XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local));
            writer.WriteEndElement();
            writer.WriteElementString("SignatureVersion", "A005");
            writer.WriteEndElement();
            writer.WriteElementString("PartnerID", partnerId);
            writer.WriteElementString("UserID", userId);
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();

            xml = sb.ToString().Replace("\"utf-16\"", "\"utf-8\"");
        }

        /// <summary>
        /// HIA order data: HIARequestOrderData with the public key of authKeys as X002 key and
        /// this object's public key as E002 key
        /// </summary>
        public void CreateXmlKeyVersionXandE002(ClassKeyHandling authKeys, string partnerId, string userId, string ebicsXmlns, out string xml)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriter writer = XmlWriter.Create(sb);
            writer.WriteStartDocument();
            writer.WriteStartElement("HIARequestOrderData", ebicsXmlns);
            writer.WriteAttributeString("xmlns", "ds", null, XmlnsDs);
            writer.WriteStartElement("AuthenticationPubKeyInfo");
            writer.WriteStartElement("PubKeyValue");
            WriteRsaKeyValue(writer, authKeys.rsa);
            writer.WriteEndElement();
            writer.WriteElementString("AuthenticationVersion", "X002");
            writer.WriteEndElement();
            writer.WriteStartElement("EncryptionPubKeyInfo");
            writer.WriteStartElement("PubKeyValue");
            WriteRsaKeyValue(writer, rsa);
            writer.WriteEndElement();
            writer.WriteElementString("EncryptionVersion", "E002");
            writer.WriteEndElement();
            writer.WriteElementString("PartnerID", partnerId);
            writer.WriteElementString("UserID", userId);
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Close();

            xml = sb.ToString().Replace("\"utf-16\"", "\"utf-8\"");
        }

        private static void WriteRsaKeyValue(XmlWriter writer, RSACryptoServiceProvider key)
        {
            RSAParameters pub = key.ExportParameters(false);
            writer.WriteStartElement("ds", "RSAKeyValue", XmlnsDs);
            writer.WriteElementString("ds", "Modulus", XmlnsDs, Convert.ToBase64String(pub.Modulus));
            writer.WriteElementString("ds", "Exponent", XmlnsDs, Convert.ToBase64String(pub.Exponent));
            writer.WriteEndElement();
        }
    }
}
