/*
 * Runs the built executable in a fresh directory, feeds it job lines through Host.RunExe, and then
 * checks the day log and the result lines that Host.Results returns.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace NorviVo.Tests
{
    /// <summary>The EBICS part's job runner, started with no part word as the README does.</summary>
    public class RunnerTests
    {
        static string DayLog(string exeDir)
        {
            // Single fails the test unless exactly one log matches; each ? stands for one
            // character.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(exeDir, "log"), "ZVDF_??.Log.Txt").Single());
        }

        [Fact]
        public void AllJobsAreReadAndRunInOrder()
        {
            string exeDir = Host.NewExeDir(), logDir = Path.Combine(exeDir, "log"), db = Host.NewTempDir();
            // Pipe-separated jobs: id 11 of kind 7 and id 12 of kind 200, both pointing into the
            // temp data directory.
            string jobs = "EBICS|11|7||" + Path.Combine(db, "SELLAZA.Ebics.001.xml") + "|" + Path.Combine(db, "a.txt") + "||98|" + logDir + "|" + db + "\n"
                + "EBICS|12|200|||" + Path.Combine(db, "b.sta") + "||98|" + logDir + "|" + db + "\n";

            Host.RunExe(exeDir, jobs);

            string log = DayLog(exeDir);
            Assert.Contains("Start NorviVo", log);
            Assert.Contains("Job: 7 (Id: 11)", log);
            Assert.Contains("Job: 200 (Id: 12)", log);
            Assert.Contains("Unknown job (7)", log);
            Assert.Contains("Invalid contract", log);
            var results = Host.Results(exeDir).Select(l => l.Split('|')).ToArray();
            Assert.Equal(2, results.Length);
            // Each job gives exactly one result line; both failures carry "9" as the third field
            // and their message in the seventh.
            Assert.Equal(new[] { "SaveJobResult", "11", "9" }, results[0].Take(3));
            Assert.StartsWith("Unknown job (7)", results[0][6]);
            Assert.Equal(new[] { "SaveJobResult", "12", "9" }, results[1].Take(3));
            Assert.Contains("Invalid contract", results[1][6]);
        }

        [Fact]
        public void NoJobIsLoggedAsError()
        {
            string exeDir = Host.NewExeDir();

            // With empty input no result line may be written.
            Host.RunExe(exeDir, "");

            Assert.Contains("No jobs found.", DayLog(exeDir));
            Assert.Empty(Host.Results(exeDir));
        }
    }
}
