using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace NorviVo.Tests
{
    /// <summary>The contract dialog's steps (job codes 1 and 2), through the classes its handlers call.</summary>
    public class DialogTests
    {
        [Fact]
        public void IniGivesState1()
        {
            using (var bank = Bank.Start())
            {
                string db = Host.NewTempDir();
                var c = KeyExchange.NewContract(db, bank, "P", "U");
                Assert.Equal(KeyExchange.Ok, KeyExchange.Ini(c, bank, "P", "U"));
                Assert.Equal(1, KeyExchange.State(db));
            }
        }

        [Fact]
        public void HiaGivesState2()
        {
            using (var bank = Bank.Start())
            {
                string db = Host.NewTempDir();
                var c = KeyExchange.NewContract(db, bank, "P", "U");
                KeyExchange.Ini(c, bank, "P", "U");
                Assert.Equal(KeyExchange.Ok, KeyExchange.Hia(c, bank, "P", "U"));
                Assert.Equal(2, KeyExchange.State(db));
            }
        }

        [Fact]
        public void KeyLetterHoldsTheThreeHashesAndGivesState3()
        {
            using (var bank = Bank.Start())
            {
                string db = Host.NewTempDir();
                var c = KeyExchange.NewContract(db, bank, "P", "U");
                string html = Path.Combine(db, "letter.html");
                KeyExchange.KeyLetter(c, "P", "U", html);
                string hex = Regex.Replace(Regex.Replace(File.ReadAllText(html), "<[^>]*>", "").ToLower(), "[^0-9a-f]", "");
                foreach (ClassKeyHandling k in new[] { c.keysIni, c.keysHiaAuth, c.keysHiaCryp })
                {
                    Assert.Contains(Hash(k.GetRsaProvider().ExportParameters(false)), hex);
                }
                Assert.Equal(3, KeyExchange.State(db));
            }
        }

        [Fact]
        public void HpbStoresTheBankKeysUnacceptedAndGivesState4()
        {
            using (var bank = Bank.Start())
            {
                string db = Host.NewTempDir();
                var c = KeyExchange.NewContract(db, bank, "P", "U");
                KeyExchange.Ini(c, bank, "P", "U");
                KeyExchange.Hia(c, bank, "P", "U");
                Assert.Equal(KeyExchange.Ok, KeyExchange.Hpb(c, bank, "P", "U"));
                bool accepted;
                Assert.Contains("X002", c.GetSchluesselDaten4TextBox(out accepted));
                Assert.False(accepted);
                Assert.Equal(4, KeyExchange.State(db));
            }
        }

        [Fact]
        public void AcceptedBankKeysGiveState5()
        {
            using (var bank = Bank.Start())
            {
                string db = Host.NewTempDir();
                KeyExchange.ToState5(db, bank);
                Assert.Equal(5, KeyExchange.State(db));
            }
        }

        [Fact]
        public void H3kWithCertificateGivesState3AndHpbFollows()
        {
            using (var bank = Bank.Start())
            {
                string db = Host.NewTempDir();
                string cer = Path.Combine(db, "c.cer"), p12 = Path.Combine(db, "c.p12");
                var psi = new ProcessStartInfo("sh", "-c \"cd " + db + " && openssl req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 30 -subj /CN=Test"
                    + " && openssl x509 -in c.pem -outform DER -out c.cer"
                    + " && openssl pkcs12 -export -in c.pem -inkey k.pem -out c.p12 -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1\"") { UseShellExecute = false };
                Process.Start(psi).WaitForExit();
                var c = KeyExchange.NewContract(db, bank, "P", "U");
                string xml, response;
                new ClassOrderTypeH3kData("CSEBICS", "P", "U", c, "H004", new ClassCertificate1(cer), p12, "pw").CreateXml(out xml);
                Assert.Equal(KeyExchange.Ok, KeyExchange.Post(bank, xml, out response));
                int state = 3;
                c.SaveInitstate(ref state, cer, p12, "pw");
                Assert.Equal(3, KeyExchange.State(db));

                c = new ClassClientConfiguration(Path.Combine(db, "SELLAZA.Ebics.001"));
                c.LoadConfigData();
                Assert.Equal(KeyExchange.Ok, KeyExchange.Hpb(c, bank, "P", "U"));
            }
        }

        /// <summary>Key digest as the key letter shows it: SHA-256 over "exp mod" (lower-case hex, no leading zeros).</summary>
        static string Hash(RSAParameters p)
        {
            string text = Hex(p.Exponent).TrimStart('0') + " " + Hex(p.Modulus).TrimStart('0');
            return Hex(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(text)));
        }

        static string Hex(byte[] b)
        {
            return string.Concat(b.Select(x => x.ToString("x2")));
        }
    }
}
