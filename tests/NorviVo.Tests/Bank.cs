/*
 * Starts EbicsBank.exe under mono as a child process with its own local port, a fresh data folder
 * and a segment size, and blocks until the process prints a line containing "listening". Tests
 * then place files under the data folder's download tree and read back what the bank wrote under
 * its upload tree, both keyed by order type. Start is the only way to get an instance, and Dispose
 * stops the process and removes the data folder, so each test should dispose what it starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NorviVo.Tests
{
    /// <summary>
    /// Runs the bank stand-in (EbicsBank.exe, from the test bin folder) under mono on a free local
    /// port with a fresh data folder, until disposed.
    /// </summary>
    sealed class Bank : IDisposable
    {
        /// <summary>
        /// Taken from the test assembly's location, so EbicsBank.exe is found beside it whatever
        /// the working directory is.
        /// </summary>
        static readonly string BinDir = Path.GetDirectoryName(typeof(Bank).Assembly.Location);

        readonly Process process;

        internal int Port { get; }
        internal string DataDir { get; }

        Bank(int segmentSize)
        {
            Port = Host.FreePort();
            DataDir = Host.NewTempDir();
            // The arguments go in this order: executable path, port, data folder, segment size.
            // The paths are quoted so that spaces in them survive.
            var psi = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" {3}",
                Path.Combine(BinDir, "EbicsBank.exe"), Port, DataDir, segmentSize))
            {
                // Redirecting the streams requires UseShellExecute to be false. Standard output is
                // watched for readiness, and standard error is kept for the failure message.
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var listening = new ManualResetEventSlim();
            process = new Process { StartInfo = psi };
            process.OutputDataReceived += (s, e) =>
            {
                // e.Data is null when the stream closes, so it is checked before Contains.
                if (e.Data != null && e.Data.Contains("listening"))
                {
                    listening.Set();
                }
            };
            var errors = new System.Text.StringBuilder();
            // The handler runs on another thread while the constructor may read the builder, hence
            // the lock on both sides.
            process.ErrorDataReceived += (s, e) => { lock (errors) { errors.AppendLine(e.Data); } };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            var watch = Stopwatch.StartNew();
            // Polls every 200 ms. It gives up if the process has exited or 60000 ms have passed.
            // Dispose runs first so the process and folder are not left behind, and the failing
            // assert then throws out of the constructor.
            while (!listening.Wait(200))
            {
                if (process.HasExited || watch.ElapsedMilliseconds > 60000)
                {
                    Dispose();
                    lock (errors)
                    {
                        Assert.True(false, "EbicsBank.exe did not start listening: " + errors);
                    }
                }
            }
        }

        /// <summary>
        /// The default segment size is 1048576 bytes, which is 1 MiB.
        /// </summary>
        internal static Bank Start(int segmentSize = 1048576)
        {
            return new Bank(segmentSize);
        }

        /// <summary>Puts a file where the bank serves it for downloads of that order type.</summary>
        internal void Drop(string orderType, string fileName, byte[] bytes)
        {
            string dir = Path.Combine(DataDir, "download", orderType);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, fileName), bytes);
        }

        /// <summary>The files the bank wrote for uploads of that order type, oldest name first.</summary>
        internal string[] Uploads(string orderType)
        {
            string dir = Path.Combine(DataDir, "upload", orderType);
            // The ordinal sort keeps the order independent of culture. A folder that was never
            // created yields an empty array.
            return Directory.Exists(dir) ? Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
        }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
                // The InvalidOperationException catch lets cleanup continue to the folder deletion
                // if the process can no longer be queried.
                process.WaitForExit(10000);
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
            try
            {
                // An IOException is swallowed so that a file still in use cannot fail the test;
                // the folder may then remain.
                Directory.Delete(DataDir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
