/*
 * Runs NorviVo.exe on jobs files against one Bank and one contract that the Contract fixture
 * brings to state 5 and every test in the class shares. Each test instance gets its own exe folder
 * and work folder, so its results, logs and job files stay apart from another test's. The bank's
 * queued downloads and recorded uploads are shared. Job builds one pipe-separated jobs line and
 * Run writes and executes the lines. Results, Log and Uploaded read back what the host, the log
 * files and the bank received.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace NorviVo.Tests
{
    /// <summary>
    /// The download and upload jobs end to end: NorviVo.exe runs the jobs file as the host hands it
    /// out, against the bank stand-in, with one contract at state 5 for the whole class.
    /// </summary>
    public class JobTests : IClassFixture<JobTests.Contract>
    {
        public class Contract : IDisposable
        {
            /// <summary>
            /// 2000 is the figure the download test's two-segment count is worked from.
            /// </summary>
            internal readonly Bank Bank = Bank.Start(2000);
            internal readonly string DbDir = Host.NewTempDir();

            public Contract()
            {
                try
                {
                    // If the dialog fails, the constructor throws and no fixture object exists to
                    // dispose, so the bank is closed here before rethrowing.
                    Dialog.ToState5(DbDir, Bank);
                }
                catch
                {
                    Bank.Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                Bank.Dispose();
            }
        }

        readonly Bank bank;
        readonly string dbDir;
        readonly string exe = Host.NewExeDir();
        readonly string dir = Host.NewTempDir();

        public JobTests(Contract contract)
        {
            bank = contract.Bank;
            dbDir = contract.DbDir;
        }

        /// <summary>
        /// Fields in order are EBICS, job number, job code, an empty field, the contract XML, the
        /// job file, the modemIni text, bc, the log folder and the contract folder. The db
        /// parameter lets one test point at another contract.
        /// </summary>
        string Job(int nr, int code, string file, int bc = 1000, string modemIni = "", string db = null)
        {
            db = db ?? dbDir;
            return string.Join("|", "EBICS", nr, code, "", Path.Combine(db, "SELLAZA.Ebics.001.xml"),
                               file, modemIni, bc, Path.Combine(exe, "log"), db);
        }

        void Run(params string[] jobs)
        {
            Host.RunExe(exe, string.Join("\n", jobs) + "\n");
        }

        /// <summary>The SaveJobResult lines of one job, split: [2] rc, [6] text.</summary>
        string[][] Results(int nr)
        {
            // Field 0 is the record kind and field 1 the job number, so one job can have several
            // result lines.
            return Host.Results(exe).Select(l => l.Split('|'))
                       .Where(f => f[0] == "SaveJobResult" && f[1] == nr.ToString()).ToArray();
        }

        void AssertResult(int nr, string rc, string text)
        {
            Assert.Contains(Results(nr), f => f[2] == rc && f[6].StartsWith(text));
        }

        string Log()
        {
            // Joins every ZVDF_* file in the log folder, so a check does not depend on which file
            // a line went to.
            return string.Concat(Directory.GetFiles(Path.Combine(exe, "log"), "ZVDF_*").Select(File.ReadAllText));
        }

        string File1(string name, string text)
        {
            string f = Path.Combine(dir, name);
            File.WriteAllText(f, text);
            return f;
        }

        bool Uploaded(string orderType, byte[] data)
        {
            return bank.Uploads(orderType).Any(p => File.ReadAllBytes(p).SequenceEqual(data));
        }

        static string RandomText(int length)
        {
            const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
            // The fixed seed gives the same text for the same length on every call. The two UBS
            // files differ only because they are 200 and 250 characters long, and the pay files
            // differ through their prefixes.
            var rnd = new Random(7);
            return new string(Enumerable.Range(0, length).Select(i => abc[rnd.Next(abc.Length)]).ToArray());
        }

        [Fact]
        public void DownloadsFetchEachSegmentIntoTheJobFile()
        {
            // 3000 random chars of 64 kinds stay ~2250 bytes after zlib: two segments of 2000.
            string sta = RandomText(3000);
            // Job 2 passes bc 8525, and the second :25: line is expected back as 8525/123456 while
            // 4711/99 stays as it was.
            string mt940 = ":20:STMT\r\n:25:123456\r\n:25:4711/99\r\n:28C:1/1\r\n";
            bank.Drop("STA", "1.sta", Encoding.ASCII.GetBytes(sta));
            bank.Drop("STA", "2.sta", Encoding.ASCII.GetBytes(mt940));
            bank.Drop("HAC", "1.hac", Encoding.ASCII.GetBytes("HAC protocol"));
            string f1 = Path.Combine(dir, "1.sta"), f2 = Path.Combine(dir, "2.sta"),
                   f3 = Path.Combine(dir, "3.sta"), f4 = Path.Combine(dir, "4.hac");

            // Jobs 1 and 2 take the two STA files, so job 3 finds none, ends with rc 1 and writes
            // no file, while job 4 fetches HAC with code 248.
            Run(Job(1, 200, f1), Job(2, 200, f2, 8525), Job(3, 200, f3), Job(4, 248, f4));

            Assert.Equal(sta, File.ReadAllText(f1));
            AssertResult(1, "1", "000000 (EBICS_OK)");
            Assert.Contains("Trans-Phase: Transfer", Log());
            Assert.Equal(new[] { ":20:STMT", ":25:8525/123456", ":25:4711/99", ":28C:1/1" },
                         File.ReadAllLines(f2).Take(4));
            AssertResult(3, "1", "EBICS_NO_DOWNLOAD_DATA_AVAILABLE");
            Assert.False(File.Exists(f3));
            Assert.Equal("HAC protocol", File.ReadAllText(f4));
            AssertResult(4, "1", "000000 (EBICS_OK)");
        }

        [Fact]
        public void EDocumentZipBecomesTheJobsXmlFile()
        {
            string xml = "<EDocs><Doc>" + RandomText(100) + "</Doc></EDocs>";
            var zip = new MemoryStream();
            using (var z = new Ionic.Zip.ZipFile())
            {
                z.AddEntry("edoc.xml", Encoding.UTF8.GetBytes(xml));
                z.Save(zip);
            }
            bank.Drop("ZDF", "1.zip", zip.ToArray());
            string f = Path.Combine(dir, "edocs.xml");

            Run(Job(1, 221, f, 4835));

            Assert.Equal(xml, File.ReadAllText(f));
            // Only the XML from inside the zip remains at the job's path, and no .zip is left next
            // to it.
            Assert.False(File.Exists(f + ".zip"));
            AssertResult(1, "1", "000000 (EBICS_OK)");
        }

        [Fact]
        public void UploadsSendTheFileUnderItsOrderType()
        {
            string dta = File1("pay.dta", "01" + RandomText(300));
            string lsv = File1("pay.lsv", "875" + RandomText(300));
            string pain = File1("pain.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"
                + "<Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:pain.001.001.03\"><CstmrCdtTrfInitn>"
                + RandomText(40) + "</CstmrCdtTrfInitn></Document>");
            string missing = Path.Combine(dir, "missing.dta");

            // Jobs 1 and 2 share code 100 yet land under XKD and XL1. Job 4 names a file that does
            // not exist and is expected to end with rc 9.
            Run(Job(1, 100, dta), Job(2, 100, lsv), Job(3, 130, pain, 8836), Job(4, 111, missing));

            Assert.True(Uploaded("XKD", File.ReadAllBytes(dta)));
            AssertResult(1, "1", "000000 (EBICS_OK)");
            Assert.True(Uploaded("XL1", File.ReadAllBytes(lsv)));
            AssertResult(2, "1", "000000 (EBICS_OK)");
            Assert.True(Uploaded("XIC", File.ReadAllBytes(pain)));
            AssertResult(3, "1", "000000 (EBICS_OK)");
            AssertResult(4, "9", "Cannot find file");

            // The bank holds another signature key for the user: it refuses the transfer with a
            // body rc under the transaction id, and the job fails.
            string users = Directory.GetFiles(Path.Combine(bank.DataDir, "users")).Single(), keys = File.ReadAllText(users);
            // The users file is restored in finally, since later tests run on the same shared
            // contract.
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(keys);
                // Copying the E002 modulus onto the A005 key leaves the bank with a signature key
                // that no longer matches the one the contract signs with.
                string e002 = ((XmlElement)doc.SelectSingleNode("User/Key[@Version='E002']")).GetAttribute("Modulus");
                ((XmlElement)doc.SelectSingleNode("User/Key[@Version='A005']")).SetAttribute("Modulus", e002);
                doc.Save(users);
                Run(Job(5, 100, dta));
            }
            finally
            {
                File.WriteAllText(users, keys);
            }
            AssertResult(5, "9", "Upload error: 091301");
        }

        [Fact]
        public void GenericJobTakesItsOrderTypeFromModemIni()
        {
            // In this text \\n is a backslash and an n, not a line break. Entry 1 receives ZQR and
            // entry 2 sends ZQU, and there is no entry 3, so job 3 fails.
            const string modemIni = "1.EBICS=RCV:ZQR;\\n2.EBICS=SND:ZQU;";
            bank.Drop("ZQR", "1.txt", Encoding.ASCII.GetBytes("generic download"));
            string f1 = Path.Combine(dir, "1.txt"), f2 = File1("2.txt", RandomText(200));

            Run(Job(1, 138, f1, modemIni: modemIni), Job(2, 138, f2, modemIni: modemIni),
                Job(3, 138, f1, modemIni: modemIni));

            Assert.Equal("generic download", File.ReadAllText(f1));
            AssertResult(1, "1", "000000 (EBICS_OK)");
            Assert.True(Uploaded("ZQU", File.ReadAllBytes(f2)));
            AssertResult(2, "1", "000000 (EBICS_OK)");
            // The exception ends job 3 in Execute's handler, which records it with rc 9.
            AssertResult(3, "9", "Cannot find Modem.ini Entry 3.EBICS");
        }

        [Fact]
        public void UbsUploadStopsOnAPendingAckAndFetchesTheAckAfterwards()
        {
            // The ACK download asks for ZN2, which the request writes as XKD.
            byte[] ack1 = Encoding.ASCII.GetBytes("pending ACK"), ack2 = Encoding.ASCII.GetBytes("ACK of upload");
            bank.Drop("XKD", "1.ack", ack1);
            string a = File1("ubs1.dta", "01" + RandomText(200)), b = File1("ubs2.dta", "01" + RandomText(250));
            byte[] bBytes = File.ReadAllBytes(b);
            // The bank makes no ACK itself: hand one out as soon as the second upload lands.
            var done = new ManualResetEventSlim();
            // Polls every millisecond until the second file shows up under XKD, then queues the
            // ACK it should get. An IOException from a file still being written just means trying
            // again.
            var dropper = new Thread(() =>
            {
                while (!done.Wait(1))
                {
                    try
                    {
                        if (Uploaded("XKD", bBytes))
                        {
                            bank.Drop("XKD", "2.ack", ack2);
                            return;
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            });
            dropper.Start();

            // Both jobs run with bc 230. Job 1 finds ack1 already waiting, keeps it beside its
            // file as unexpected and uploads nothing, while job 2 uploads and then fetches ack2.
            Run(Job(1, 100, a, 230), Job(2, 100, b, 230));
            done.Set();
            dropper.Join();

            AssertResult(1, "9", "Warning!!! Unexpected ACK");
            Assert.Equal(ack1, File.ReadAllBytes(a + ".(unexpected).001.ACK"));
            Assert.False(Uploaded("XKD", File.ReadAllBytes(a)));
            Assert.True(Uploaded("XKD", bBytes));
            Assert.Equal(ack2, File.ReadAllBytes(b + ".ACK"));
            // Field 5 of job 2's last result line carries the ACK file path.
            string[] last = Results(2).Last();
            Assert.Equal(new[] { "1", "000000 (EBICS_OK)", b + ".ACK" }, new[] { last[2], last[6], last[5] });
        }

        [Fact]
        public void ContractBelowState5IsRefused()
        {
            string db = Host.NewTempDir();
            // Copies the shared contract into a fresh folder at InitState 4, so the shared one
            // stays at 5 for the other tests.
            var ctrct = new ClassClientConfiguration(Path.Combine(dbDir, "SELLAZA.Ebics.001"));
            ctrct.LoadConfigData();
            ctrct.dataSetClientConfig.DataTableInstitute.First().InitState = 4;
            ctrct.SaveConfigData(Path.Combine(db, "SELLAZA.Ebics.001"));

            Run(Job(1, 200, Path.Combine(dir, "1.sta"), db: db));

            AssertResult(1, "9", "Invalid 'initState': 4");
        }
    }
}
