/*
 * Works the contract dialog through Dialog against a Bank started per test. The first test runs
 * the INI, HIA, key letter and HPB exchange and then job code 2 on the same folder. The second
 * takes the H3K route with a certificate made by openssl. Both check the message box captions in
 * order and the init state read back from the contract file.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NorviVo.Tests
{
    /// <summary>
    /// The contract dialog (job codes 1 and 2), worked through its own buttons against the bank
    /// stand-in as the host's job shows it.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void KeyExchangeReachesState5AndEachJobCodeHandsTheContractToTheHost()
        {
            using (var bank = Bank.Start())
            {
                string db = Host.NewTempDir(), contract = Path.Combine(db, "SELLAZA.Ebics.001.xml");

                Dialog dialog = Dialog.ToState5(db, bank);

                Assert.Equal(new[] { "Änderungen speichern", "Meldung INI senden", "Meldung HIA senden", "Meldung HPB senden" }, dialog.Messages);
                Assert.Equal(5, Dialog.State(db));
                // The 98 is the bank under which the dialog entered the port, and the three
                // trailing fields are empty.
                Assert.Equal(new[] { string.Join("|", "FTX_AddContract", db, 0, contract, 98, Dialog.PartnerId, Dialog.UserId, "", "", "") }, dialog.Results);

                // The same folder now holds a state-5 contract, so clicking only OK shows no
                // message box and hands the host SetEbicsContractDetails instead of
                // FTX_AddContract.
                dialog = Dialog.Run(2, db, bank, new[] { "buttonOK" });

                Assert.Empty(dialog.Messages);
                Assert.Equal(new[] { string.Join("|", "SetEbicsContractDetails", contract, Dialog.PartnerId, Dialog.UserId) }, dialog.Results);
            }
        }

        [Fact]
        public void H3kWithCertificateTakesThePlaceOfIniHiaAndTheLetter()
        {
            using (var bank = Bank.Start())
            {
                string db = Host.NewTempDir();
                var psi = new ProcessStartInfo("sh", "-c \"cd " + db + " && openssl req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 30 -subj /CN=Test"
                    + " && openssl x509 -in c.pem -outform DER -out c.cer"
                    + " && openssl pkcs12 -export -in c.pem -inkey k.pem -out c.p12 -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1\"") { UseShellExecute = false };
                Process.Start(psi).WaitForExit();

                Dialog dialog = Dialog.Run(1, db, bank, new[] { "buttonSendH3kMsg", "buttonSendHpb", "buttonOK" },
                                           Path.Combine(db, "c.cer"), Path.Combine(db, "c.p12"), "pw");

                Assert.Equal(new[] { "Änderungen speichern", "Meldung H3K senden", "Meldung HPB senden" }, dialog.Messages);
                // Unlike ToState5, the buttons skip buttonShowBankkeys, and the contract is
                // expected to stop at state 4.
                Assert.Equal(4, Dialog.State(db));
            }
        }
    }
}
