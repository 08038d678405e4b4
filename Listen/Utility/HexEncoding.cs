using System;
using System.Text;

namespace Listen.Utility
{
   /// <summary>
   /// Hex text to bytes, for the code lists' and the EBICS contract file's IV and key.
   /// </summary>
   public static class HexEncoding
   {
      /// <summary>
      /// Every pair of hex digits gives one byte; characters that are no hex digit, and a last
      /// unpaired digit, are skipped and counted in 'discarded'.
      /// </summary>
      public static byte[] GetBytes(string hexString, out int discarded)
      {
         discarded = 0;
         var digits = new StringBuilder(hexString.Length);
         foreach (char c in hexString)
         {
            if (Uri.IsHexDigit(c))
            {
               digits.Append(c);
            }
            else
            {
               discarded++;
            }
         }
         if (digits.Length % 2 != 0)
         {
            discarded++;
            digits.Length -= 1;
         }

         var bytes = new byte[digits.Length / 2];
         for (int i = 0; i < bytes.Length; i++)
         {
            bytes[i] = Convert.ToByte(digits.ToString(i * 2, 2), 16);
         }
         return bytes;
      }
   }
}
