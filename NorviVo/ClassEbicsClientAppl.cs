/*
 * Loads swox.dll from the startup folder and asks it how many jobs are queued. It then reads every
 * job before any of them runs, and afterwards executes them in order. The first job gets the init
 * flag and the last gets the exit flag. Any exception is caught and written to a log file in the
 * startup folder's log directory.
 */
namespace NorviVo
{
    using System;
    using System.Threading;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
 
    class ClassEbicsClientAppl
    {
        string logFileFullPath = string.Empty;
        string ftxInstallPath = string.Empty;
 
        internal void run()
        {
            try
            {
                ftxInstallPath = Application.StartupPath;
 
                logFileFullPath = Path.Combine(Application.StartupPath, @"log");
                // Only the day of the month goes into the name, so on the 7th the log is
                // "ZVDF_07.Log.Txt", and the same file is reused on that day in every month.
                logFileFullPath = Path.Combine(logFileFullPath, GetLogFilenameOnly());
 
 
                // The library is loaded before the native job calls that follow.
                LoadSwoxDll();
 
                int ftxJobCount = ClassNativeMethods.GetEbicsJobNumber();
 
                // A count of zero or less throws, and the catch block logs it.
                if (ftxJobCount < 1)
                {
                    throw new Exception(@"No jobs found.");
                }
 
                ClassEClientJob1[] myEClientJobs = new ClassEClientJob1[ftxJobCount];
 
                for (int ftxJobCounter = 0; ftxJobCounter < ftxJobCount; ftxJobCounter++)
                {
                    myEClientJobs[ftxJobCounter] = ReadJob();
 
                    // The 50 ms pause comes between reads only, not after the last one.
                    if ((ftxJobCounter + 1) < ftxJobCount)
                        Thread.Sleep(50);
                }
 
                for (int ftxJobCounter = 0; ftxJobCounter < ftxJobCount; ftxJobCounter++)
                {
                    // With three jobs, job 0 is init and job 2 is exit; with a single job, both
                    // flags are true.
                    bool isInitProgram = (ftxJobCounter == 0);
                    bool isExitProgram = (ftxJobCounter + 1) == ftxJobCount;
 
                    myEClientJobs[ftxJobCounter].Execute(isInitProgram, isExitProgram, ftxJobCounter);
                }
 
                UnloadSwoxDll();
            }
            catch (Exception ex)
            {
                // If the failure happens before the log path is built, the path passed here is
                // still empty.
                ClassLogger.WriteLog(@"Cannot 'run()' EbicsClientAppl. Exception: " + ex.ToString(), logFileFullPath);
 
                UnloadSwoxDll();
            }
        }
 
        private void LoadSwoxDll()
        {
            ClassNativeMethods.LoadLibrary(Path.Combine(ftxInstallPath, "swox.dll"));
        }
 
        private void UnloadSwoxDll()
        {
        }
 
        private string GetLogFilenameOnly()
        {
            // ZVDF_<day>.Log.Txt
            return string.Format("ZVDF_{0}.Log.Txt", DateTime.Today.Day.ToString("00"));
        }
 
        private ClassEClientJob1 ReadJob()
        {
            // Polls every 100 ms until the native state reads 1, with no timeout.
            while (ClassNativeMethods.GetEbicsJobState() != 1)
            {
                Thread.Sleep(100);
            }
 
            // Each count is the capacity of its StringBuilder, passed to the native call so it
            // knows the buffer size: 512 for most, 4096 for modemIni.
            int jobId = 0, jobType = 0, jobDetail_count = 512, contract_count = 512,
                filename_count = 512, modemIni_count = 4096, bc = 0;
 
            int logPath_count = 512, dbPath_count = 512;
 
            StringBuilder jobDetail = new StringBuilder(jobDetail_count),
                contract = new StringBuilder(contract_count), filename = new StringBuilder(filename_count),
                modemIni = new StringBuilder(modemIni_count);
 
            StringBuilder logPath = new StringBuilder(logPath_count),
                dbPath = new StringBuilder(dbPath_count);
 
            ClassNativeMethods.GetEbicsJob(ref jobId, ref jobType,
                 jobDetail, jobDetail_count,
                 contract, contract_count,
                 filename, filename_count,
                 modemIni, modemIni_count,
                 ref bc,
                 logPath, logPath_count, dbPath, dbPath_count);
 
            return new ClassEClientJob1(
                jobId, jobType, jobDetail.ToString(), contract.ToString(), filename.ToString(), modemIni.ToString(),
              bc, logPath.ToString(), dbPath.ToString(), logFileFullPath, ftxInstallPath);
        }
 
        private DateTime GetDateFromFtxDateString(string datum)
        {
            // Needs at least eight characters; a shorter string throws
            // ArgumentOutOfRangeException, and non-digits make Convert.ToInt32 throw
            // FormatException.
            return new DateTime(Convert.ToInt32(datum.Substring(0, 4)),   //year
                                Convert.ToInt32(datum.Substring(4, 2)),   //month
                                Convert.ToInt32(datum.Substring(6, 2))    //day
                );
        }
 
   }
}
