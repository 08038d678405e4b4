/*
 * Starts NorviVo.exe with the listen, finnova and sellaza arguments and checks what comes back.
 * The code-list tests pass one LISTEN line per run and read the result lines. Action 1 builds an
 * encrypted list and returns its path, IV and key, action 2 returns a new IV and key, and action 3
 * reads one code from a list with the IV and key. Failing runs are expected to return no line and
 * log the exception instead. The extractor tests check the files written from base64 content and
 * what happens to the source.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace NorviVo.Tests
{
    /// <summary>The Listen part, started as the README does: the code-list job (build a list, new keys, one code) and the two e-document extractors.</summary>
    public class ListenTests
    {
        /// <summary>
        /// These match 32 and 64 uppercase hex digits, the lengths expected for the IV and the key,
        /// that is 16 and 32 bytes.
        /// </summary>
        static readonly Regex Hex32 = new Regex("^[0-9A-F]{32}$"), Hex64 = new Regex("^[0-9A-F]{64}$");

        /// <summary>Runs one code-list job in a fresh results file and gives the result lines, split by '|'.</summary>
        static string[][] RunListen(string exeDir, int action, string source, string target, string log, string iv, string key)
        {
            // Deleting the results first means the lines read back belong to this run only.
            File.Delete(Path.Combine(exeDir, "swox.results.txt"));
            Host.RunExe(exeDir, string.Join("|", "LISTEN", action, source, target, log, iv, key) + "\n", "listen");
            return Host.Results(exeDir).Select(l => l.Split('|')).ToArray();
        }

        static string Codes(int missing)
        {
            // Builds 98 and K1 followed by the 100 codes C000X to C099X, with the code at index
            // missing left empty and -1 leaving none empty. Codes(50) has an empty field where
            // C050X would be.
            return "98;K1;" + string.Join(";", Enumerable.Range(0, 100).Select(i => i == missing ? "" : "C" + i.ToString("000") + "X"));
        }

        [Fact]
        public void CodeListIsBuiltEncryptedAndCodesAreRead()
        {
            string exeDir = Host.NewExeDir(), work = Host.NewTempDir(), log = Path.Combine(work, "job.log");
            string txt = Path.Combine(work, "codes.txt"), target = Path.Combine(work, "lists");
            File.WriteAllText(txt, Codes(-1) + "\r\n");

            // Action 1 without IV builds <target>\98.K1.xml with new keys.
            var r = RunListen(exeDir, 1, txt, target, log, "", "");
            Assert.Single(r);
            Assert.Equal("EStrlSetCreateBinFromTxtJobResult", r[0][0]);
            // The path is expected with a backslash separator whatever the platform.
            Assert.Equal(target + "\\98.K1.xml", r[0][1]);
            Assert.True(File.Exists(r[0][1]));
            // A code must not appear as plain text in the built list.
            Assert.DoesNotContain("C012X", File.ReadAllText(r[0][1], Encoding.Default));
            Assert.Matches(Hex32, r[0][2]);
            Assert.Matches(Hex64, r[0][3]);
            string list = r[0][1], iv = r[0][2], key = r[0][3];

            // Action 3: one code by letter form and by number.
            r = RunListen(exeDir, 3, list, "B3", log, iv, key);
            Assert.Equal(new[] { "EStrlSetCreateBinFromTxtJobResult", "C012X", iv, key }, r.Single());
            r = RunListen(exeDir, 3, list, "17", log, iv, key);
            Assert.Equal("C016X", r.Single()[1]);

            // A wrong key: the error is logged, nothing goes back to the host.
            File.Delete(log);
            // A key other than the list's own makes the read throw.
            r = RunListen(exeDir, 3, list, "17", log, iv, new string('0', 64));
            Assert.Empty(r);
            Assert.Contains("Exception:", File.ReadAllText(log));

            // An IV of the wrong length: the encrypted save fails and no plain list stays behind.
            File.Delete(log);
            // A two-digit IV is the wrong length, and the folder bad must hold no list afterwards.
            r = RunListen(exeDir, 1, txt, Path.Combine(work, "bad"), log, "00", key);
            Assert.Empty(r);
            Assert.Contains("Exception:", File.ReadAllText(log));
            Assert.False(File.Exists(Path.Combine(work, "bad") + "\\98.K1.xml"));

            // A line with an empty code builds nothing.
            File.WriteAllText(txt, Codes(50) + "\r\n");
            File.Delete(log);
            r = RunListen(exeDir, 1, txt, Path.Combine(work, "other"), log, "", "");
            Assert.Empty(r);
            Assert.Contains("Code list is not complete", File.ReadAllText(log));
        }

        [Fact]
        public void NewKeysDifferEachRun()
        {
            string exeDir = Host.NewExeDir(), log = Path.Combine(Host.NewTempDir(), "job.log");
            // Action 2 needs no source, target, IV or key.
            var first = RunListen(exeDir, 2, "", "", log, "", "").Single();
            var second = RunListen(exeDir, 2, "", "", log, "", "").Single();
            foreach (var r in new[] { first, second })
            {
                Assert.Equal("EStrlSetGenKeyJobResult", r[0]);
                Assert.Matches(Hex32, r[1]);
                Assert.Matches(Hex64, r[2]);
            }
            // Both the IV and the key must change between runs.
            Assert.NotEqual(first[1], second[1]);
            Assert.NotEqual(first[2], second[2]);
        }

        [Fact]
        public void FinnovaFilesAreWrittenAndSourceDeleted()
        {
            string dir = Host.NewTempDir(), src = Path.Combine(dir, "edocs.xml");
            byte[] a = { 1, 2, 3, 0, 255 }, b = Encoding.ASCII.GetBytes("second file");
            // Writes two FILENAME and FILE pairs. The first holds a zero and a 255 byte, so
            // non-text bytes must come through unchanged.
            File.WriteAllText(src, "<Finnova_EDocs><FILENAME>a.pdf</FILENAME><FILE>" + Convert.ToBase64String(a)
                + "</FILE><FILENAME>b.txt</FILENAME><FILE>" + Convert.ToBase64String(b) + "</FILE></Finnova_EDocs>");

            Host.RunExe(Host.NewExeDir(), "", "finnova", src);

            Assert.Equal(a, File.ReadAllBytes(src + ".a.pdf"));
            Assert.Equal(b, File.ReadAllBytes(src + ".b.txt"));
            Assert.False(File.Exists(src));
        }

        [Fact]
        public void SellazaAttachmentsAreSavedOnce()
        {
            string exeDir = Host.NewExeDir(), dir = Host.NewTempDir(), src = Path.Combine(dir, "download.xml");
            byte[] a = { 9, 8, 7 }, b = Encoding.ASCII.GetBytes("pdf two");
            string Att(string name, byte[] data) => "<ATTACHMENT><CONTENT_FILENAME>" + name + "</CONTENT_FILENAME><CONTENT_DATA>"
                + Convert.ToBase64String(data) + "</CONTENT_DATA></ATTACHMENT>";
            // The middle attachment has no CONTENT_DATA and must yield neither a file nor a
            // localFilename mark.
            File.WriteAllText(src, "<MESSAGEDOWNLOAD_RESPONSE><table><record><ATTACHMENT_LIST>" + Att("a.pdf", a)
                + "<ATTACHMENT><CONTENT_FILENAME>none.pdf</CONTENT_FILENAME></ATTACHMENT>" + Att("b.pdf", b)
                + "</ATTACHMENT_LIST></record></table></MESSAGEDOWNLOAD_RESPONSE>");

            Host.RunExe(exeDir, "", "sellaza", src);

            var saved = Directory.GetFiles(dir).Where(f => f != src).OrderBy(f => f).ToArray();
            Assert.Equal(2, saved.Length);
            // Saved names are four digits, two digits, two digits, then 000 and the attachment
            // name.
            Assert.Matches(@"^\d{4}\.\d\d\.\d\d\.000\.a\.pdf$", Path.GetFileName(saved[0]));
            Assert.Matches(@"^\d{4}\.\d\d\.\d\d\.000\.b\.pdf$", Path.GetFileName(saved[1]));
            Assert.Equal(a, File.ReadAllBytes(saved[0]));
            Assert.Equal(b, File.ReadAllBytes(saved[1]));
            var doc = new XmlDocument();
            doc.Load(src);
            var marks = doc.SelectNodes("//ATTACHMENT").Cast<XmlNode>().Select(n => n.SelectSingleNode("localFilename")?.InnerText);
            Assert.Equal(new[] { saved[0], null, saved[1] }, marks.ToArray());

            // A second run over the marked source writes nothing new, so the folder still holds
            // only the source and the two files.
            Host.RunExe(exeDir, "", "sellaza", src);
            Assert.Equal(3, Directory.GetFiles(dir).Length);
        }
    }
}
