/*
 * Extracts base64-encoded documents from a Finnova_EDocs XML file into files next to it, then
 * deletes the XML. RunJob walks the root's children in order: each FILENAME sets the name for the
 * FILE elements after it, and GetTargetFilename picks a numbered name when that name is taken. Any
 * error stops the run silently and leaves the source file in place.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Listen
{
   class ClassFinnovaEDocs
   {
      #region local vars
      private readonly string sourceFile;
      #endregion

      #region > C'tor
      public ClassFinnovaEDocs(string sourceFile)
      {
         this.sourceFile = sourceFile;
      }
      #endregion

      #region Internal
      internal void RunJob()
      {
         if (!File.Exists(sourceFile))
         {
            return;
         }

         try
         {
            var xDoc = new XmlDocument();
            xDoc.Load(sourceFile);
            // From the document node this selects only a root element named Finnova_EDocs; any
            // other root yields no nodes, and the source file is still deleted.
            var xEDocs = xDoc.SelectNodes("Finnova_EDocs");

            foreach (XmlNode xEDoc in xEDocs)
            {
               var fileName = string.Empty;

               foreach (XmlNode xField in xEDoc.ChildNodes)
               {
                  if (xField.Name == "FILENAME")
                  {
                     fileName = xField.InnerText;
                  }
                  else if (xField.Name == "FILE")
                  {
                     // Example: source "C:\in\d.xml" with FILENAME "x\a.pdf" gives
                     // "C:\in\d.xml.a.pdf", since only the file-name part of FILENAME is kept.
                     var targetFile = sourceFile + "." + Path.GetFileName(fileName);
                     if (File.Exists(targetFile))
                     {
                        targetFile = GetTargetFilename(targetFile);
                     }

                     var content = Convert.FromBase64String(xField.InnerText);
                     var fileStream = File.OpenWrite(targetFile);
                     var bw = new BinaryWriter(fileStream);

                     bw.Write(content);
                     bw.Close();
                  }
               }
            }

            File.Delete(sourceFile);
         }
         catch (Exception)
         {
            // nix
         }

      }
      #endregion

      #region Local

      /// <summary>
      /// Inserts a three-digit counter before the extension and returns the first free name, so
      /// "d.xml.a.pdf" becomes "d.xml.a.000.pdf", then ".001" and so on. Braces are doubled so
      /// string.Format keeps them literal; the loop has no upper bound.
      /// </summary>
      private string GetTargetFilename(string targetBaseName)
      {
         var ext = Path.GetExtension(targetBaseName);
         var baseName = targetBaseName.Substring(0, targetBaseName.Length - ext.Length).Replace("{", "{{").Replace("}", "}}") + ".{0}" + ext.Replace("{", "{{").Replace("}", "}}");

         var runningNr = 0;
         while (true)
         {
            var targetName = string.Format(baseName, runningNr.ToString("000"));
            if (!File.Exists(targetName))
            {
               return targetName;
            }
            runningNr++;
         }
      }
      #endregion

   }
}
