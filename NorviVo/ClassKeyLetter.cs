/*
 * Writes an HTML letter that lists the partner and user IDs, the current time and signature lines,
 * and for each of three key objects the public exponent, the modulus and a SHA-256 digest of them.
 * CreateHtmlLetter lays out the page and calls AppendKey once per key. AppendKey reads the public
 * parameters, HexLines formats bytes for display, and KeyHash builds the digest from the
 * lower-case text that Hex produces. Each key object must already hold a key, because
 * GetRsaProvider returns null until one has been created or loaded.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace NorviVo
{
    /// <summary>
    /// The initialisation letter (HTML) for the bank: exponent, modulus and hash of the user's
    /// public keys A005, X002 and E002
    /// </summary>
    internal class ClassKeyLetter
    {
        private ClassKeyHandling keysIni;
        private ClassKeyHandling keysHiaAuth;
        private ClassKeyHandling keysHiaCryp;

        public ClassKeyLetter(ClassKeyHandling keysIni, ClassKeyHandling keysHiaAuth, ClassKeyHandling keysHiaCryp)
        {
            this.keysIni = keysIni;
            this.keysHiaAuth = keysHiaAuth;
            this.keysHiaCryp = keysHiaCryp;
        }

        public void CreateHtmlLetter(string partnerId, string userId, string htmlFile)
        {
            StringBuilder html = new StringBuilder();
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html><head><meta charset=\"utf-8\"><title>EBICS Initialisierungsbrief</title></head><body>");
            html.AppendLine("<h1>EBICS Initialisierungsbrief</h1>");
            html.AppendLine("<table>");
            // The IDs are the only values that come from outside, so they are the only ones
            // HTML-encoded; every other text is fixed.
            html.AppendFormat("<tr><td>Kunden-ID (Partner ID):</td><td>{0}</td></tr>", WebUtility.HtmlEncode(partnerId)).AppendLine();
            html.AppendFormat("<tr><td>Teilnehmer-ID (User ID):</td><td>{0}</td></tr>", WebUtility.HtmlEncode(userId)).AppendLine();
            html.AppendFormat("<tr><td>Datum:</td><td>{0}</td></tr>", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")).AppendLine();
            html.AppendLine("</table>");

            AppendKey(html, "Öffentlicher Schlüssel für die elektronische Unterschrift", "A005", keysIni);
            AppendKey(html, "Öffentlicher Authentifikationsschlüssel", "X002", keysHiaAuth);
            AppendKey(html, "Öffentlicher Verschlüsselungsschlüssel", "E002", keysHiaCryp);

            html.AppendLine("<p>Ich bestätige hiermit die oben genannten öffentlichen Schlüssel.</p>");
            html.AppendLine("<p><br><br>_________________________________<br>Ort, Datum</p>");
            html.AppendLine("<p><br><br>_________________________________<br>Unterschrift</p>");
            html.AppendLine("</body></html>");

            // Overwrites any existing file; UTF-8 without a byte order mark matches the meta
            // charset written above.
            File.WriteAllText(htmlFile, html.ToString(), new UTF8Encoding(false));
        }

        private static void AppendKey(StringBuilder html, string title, string version, ClassKeyHandling keys)
        {
            RSAParameters pub = keys.GetRsaProvider().ExportParameters(false);
            html.AppendFormat("<h2>{0} ({1})</h2>", title, version).AppendLine();
            // Bit counts are the byte length times eight: a 256-byte modulus shows as 2048 Bit and
            // a three-byte exponent as 24 Bit.
            html.AppendFormat("<h3>Exponent ({0} Bit)</h3>", pub.Exponent.Length * 8).AppendLine();
            html.AppendFormat("<pre>{0}</pre>", HexLines(pub.Exponent)).AppendLine();
            html.AppendFormat("<h3>Modulus ({0} Bit)</h3>", pub.Modulus.Length * 8).AppendLine();
            html.AppendFormat("<pre>{0}</pre>", HexLines(pub.Modulus)).AppendLine();
            html.AppendLine("<h3>Hashwert (SHA-256)</h3>");
            html.AppendFormat("<pre>{0}</pre>", HexLines(KeyHash(pub))).AppendLine();
        }

        // SHA-256 over "<exponent> <modulus>" in lower case hex without leading zeros
        private static byte[] KeyHash(RSAParameters pub)
        {
            // Leading zero digits are cut from each hex string, so exponent bytes 01 00 01 give
            // "010001" and then "10001". The digest depends on this exact text, including the
            // single blank.
            string text = Hex(pub.Exponent).TrimStart('0') + " " + Hex(pub.Modulus).TrimStart('0');
            using (SHA256 sha256 = new SHA256Managed())
            {
                return sha256.ComputeHash(Encoding.ASCII.GetBytes(text));
            }
        }

        private static string Hex(byte[] bytes)
        {
            // BitConverter gives "01-00-01"; removing the dashes and lowering the case gives
            // "010001".
            return BitConverter.ToString(bytes).Replace("-", string.Empty).ToLower();
        }

        // upper case hex with blanks, 16 bytes a line
        private static string HexLines(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("X2"));
                // A line break follows every 16th byte and the last byte, so a 32-byte hash gives
                // two lines of 16 bytes and an empty array gives an empty string.
                sb.Append(i % 16 == 15 || i == bytes.Length - 1 ? "\r\n" : " ");
            }
            return sb.ToString();
        }
    }
}
