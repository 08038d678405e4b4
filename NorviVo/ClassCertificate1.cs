using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace NorviVo
{
    /// <summary>
    /// The user's certificate (H3K): a public certificate file (.cer) or a private key file
    /// (.p12 / .pfx, opened with the password given by SetPassword). Loaded at first use.
    /// </summary>
    internal class ClassCertificate1
    {
        private const string XmlnsDs = "http://www.w3.org/2000/09/xmldsig#";

        private string certificateFile;
        private string password = null;
        private X509Certificate2 certificate = null;

        public ClassCertificate1(string certificateFile)
        {
            this.certificateFile = certificateFile;
        }

        public void SetPassword(string pwd)
        {
            password = pwd;
        }

        internal X509Certificate2 GetCertificate()
        {
            if (certificate == null)
            {
                certificate = new X509Certificate2(certificateFile, password, X509KeyStorageFlags.Exportable);
            }
            return certificate;
        }

        /// <summary>
        /// The private key of a .p12 / .pfx file as RSACryptoServiceProvider
        /// </summary>
        public AsymmetricAlgorithm GetPrivateKey()
        {
            X509Certificate2 cert = GetCertificate();
            if (!cert.HasPrivateKey)
            {
                throw new CryptographicException(string.Format("No private key in '{0}'.", certificateFile));
            }
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(((RSA)cert.PrivateKey).ExportParameters(true));
            return rsa;
        }

        /// <summary>
        /// The private key in the form DataTableMyKeys.Bazooga holds (base64 of the CSP blob)
        /// </summary>
        public string GetBazoogaString()
        {
            return Convert.ToBase64String(((RSACryptoServiceProvider)GetPrivateKey()).ExportCspBlob(true));
        }

        /// <summary>
        /// Writes ds:X509Data (issuer, serial number, certificate)
        /// </summary>
        public void GetCertificateInfo(ref XmlWriter writer)
        {
            X509Certificate2 cert = GetCertificate();
            writer.WriteStartElement("ds", "X509Data", XmlnsDs);
            writer.WriteStartElement("ds", "X509IssuerSerial", XmlnsDs);
            writer.WriteElementString("ds", "X509IssuerName", XmlnsDs, cert.Issuer);
            writer.WriteElementString("ds", "X509SerialNumber", XmlnsDs, HexToDecimal(cert.SerialNumber));
            writer.WriteEndElement();
            writer.WriteElementString("ds", "X509Certificate", XmlnsDs, Convert.ToBase64String(cert.RawData));
            writer.WriteEndElement();
        }

        // X509SerialNumber is an xs:integer; SerialNumber gives the hex digits
        private static string HexToDecimal(string hex)
        {
            string dec = "0";
            foreach (char c in hex)
            {
                int carry = Convert.ToInt32(c.ToString(), 16);
                char[] digits = dec.ToCharArray();
                for (int i = digits.Length - 1; i >= 0; i--)
                {
                    int d = (digits[i] - '0') * 16 + carry;
                    digits[i] = (char)('0' + d % 10);
                    carry = d / 10;
                }
                dec = (carry > 0 ? carry.ToString() : string.Empty) + new string(digits);
            }
            return dec.TrimStart('0').Length == 0 ? "0" : dec.TrimStart('0');
        }
    }
}
