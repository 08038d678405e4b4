/*
 * Declares the three ANSI entry points of swox.dll that ClassElStreichliste1 uses to fetch a job
 * and report its result. Each output StringBuilder is paired with its capacity so the DLL knows
 * how much it may write; the shown callers ignore the int results.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Listen
{
   public class FtxWrapper
   {
      const string SWOX_DLL = "swox.dll";

      [DllImport(SWOX_DLL, CharSet = CharSet.Ansi)]
      public static extern int EStrlGetRequestedJob(ref int action, StringBuilder sourceFile, int sourceFileBufferLen, StringBuilder target, int targetBufferLen, StringBuilder log, int logBufferLen, StringBuilder iv, int ivBufferLen, StringBuilder key, int keyBufferLen);

      [DllImport(SWOX_DLL, CharSet = CharSet.Ansi)]
      public static extern int EStrlSetGenKeyJobResult(string newIv, string newKey);

      [DllImport(SWOX_DLL, CharSet = CharSet.Ansi)]
      public static extern int EStrlSetCreateBinFromTxtJobResult(string newTargetFile, string newIv, string newKey);
   }
}
