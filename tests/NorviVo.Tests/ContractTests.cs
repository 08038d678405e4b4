/*
 * Exercises ClassClientConfiguration against a contract file in a fresh temp folder. NewContract
 * saves institute data, and Reload reads it back through a new instance. The tests then compare
 * keys, contract parameters, order IDs and init state across that round trip. Other tests pass the
 * reloaded keys to the INI and HIA order-data builders and to the key letter, then check that the
 * produced XML or HTML names the same public keys, either by modulus or by hash. Helpers unpack
 * the base64, zlib-compressed order data and recompute the key hash the bank's rule expects.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace NorviVo.Tests
{
    /// <summary>
    /// The contract file and the user's keys, through ClassClientConfiguration as the contract
    /// dialog and the EBICS jobs use it.
    /// </summary>
    public class ContractTests
    {
        static ClassClientConfiguration NewContract(out string name)
        {
            // This is the base name: the saved contract appears as name + ".xml", which the first
            // test reads directly.
            name = Path.Combine(Host.NewTempDir(), "SELLAZA.Ebics.001");
            var config = new ClassClientConfiguration(name);
            config.LoadConfigData();
            // The host is given as "LocalHost" and the path has a trailing space. The expectations
            // below ("localhost", "/EBICS.aspx") show that saving lower-cases the host and trims
            // the path.
            config.SaveDataTableInstitute("TESTCHZZ", "http", "LocalHost", "/EBICS.aspx ", 2534, "CSEBICS", "PARTNER1", "USER1", "Testbank", "Zürich", "H004");
            return config;
        }

        static ClassClientConfiguration Reload(string name)
        {
            var config = new ClassClientConfiguration(name);
            config.LoadConfigData();
            return config;
        }

        static string Modulus(ClassKeyHandling keys)
        {
            // Compares keys only by the base64 modulus of their public part.
            return Convert.ToBase64String(keys.GetRsaProvider().ExportParameters(false).Modulus);
        }

        [Fact]
        public void SavedContractLoadsWithSameKeysAndInstituteAndIsEncrypted()
        {
            string name;
            var config = NewContract(out name);

            string file = name + ".xml";
            // Reading as Latin-1 decodes any byte. The missing table name together with the
            // failing XML load shows that the file is not stored as plain XML.
            Assert.DoesNotContain("DataTableInstitute", File.ReadAllText(file, Encoding.GetEncoding("iso-8859-1")));
            Assert.ThrowsAny<XmlException>(() => new XmlDocument().Load(file));

            var loaded = Reload(name);
            Assert.Equal(Modulus(config.keysIni), Modulus(loaded.keysIni));
            Assert.Equal(Modulus(config.keysHiaAuth), Modulus(loaded.keysHiaAuth));
            Assert.Equal(Modulus(config.keysHiaCryp), Modulus(loaded.keysHiaCryp));
            // Shows that the signature and authentication keys are separate pairs.
            Assert.NotEqual(Modulus(loaded.keysIni), Modulus(loaded.keysHiaAuth));
            // the private key is there too
            byte[] data = Encoding.ASCII.GetBytes("order");
            // The signature comes from the loaded key and is verified with the original one, which
            // only succeeds if the reloaded contract holds the matching private key.
            Assert.True(config.keysIni.GetRsaProvider().VerifyData(data, "SHA256", loaded.keysIni.GetRsaProvider().SignData(data, "SHA256")));

            string bic, protocol, dns, path, hostId, partnerId, userId, ebicsVersion;
            int port, initState;
            Assert.True(loaded.GetContractParameters(out bic, out protocol, out dns, out path, out port, out hostId, out partnerId, out userId, out initState, out ebicsVersion));
            Assert.Equal("TESTCHZZ|http|localhost|/EBICS.aspx|2534|CSEBICS|PARTNER1|USER1|0|H004",
                string.Join("|", bic, protocol, dns, path, port, hostId, partnerId, userId, initState, ebicsVersion));
            Assert.False(loaded.IsDirty("TESTCHZZ", "http", "localhost", "/EBICS.aspx", 2534, "CSEBICS", "PARTNER1", "USER1", "H004"));
        }

        [Fact]
        public void OrderIdCountsUpPerHostPartnerAndOrderTypeAcrossReload()
        {
            string name;
            var config = NewContract(out name);
            // Each (host, partner, order type) combination starts at "AAAB" and advances one step
            // per call. The counters persist, so after reload PARTNER1/INI continues at "AAAD".
            Assert.Equal("AAAB", config.GetNextOrderID("CSEBICS", "PARTNER1", "INI"));
            Assert.Equal("AAAC", config.GetNextOrderID("CSEBICS", "PARTNER1", "INI"));
            Assert.Equal("AAAB", config.GetNextOrderID("CSEBICS", "PARTNER1", "HIA"));
            Assert.Equal("AAAB", config.GetNextOrderID("CSEBICS", "PARTNER2", "INI"));

            var loaded = Reload(name);
            Assert.Equal("AAAD", loaded.GetNextOrderID("CSEBICS", "PARTNER1", "INI"));
            Assert.Equal("AAAC", loaded.GetNextOrderID("CSEBICS", "PARTNER1", "HIA"));
        }

        [Fact]
        public void SaveInitstateKeepsTheHigherState()
        {
            string name;
            var config = NewContract(out name);
            int state = 2;
            // The state is passed by ref. Passing the lower value 1 comes back as 2, and the
            // reload confirms that 2 is what stays saved.
            config.SaveInitstate(ref state);
            state = 1;
            config.SaveInitstate(ref state);
            Assert.Equal(2, state);

            string bic, protocol, dns, path, hostId, partnerId, userId, ebicsVersion;
            int port, initState;
            Reload(name).GetContractParameters(out bic, out protocol, out dns, out path, out port, out hostId, out partnerId, out userId, out initState, out ebicsVersion);
            Assert.Equal(2, initState);
        }

        static XElement OrderData(string request)
        {
            // The request's single OrderData element is matched by local name, whatever its
            // namespace. Its text is base64 of zlib-compressed XML.
            string b64 = XDocument.Parse(request).Descendants().Single(e => e.Name.LocalName == "OrderData").Value;
            return XElement.Parse(Ionic.Zlib.ZlibStream.UncompressString(Convert.FromBase64String(b64)));
        }

        static string ModulusIn(XElement e)
        {
            // Single throws unless exactly one Modulus is present, so this also checks that the
            // element holds one key.
            return e.Descendants().Single(d => d.Name.LocalName == "Modulus").Value;
        }

        [Fact]
        public void IniAndHiaOrderDataNameTheRightPublicKeys()
        {
            string name;
            NewContract(out name);
            var config = Reload(name);

            string xml;
            new ClassOrderTypeIniData("CSEBICS", "PARTNER1", "USER1", config, "H004").CreateXml(out xml);
            XElement ini = OrderData(xml);
            XNamespace s001 = "http://www.ebics.org/S001";
            Assert.Equal(s001 + "SignaturePubKeyOrderData", ini.Name);
            Assert.Equal("A005", ini.Descendants(s001 + "SignatureVersion").Single().Value);
            Assert.Equal(Modulus(config.keysIni), ModulusIn(ini));
            Assert.Equal("PARTNER1|USER1", ini.Element(s001 + "PartnerID").Value + "|" + ini.Element(s001 + "UserID").Value);

            new ClassOrderTypeHiaData("CSEBICS", "PARTNER1", "USER1", config, "H004").CreateXml(out xml);
            XElement hia = OrderData(xml);
            XNamespace h004 = "urn:org:ebics:H004";
            Assert.Equal(h004 + "HIARequestOrderData", hia.Name);
            // HIA carries two keys, and each is checked inside its own PubKeyInfo element.
            Assert.Equal(Modulus(config.keysHiaAuth), ModulusIn(hia.Element(h004 + "AuthenticationPubKeyInfo")));
            Assert.Equal(Modulus(config.keysHiaCryp), ModulusIn(hia.Element(h004 + "EncryptionPubKeyInfo")));
            Assert.Equal("PARTNER1|USER1", hia.Element(h004 + "PartnerID").Value + "|" + hia.Element(h004 + "UserID").Value);
        }

        // The bank's rule: SHA-256 over "<exp> <mod>", lower case hex without leading zeros
        static string Hash(ClassKeyHandling keys)
        {
            RSAParameters p = keys.GetRsaProvider().ExportParameters(false);
            // Hex digits are lower case with leading zeros trimmed; for example, exponent bytes 01
            // 00 01 give "010001" and then "10001". The resulting digest is upper-case hex without
            // dashes.
            string text = BitConverter.ToString(p.Exponent).Replace("-", "").ToLower().TrimStart('0') + " "
                + BitConverter.ToString(p.Modulus).Replace("-", "").ToLower().TrimStart('0');
            return BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(text))).Replace("-", "");
        }

        [Fact]
        public void KeyLetterHashesMatchTheKeys()
        {
            string name;
            NewContract(out name);
            var config = Reload(name);
            string html = Path.Combine(Path.GetDirectoryName(name), "letter.html");

            new ClassKeyLetter(config.keysIni, config.keysHiaAuth, config.keysHiaCryp).CreateHtmlLetter("PARTNER1", "USER1", html);

            string text = File.ReadAllText(html);
            Assert.Contains("PARTNER1", text);
            Assert.Contains("USER1", text);
            // Removing all whitespace lets a hash that the letter spreads over spaces or lines
            // still match. Splitting at the "(X002)" and "(E002)" markers gives three sections:
            // the signature key, then authentication, then encryption. Each hash must appear in
            // its own section.
            string[] parts = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).Split(new[] { "(X002)", "(E002)" }, StringSplitOptions.None);
            Assert.Equal(3, parts.Length);
            Assert.Contains("(A005)", parts[0]);
            Assert.Contains(Hash(config.keysIni), parts[0]);
            Assert.Contains(Hash(config.keysHiaAuth), parts[1]);
            Assert.Contains(Hash(config.keysHiaCryp), parts[2]);
        }
    }
}
