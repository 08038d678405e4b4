/*
 * Declares P/Invoke signatures for six functions of the host library and two of kernel32, with all
 * strings marshalled as ANSI.
 */
namespace NorviVo
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// The host's native library (swox.dll) and the two kernel32 calls the EBICS part uses.
    /// </summary>
    internal static class ClassNativeMethods
    {
        const string SWOX_DLL = "swox.dll";

        [DllImport(SWOX_DLL, CharSet = CharSet.Ansi)]
        internal static extern int GetEbicsJobNumber();

        [DllImport(SWOX_DLL, CharSet = CharSet.Ansi)]
        internal static extern int GetEbicsJobState();

        /// <summary>
        /// Each StringBuilder is followed by an int giving its buffer size; give each StringBuilder
        /// at least that capacity so the native side has room to write. jobId, jobType and bc are
        /// passed by reference so the call can set them.
        /// </summary>
        [DllImport(SWOX_DLL, CharSet = CharSet.Ansi)]
        internal static extern int GetEbicsJob(ref int jobId, ref int jobType,
            StringBuilder jobDetail, int jobDetailLen, StringBuilder contract, int contractLen,
            StringBuilder filename, int filenameLen, StringBuilder modemIni, int modemIniLen,
            ref int bc, StringBuilder logPath, int logPathLen, StringBuilder dbPath, int dbPathLen);

        [DllImport(SWOX_DLL, CharSet = CharSet.Ansi)]
        internal static extern int SaveJobResult(string jobNr, int jobRc, string jobStart, string jobEnd,
            string protocolFile, string jobRcText, string filename, string logFile, string reserved,
            string protocol, int bc);

        /// <summary>
        /// result is an output buffer, but unlike GetEbicsJob no size is passed with it, so its
        /// capacity has to be large enough on its own.
        /// </summary>
        [DllImport(SWOX_DLL, CharSet = CharSet.Ansi)]
        internal static extern int FTX_AddContract(string dbDir, int protocolType, string contractFile,
            string bic, string partnerId, string userId, string reserved1, string reserved2,
            string reserved3, StringBuilder result);

        [DllImport(SWOX_DLL, CharSet = CharSet.Ansi)]
        internal static extern int SetEbicsContractDetails(string contractFile, string partnerId, string userId);

        /// <summary>
        /// Returns IntPtr.Zero when the library can't be loaded; Marshal.GetLastWin32Error gives no
        /// reason here, because SetLastError is not set.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        internal static extern IntPtr LoadLibrary(string fileName);

        /// <summary>
        /// Returns the number of characters copied into returnedString; size must not exceed that
        /// StringBuilder's capacity.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        internal static extern int GetPrivateProfileStringA(string section, string key, string defaultValue,
            StringBuilder returnedString, int size, string fileName);
    }
}
