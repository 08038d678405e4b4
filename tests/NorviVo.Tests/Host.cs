using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorviVo.Tests
{
    /// <summary>
    /// Starts the program as the README does: NorviVo.exe under mono in a folder of its own, with
    /// the swox stand-in beside it and a jobs file; and the bank stand-in on a free local port.
    /// </summary>
    static class Host
    {
        static readonly string BinDir = Path.GetDirectoryName(typeof(Host).Assembly.Location);

        /// <summary>A new folder holding the exe, its libraries, the stand-ins and KommPartner.ini.</summary>
        internal static string NewExeDir()
        {
            string dir = NewTempDir();
            foreach (string f in Directory.GetFiles(BinDir))
            {
                string ext = Path.GetExtension(f).ToLower();
                if (ext == ".exe" || ext == ".dll" || ext == ".so" || ext == ".ini" || ext == ".config")
                {
                    File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
                }
            }
            return dir;
        }

        internal static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "norvivo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes the jobs file and runs NorviVo.exe with the given arguments.</summary>
        internal static void RunExe(string exeDir, string jobsFileText, params string[] args)
        {
            File.WriteAllText(Path.Combine(exeDir, "swox.jobs.txt"), jobsFileText);
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(exeDir, "NorviVo.exe") + "\" "
                + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = exeDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.EnvironmentVariables["SWOX_JOBS"] = Path.Combine(exeDir, "swox.jobs.txt");
            psi.EnvironmentVariables["SWOX_RESULTS"] = Path.Combine(exeDir, "swox.results.txt");
            using (Process p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEndAsync();
                p.StandardError.ReadToEndAsync();
                Assert.True(p.WaitForExit(120000), "NorviVo.exe did not end");
            }
        }

        /// <summary>The lines the swox stand-in recorded, or none.</summary>
        internal static string[] Results(string exeDir)
        {
            string f = Path.Combine(exeDir, "swox.results.txt");
            return File.Exists(f) ? File.ReadAllLines(f) : new string[0];
        }

        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
