/*
 * Writes the base64 attachments of an e-banking MESSAGEDOWNLOAD_RESPONSE XML file into files in
 * the same directory and records each written path back into the XML. An attachment that already
 * has a localFilename child is skipped, so another run over the same file writes only new
 * attachments. File names come from GetTargetFilename, built from today's date, a counter and the
 * original name. The XML is saved only at the end; an exception is swallowed and leaves it
 * unsaved, without markers for files written in that run.
 */
using System;
using System.IO;
using System.Xml;

namespace Listen
{
   class ClassSellazaEBankingEDocs
   {
      #region local vars
      readonly string sourceFile;
      #endregion

      #region > C'tor
      public ClassSellazaEBankingEDocs(string sourceFile)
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

         var sourceFileInfo = new FileInfo(sourceFile);
         var targetDir = sourceFileInfo.DirectoryName;

         try
         {
            var xDoc = new XmlDocument();
            xDoc.Load(sourceFile);

            // Get attachments
            var xAttachmentNodes = xDoc.SelectNodes("MESSAGEDOWNLOAD_RESPONSE/table/record/ATTACHMENT_LIST/ATTACHMENT");
            foreach (XmlNode xNode in xAttachmentNodes)
            {
               // Placeholder for 'localFilename'
               var xLocalFilename = xNode.SelectSingleNode("localFilename");
               if (xLocalFilename != null)
               {
                  continue;  // 'File already created'
               }
            
               // Get 'additional info' for creating valid 'filename'
               var xOriginalFilename = xNode.SelectSingleNode("CONTENT_FILENAME");
               // Attachments without CONTENT_FILENAME are saved under the name content.pdf.
               var sOriginalFilename = xOriginalFilename == null ? "content.pdf" : xOriginalFilename.InnerText;

               // Create valid 'targetfileName' ==> {targetDir}{year}.{month}.{day}.{running Number}.{original filename)
               var targetFilename = this.GetTargetFilename(targetDir, sOriginalFilename);

               // Decode 'CONTENT_DATA' as bytes
               var xContentData = xNode.SelectSingleNode("CONTENT_DATA");
               if (xContentData == null)
               {
                  // Only this attachment is skipped; the markers of the others are still saved.
                  continue; // 'No content'
               }
               var content = Convert.FromBase64String(xContentData.InnerText);
               var fileStream = File.OpenWrite(targetFilename);
               var bw = new BinaryWriter(fileStream);
               bw.Write(content);
               bw.Close();
               
               // Put targetFilename as 'localFilename'
               var parentNode = xContentData.ParentNode;
               // The marker is appended to the attachment element itself, the parent of
               // CONTENT_DATA, where the check at the top of the loop looks for it on the next
               // run.
               var xLocalFilenameNode = xDoc.CreateNode(XmlNodeType.Element,"localFilename",string.Empty);
               xLocalFilenameNode.InnerText = targetFilename;
               parentNode.AppendChild(xLocalFilenameNode);
            }
            xDoc.Save(sourceFile);

         }
			catch (Exception)
         {
            // nix
         }

      }
      #endregion

      #region Local
      /// <summary>
      /// Builds "{targetDir}\yyyy.MM.dd.NNN.{name}" with a counter starting at 000 and returns the
      /// first name not on disk. For example, report.pdf on a day whose 000 file exists gets the
      /// 001 name. After 10000 tries it returns the last candidate, the one numbered 9999.
      /// </summary>
      private string GetTargetFilename(string targetDir, string origFilename)
      {
         // Create baseFilename
         var baseTargetName = Path.Combine(targetDir, DateTime.Today.ToString("yyyy.MM.dd") + ".{0}." + Path.GetFileName(origFilename).Replace("{", "{{").Replace("}", "}}"));
       
         // Find first zero-based-running-number that does not exist as file.
         int runningNr = 0;
         var targetName = string.Empty;
         do
         {
            targetName = string.Format(baseTargetName,runningNr.ToString("000"));
            if(!File.Exists(targetName))
            {
               return targetName;
            }
            runningNr++;
         }
         while (runningNr < 10000);

         return targetName;
      }
      #endregion

   }
}
