/*
 * Builds, encrypts and queries lists of 100 codes held as XML in a typed DataSet, for jobs fetched
 * from the native swox.dll. RunJob asks the DLL for an action and dispatches it. Action 1 parses
 * the first semicolon-separated line of a text file into DataSetListen1 tables via GenerateListe
 * and writes them Rijndael-encrypted. Action 2 only creates a fresh IV and key, and action 3
 * decrypts a list with GetOneCode and returns a single code. IV and key travel as hex strings
 * between the DLL and the crypto helpers, and WriteLog appends to the job's log path or to a
 * default file until that path is known.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Listen.Utility;
using System.Data;
using System.Data.OleDb;

namespace Listen
{
   class ClassElStreichliste1
   {
      #region Local vars
      /// <summary>
      /// Empty until RunJob receives a log path from the DLL; WriteLog falls back to log\Listen.Log
      /// under the startup directory while it is empty.
      /// </summary>
      private string logFile = string.Empty;
      /// <summary>
      /// Compared case-insensitively with the IV and key strings in GetOneCode; a match replaces
      /// both by values read from the local database.
      /// </summary>
      private const string OFFICE_WINGS = "OFFICE-WINGS"; // GetOfficeWingsKeyParts() does the magic
      /// <summary>
      /// Formatted with {0} as the startup directory holding OffDaten.MDB and offsys.mdw, while {1}
      /// and {2} are the two parts below, joined as {2}{1} for Password and as {1}{2} for User ID.
      /// </summary>
      private const string CONNECTIONSTRINGTEMPLATE = "Jet OLEDB:Global Partial Bulk Ops=2;Jet OLEDB:Registry Path=;Jet OLEDB:Database Locking Mode=1;Jet OLEDB:Database Password=;Data Source=\"{0}\\OffDaten.MDB\";Password={2}{1};Jet OLEDB:Engine Type=5;Jet OLEDB:Global Bulk Transactions=1;Provider=\"Microsoft.Jet.OLEDB.4.0\";Jet OLEDB:System database=\"{0}\\offsys.mdw\";Jet OLEDB:SFP=False;Extended Properties=;Mode=Share Deny None;Jet OLEDB:New Database Password=;Jet OLEDB:Create System Database=False;Jet OLEDB:Don't Copy Locale on Compact=False;Jet OLEDB:Compact Without Replica Repair=False;User ID={1}{2};Jet OLEDB:Encrypt Database=False";
      private const string userPart1 = "DB_CRED_PART_1";
      private const string userPart2 = "DB_CRED_PART_2";
      #endregion

      #region GetOneCode
      /// <summary>
      /// Decrypts sourceFile and returns the code whose CodeNr matches requestedCode, also giving
      /// that zero-based position in reqPosition. The request is either a number from 1 to 100 or a
      /// letter plus a number. The list must hold exactly one row for the position, with a
      /// non-empty code, or an exception is thrown.
      /// </summary>
      public string GetOneCode(string sourceFile, string requestedCode, string ivString, string keyString, out int reqPosition)
      {
         // * parameters checked in 'SaveStreichlisteEncrypted()' and 'ReadEncryptedStreichliste()'

         if (!File.Exists(sourceFile))
         {
            throw new FileNotFoundException("Cannot find file.", sourceFile);
         }

         if (ivString.ToUpper() == OFFICE_WINGS || keyString.ToUpper() == OFFICE_WINGS)
         {
            WriteLog("GetOneCode(): GetOfficeWingsKeyParts.");
            // Both outputs are overwritten even if only one string held the marker; a missing
            // parameter row leaves an empty string, which ReadEncryptedStreichliste rejects with
            // ArgumentNullException.
            GetOfficeWingsKeyParts(out ivString, out keyString);
         }

         DataSetListen1 streichliste = new DataSetListen1();
         WriteLog("GetOneCode(): ReadEncryptedStreichliste.");
         ReadEncryptedStreichliste(ref streichliste, sourceFile, ivString, keyString);
         
         WriteLog(string.Format("GetOneCode(): Evaluate position of '{0}'.", requestedCode));
         int position = 0;
         if ((requestedCode[0] < '0' || requestedCode[0] > '9'))
         {
            // <== Convert to 'numeric position'
            requestedCode = requestedCode.ToUpper();
            position = Convert.ToInt32(requestedCode.Substring(1)) - 1;
            switch (requestedCode[0])
            {
               case 'B':
                  position += 10;
                  break;
               case 'C':
                  position += 20;
                  break;
               case 'D':
                  position += 30;
                  break;
               case 'E':
                  position += 40;
                  break;
               case 'F':
                  position += 50;
                  break;
               case 'G':
                  position += 60;
                  break;
               case 'H':
                  position += 70;
                  break;
               case 'I':
                  position += 80;
                  break;
               case 'J':
               case 'K':
                  position += 90;
                  break;
            }
         }
         else
         {
            position = Convert.ToInt32(requestedCode) - 1; // e.g. '2' means position = '1' 
         }
         WriteLog(string.Format("GetOneCode(): Position: {0}.", position));

         // Out-of-range positions fall back to the first code instead of failing: "0" and "A0"
         // give -1 and "101" gives 100, and all of these end as 0.
         if (position < 0) position = 0;
         if (position > 99) position = 0;

         WriteLog(string.Format("GetOneCode(): Search code using: 'CodeNr = {0}'.", position));
         // Lists built by AddDataTableListe1Records have CodeNr 0 to 99 once each, so any clamped
         // position matches one row.
         DataSetListen1.DataTableListe1Row[] codes = (DataSetListen1.DataTableListe1Row[])streichliste.DataTableListe1.Select(string.Format("CodeNr = {0}", position));
         string code = null;
         if (codes.Length == 1)
         {
            code = codes[0].Code;
         }
         else
         {
            WriteLog(string.Format("No code found. (codes.Length == {0}; DataTableListe1.Count == {1})", codes.Length, streichliste.DataTableListe1.Count));
         }

         if (string.IsNullOrEmpty(code))
         {
            throw new Exception(string.Format("Cannot find the requested code. (Found: {0} elements.)", codes.Length));
         }

         // return position in 'reqPosition'
         reqPosition = position;
         // return code
         return code;
      }

      /// <summary>
      /// Reads the IV from T_Parameter row ID 10 and the key from row ID 11 in OffDaten.MDB next to
      /// the executable, through the Jet 4.0 OLE DB provider.
      /// </summary>
      private void GetOfficeWingsKeyParts(out string ivString, out string keyString)
      {
         ivString = keyString = string.Empty;

         var path = Application.StartupPath;
         var connectString = string.Format(CONNECTIONSTRINGTEMPLATE, path, userPart1, userPart2);

         OleDbConnection connection = null;
         try
         {
            connection = new OleDbConnection(connectString);
            connection.Open();
         }
         catch (Exception ex)
         {
            // In the template the password is userPart2 followed by userPart1 and the user ID is
            // the reverse, so each pair is masked before the connection string goes into the
            // exception message.
            connectString = connectString.Replace(userPart2 + userPart1, "[pwd]");
            connectString = connectString.Replace(userPart1 + userPart2, "[uid]");

            throw new Exception(string.Format("Cannot open database.\r\n\r\nConnection: '{0}'.)", connectString), ex);
         }

         OleDbCommand command = null;
         OleDbDataReader dataReader = null;
         // AND binds tighter than OR, so this matches IDs 10 and 11 only where Mandant_ID is 0 and
         // Typ is 0.
         string sSQL = "SELECT ID, StringParam FROM T_Parameter WHERE (Mandant_ID = 0) AND (Typ = 0) AND (ID = 10) OR (Mandant_ID = 0) AND (Typ = 0) AND (ID = 11)";
         try
         {
            command = new OleDbCommand(sSQL, connection);
            dataReader = command.ExecuteReader();

            while (dataReader.Read())
            {
               // The cast needs the ID column to come back as a 32-bit integer; any other type
               // throws and is reported as "Cannot read T_Parameter".
               switch ((int)dataReader["ID"])
               {
                  case 10:
                     ivString = dataReader["StringParam"].ToString();
                     break;
                  case 11:
                     keyString = dataReader["StringParam"].ToString();
                     break;
               }
            }
            dataReader.Close();
            connection.Close();
         }
         catch (Exception ex)
         {
            if (dataReader != null && !dataReader.IsClosed)
            {
               dataReader.Close();
            }
            if(connection.State == System.Data.ConnectionState.Open)
            {
               connection.Close();
            }
            
            throw new Exception("Cannot read T_Parameter", ex);
         }
      }
      #endregion

      #region GenerateListe
      /// <summary>
      /// Generate a binary 'targetfile' (xml) based on the info that is delivered in 'txtSourceFile'.
      /// </summary>
      /// <param name="txtSourceFile"></param>
      /// <param name="binTargetDir"></param>
      /// <returns>'targetfile' (xml) used.</returns>
      public string GenerateListe(string txtSourceFile, string binTargetDir, string ivString, string keyString)
      {
         // * parameters checked in 'SaveStreichlisteEncrypted()' and 'ReadEncryptedStreichliste()'

         // 0) Read info
         FileStream inputFileStream = null;
         StreamReader inputReader = null;

         var dataLine = string.Empty;

         if (!File.Exists(txtSourceFile))
         {
            throw new FileNotFoundException("Cannot find file.", txtSourceFile);
         }

         try
         {
            inputFileStream = new FileStream(txtSourceFile, FileMode.Open);
            inputReader = new StreamReader(inputFileStream, Encoding.Default);
            // read only the 1st line
            if (!inputReader.EndOfStream)
            {
               // Only the first line is used; an empty file leaves dataLine empty, so the length
               // check below rejects it.
               dataLine = inputReader.ReadLine();
            }
         }
         catch(Exception ex)
         {
            if (inputReader != null)
            {
               inputReader.Close();
            }
            if (inputFileStream != null)
            {
               inputFileStream.Close();
            }

            throw ex;
         }
         inputReader.Close();
         inputFileStream.Close();

         // 1) Check 'infoline'
         if (dataLine.Length < 400)
         {
            throw new Exception("Invalid Fileformat. Data line is too short.");
         }

         var semicolonCount = CountSemicolons(dataLine);
         // 101 semicolons give at least 102 fields: BC, contract and the 100 codes that
         // AddDataTableListe1Records reads from fields 2 to 101.
         if (semicolonCount < 101)
         {
            var ex = new Exception(string.Format("Invalid Fileformat. Missing data fields (';' count = {0}.",semicolonCount));
            throw ex;
         }

         var bc = ReadField(dataLine, 0);
         var contract = ReadField(dataLine, 1);

         int iBc;
         try
         {
            iBc = Convert.ToInt32(bc);
         }
         catch(Exception ex)
         {
            throw new Exception("Invalid BC number.", ex);
         }
         
         if (contract.Length == 0)
         {
            throw new Exception("Invalid contract number/id.");
         }

         var targetFile = binTargetDir;
         // Ensures exactly one backslash separates the directory from the file name.
         if(targetFile[targetFile.Length - 1] != '\\')
         {
            targetFile += "\\";
         }
         // Example: binTargetDir "C:\out", BC "0042" and contract "A7" give "C:\out\42.A7.xml",
         // because the BC is written from its parsed int.
         targetFile += string.Format("{0}.{1}.xml", iBc, contract);

         // 2) Create 'targetfile' in memory
         var streichliste1 = new DataSetListen1();
         // 2.a) DataTableDataSetInfo
         this.AddDataTableDataSetInfoRecord(ref streichliste1);
         // 2.a) DataTableContract1
         this.AddDataTableContract1Record(ref streichliste1, contract, iBc, out string contractId);
         // 2.b) DataTableListe1
         this.AddDataTableListe1Records(ref streichliste1, contractId, dataLine);

         // 3) Save & Return 'targetfile' as xml - File
         streichliste1.WriteXml(targetFile);
         
         // The plain XML written just above is replaced here, since SaveStreichlisteEncrypted
         // deletes the existing file and writes the encrypted one under the same name.
         try
         {
            SaveStreichlisteEncrypted(streichliste1, targetFile, ivString, keyString);
         }
         catch (Exception)
         {
            // The plain list written above must not stay behind when the encrypted save fails.
            File.Delete(targetFile);
            throw;
         }

         return targetFile;
      }
      #endregion

      #region GenerateKey
      /// <summary>
      /// Takes the random IV and key that a new RijndaelManaged creates with its default 128-bit
      /// block and 256-bit key, so ivString holds 32 and keyString 64 uppercase hex digits.
      /// </summary>
      public void GenerateKey(out string ivString, out string keyString)
      {
         var keyAndIVGenerator = new System.Security.Cryptography.RijndaelManaged();
         ivString = ToHexString(keyAndIVGenerator.IV);
         keyString = ToHexString(keyAndIVGenerator.Key);
      }
      #endregion

      #region private AddDataTableListe1Records
      /// <summary>
      /// Adds exactly 100 rows with CodeNr 0 to 99, each linked to the contract row by contractId
      /// and marked unused; the first empty code aborts generation with an exception.
      /// </summary>
      private void AddDataTableListe1Records(ref DataSetListen1 streichliste, string contractId, string dataLine)
      {
         DataSetListen1.DataTableListe1Row row1 = null;
         for (int i = 0; i < 100; i++)
         {
            row1 = streichliste.DataTableListe1.NewDataTableListe1Row();
            row1.VertragID = contractId;
            row1.CodeNr = i;
            row1.Code = ReadField(dataLine, i + 2); // first two columns mst be ignored.
            if (string.IsNullOrEmpty(row1.Code))
            {
               throw new Exception("Code list is not complete. Empty/missing code fileds detected.");
            }
            row1.Used = false;
            streichliste.DataTableListe1.AddDataTableListe1Row(row1);
         }
      }
      #endregion

      #region private AddDataTableContract1Record
      private void AddDataTableContract1Record(ref DataSetListen1 streichliste, string contract, int bc, out string contractId)
      {

         var row1 = streichliste.DataTableContract1.NewDataTableContract1Row();
         // A fresh GUID per generation links the contract row to its list rows, so two lists from
         // the same contract get different IDs.
         row1.VertragID = contractId = Guid.NewGuid().ToString();
         row1.VertragNummer = contract;
         row1.BC = bc;
         row1.EingelesenAm = DateTime.Now;
         row1.AddInfo = string.Empty;
         streichliste.DataTableContract1.AddDataTableContract1Row(row1);

      }
      #endregion

      #region private AddDataTableDataSetInfoRecord
      private void AddDataTableDataSetInfoRecord(ref DataSetListen1 streichliste)
      {
         
         var row1 = streichliste.DataTableDataSetInfo.NewDataTableDataSetInfoRow();
         row1.Version = 1;
         streichliste.DataTableDataSetInfo.AddDataTableDataSetInfoRow(row1);

      }
      #endregion

      #region private ReadField
      /// <summary>
      /// Returns the field after fieldIndex semicolons, or an empty string if the line has fewer
      /// semicolons; the last field is cut at the first CR or LF. Example: for "7;AB;x\r", index 1
      /// gives "AB", index 2 gives "x" and index 5 gives "".
      /// </summary>
      private string ReadField(string dataLine, int fieldIndex)
      {
         var result = string.Empty;

         int startPos = 0;
         while(fieldIndex > 0)
         {
            var pos = dataLine.IndexOf(';', startPos);
            if(pos >= 0)
            {
               startPos = pos + 1;
            }
            else
            {
               return result;
            }
            fieldIndex -= 1;
         }

         var endPos = dataLine.IndexOf(';', startPos);
         if (endPos >= 0)
         {
            result = dataLine.Substring(startPos, endPos - startPos);
            return result;
         }

         result = dataLine.Substring(startPos);
         endPos = result.IndexOf('\r');
         if (endPos >= 0)
         {
            result = result.Substring(0, endPos);
         }
         endPos = result.IndexOf('\n');
         if (endPos >= 0)
         {
            result = result.Substring(0, endPos);
         }
         return result;

      }
      #endregion

      #region private CountSemicolons
      /// <summary>
      /// Counts every semicolon by searching again from the character after each hit; "a;b;" gives
      /// 2 and a line without one gives 0.
      /// </summary>
      private int CountSemicolons(string dataLine)
      {
         var semicolonCount = 0;
         var currPos = -1;
         do 
	      { 
            currPos = dataLine.IndexOf(';', currPos+1);
            if (currPos >=0)
            {
               semicolonCount += 1;
            }
	      } while (currPos >=0);
         return semicolonCount;
      }
      #endregion

      #region SaveStreichlisteEncrypted
      /// <summary>
      /// Encrypts the DataSet's XML with Rijndael using the hex-encoded IV and key and writes it to
      /// targetFile. GetOneCode reads it back through ReadEncryptedStreichliste, which needs the
      /// same IV and key.
      /// </summary>
      private void SaveStreichlisteEncrypted(DataSetListen1 streichliste, String targetFile, string ivString, string keyString)
      {
         if (streichliste == null)
         {
            throw new ArgumentNullException("streichliste");
         }
         if (String.IsNullOrEmpty(targetFile))
         {
            throw new ArgumentNullException("targetFile");
         }
         if (String.IsNullOrEmpty(ivString))
         {
            throw new ArgumentNullException("ivString");
         }
         if (String.IsNullOrEmpty(keyString))
         {
            throw new ArgumentNullException("keyString");
         }

         FileStream fs = null;
         System.Security.Cryptography.CryptoStream cryptoStream = null;
         StreamWriter streamWriter = null;
         System.Security.Cryptography.RijndaelManaged rijndael = null;

         try
         {
            int dummy;

            rijndael = new System.Security.Cryptography.RijndaelManaged();
            // The decoded byte lengths must suit Rijndael, 16 bytes for the default IV and 16, 24
            // or 32 for the key, otherwise the setter throws.
            rijndael.IV = HexEncoding.GetBytes(ivString, out dummy);
            rijndael.Key = HexEncoding.GetBytes(keyString, out dummy);

            System.Security.Cryptography.ICryptoTransform encryptor = rijndael.CreateEncryptor(rijndael.Key, rijndael.IV);

            // File.OpenWrite does not truncate an existing file, so deleting first leaves no old
            // bytes behind the encrypted data.
            if (File.Exists(targetFile))
            {
               File.Delete(targetFile);
            }

            fs = File.OpenWrite(targetFile);
            cryptoStream = new System.Security.Cryptography.CryptoStream(fs, encryptor, System.Security.Cryptography.CryptoStreamMode.Write);
            streamWriter = new StreamWriter(cryptoStream);

            streichliste.WriteXml(streamWriter);
         }
         finally
         {
            // The writer is closed first so it flushes into the CryptoStream, which then writes
            // the final padded block before the file stream closes; the later Close calls on
            // streams already closed are no-ops.
            if (streamWriter != null)
            {
               streamWriter.Close();
            }
            if (cryptoStream != null)
            {
               cryptoStream.Close();
            }
            if (fs != null)
            {
               fs.Close();
            }
            // Clear the RijndaelManaged object.
            if (rijndael != null)
            {
               rijndael.Clear();
            }
         }
      }
      #endregion

      #region ReadEncryptedStreichliste
      /// <summary>
      /// Decrypts sourceFile with the hex-encoded IV and key and loads its XML into the given
      /// DataSet. An IV or key that differs from the one used to write shows up as an exception
      /// from decryption or from ReadXml, which is rethrown.
      /// </summary>
      private void ReadEncryptedStreichliste(ref DataSetListen1 streichliste, string sourceFile, string ivString, string keyString)
      {
         if (streichliste == null)
         {
            throw new ArgumentNullException("streichliste");
         }
         if (String.IsNullOrEmpty(sourceFile))
         {
            throw new ArgumentNullException("sourceFile");
         }
         if (String.IsNullOrEmpty(ivString))
         {
            throw new ArgumentNullException("ivString");
         }
         if (String.IsNullOrEmpty(keyString))
         {
            throw new ArgumentNullException("keyString");
         }
         if (!File.Exists(sourceFile))
         {
            throw new FileNotFoundException(sourceFile);
         }

         FileStream fs = null;
         System.Security.Cryptography.CryptoStream cs = null;
         StreamReader streamReader = null;
         System.Security.Cryptography.RijndaelManaged rijndael = null;
         try
         {
            int dummy;

            rijndael = new System.Security.Cryptography.RijndaelManaged();
            rijndael.IV = HexEncoding.GetBytes(ivString, out dummy);
            rijndael.Key = HexEncoding.GetBytes(keyString, out dummy);

            System.Security.Cryptography.ICryptoTransform decryptor = rijndael.CreateDecryptor(rijndael.Key, rijndael.IV);

            fs = File.OpenRead(sourceFile);
            cs = new System.Security.Cryptography.CryptoStream(fs, decryptor, System.Security.Cryptography.CryptoStreamMode.Read);
            streamReader = new StreamReader(cs);

            streichliste.ReadXml(streamReader);
         }
         catch(Exception ex)
         {
            // Each stream is closed with its own errors ignored, because closing a CryptoStream
            // over bad data can throw again; setting the variables to null keeps the finally block
            // from closing them a second time.
            if (streamReader != null)
            {
               try
               {
                  streamReader.Close();
               }
               catch (Exception)
               {
               }
               streamReader = null;
            }
            if (cs != null)
            {
               try
               {
                  cs.Close();
               }
               catch (Exception)
               {
               }
               cs = null;
            }
            if (fs != null)
            {
               fs.Close();
               fs = null;
            }
            // Clear the RijndaelManaged object.
            if (rijndael != null)
            {
               rijndael.Clear();
               rijndael = null;
            }
            throw ex;            
         }
         finally
         {
            if (streamReader != null)
            {
               streamReader.Close();
            }
            if (cs != null)
            {
               cs.Close();
            }
            if (fs != null)
            {
               fs.Close();
            }
            // Clear the RijndaelManaged object.
            if (rijndael != null)
            {
               rijndael.Clear();
            }
         }
      }
      #endregion

      #region private ToHexString
      /// <summary>
      /// Writes two uppercase hex digits per byte, high nibble first; { 0x3F, 0xA0 } gives "3FA0".
      /// </summary>
      private static string ToHexString(byte[] bytes)
      {
         const string hexChars = "0123456789ABCDEF";
         var chars = new char[bytes.Length * 2];
         for (var i = 0; i < bytes.Length; i++) {
             int b = bytes[i];
             chars[i * 2] = hexChars[b >> 4];
             chars[i * 2 + 1] = hexChars[b & 0xF];
         }
         return new string(chars);
      }
		#endregion

      #region internal RunJob
      /// <summary>
      /// Asks the DLL for one job and runs it: action 1 turns a text file into an encrypted list, 2
      /// generates a new IV and key, and 3 fetches a code; other values do nothing. Exceptions from
      /// the job reach only the log.
      /// </summary>
      internal void RunJob()
      {
         WriteLog("*** Start Listen (ClassElStreichliste1::RunJob())");

         int nAktion = -1;
         int STRING_HUGE = 512;
         int STRING_BIG = 128;

         StringBuilder sSourceFile = new StringBuilder(STRING_HUGE);
         StringBuilder sTarget = new StringBuilder(STRING_HUGE);
         StringBuilder sLog = new StringBuilder(STRING_HUGE);
         StringBuilder sIV = new StringBuilder(STRING_BIG);
         StringBuilder sKey = new StringBuilder(STRING_BIG);
         
         try
         {
            // The DLL fills each StringBuilder up to the capacity passed after it; for action 3
            // the target buffer carries the requested code instead of a directory.
            FtxWrapper.EStrlGetRequestedJob(ref nAktion, sSourceFile, STRING_HUGE, sTarget, STRING_HUGE, sLog, STRING_HUGE, sIV, STRING_BIG, sKey, STRING_BIG);
            WriteLog(string.Format("Got job ({0},'{1}','{2}','{3}',..)", nAktion, sSourceFile.ToString(), sTarget.ToString(), sLog.ToString()));

            // The two WriteLog calls made before this point still go to the default log file.
            logFile = sLog.ToString();

            WriteLog("\r\n*** Start Listen - RunJob:" + string.Format("Got job ({0},'{1}','{2}','{3}',..)", nAktion, sSourceFile.ToString(), sTarget.ToString(), sLog.ToString()));
         }
         catch (Exception ex)
         {
            // Without a job the log path is unknown, so the error is shown on screen instead.
            MessageBox.Show(ex.ToString());
            return;
         }

         try
         {
            switch (nAktion)
            {
               case 1:
                  JobCreateBinFromTxt(sSourceFile.ToString(), sTarget.ToString(), sIV.ToString(), sKey.ToString());
                  break;
               case 2:
                  JobGenerateNewKeys();
                  break;
               case 3:
                  JobGetOneCode(sSourceFile.ToString(), sTarget.ToString(), sIV.ToString(), sKey.ToString());
                  break;
            }
         }
			catch (Exception ex)
         {
            WriteLog("Exception: " + ex.ToString());
         }
      }

      private void JobCreateBinFromTxt(string txtSourceFile, string binTargetDir, string ivString, string keyString)
      {
         // An empty IV creates a new IV and key pair that replaces any key passed in; the pair
         // actually used is reported back with the file name.
         if (string.IsNullOrEmpty(ivString))
         {
            // Generate Keys
            WriteLog("Generate Key");
            GenerateKey(out ivString, out keyString);
         }

         WriteLog("Generate Liste");
         var created = GenerateListe(txtSourceFile, binTargetDir, ivString, keyString);
         WriteLog(string.Format("Finished create bin (target: {0}", created));

         FtxWrapper.EStrlSetCreateBinFromTxtJobResult(created, ivString, keyString);
      }

      private void JobGenerateNewKeys()
      {
         GenerateKey(out string newIv, out string newKey);
         FtxWrapper.EStrlSetGenKeyJobResult(newIv, newKey);
      }

      private void JobGetOneCode(string sourceFile, string requestedCode, string ivString, string keyString)
      {
         WriteLog(string.Format("JobGetOneCode ('{0}','{1}')",sourceFile,requestedCode));
         var codeReq = GetOneCode(sourceFile, requestedCode, ivString, keyString, out int reqPos);
         WriteLog(string.Format("Got code at position {0}.", reqPos));

         // The code goes back through the create-bin result function in the file-name slot.
         // ivString and keyString are passed as received, so an OFFICE-WINGS marker returns
         // unchanged, because GetOneCode replaces only its own copies.
         FtxWrapper.EStrlSetCreateBinFromTxtJobResult(codeReq, ivString, keyString);
      }
      #endregion

      #region private / WriteLog
      /// <summary>
      /// Appends one line stamped with the local time in yyyy.MM.dd HH.mm.ss form, opening and
      /// closing the file on each call. A write failure is shown in a message box only when a job
      /// log path is set; failures on the default log are ignored.
      /// </summary>
      private void WriteLog(string logLine)
      {
         string logFilename;
         if (string.IsNullOrEmpty(logFile))
         {
            logFilename = Path.Combine(Application.StartupPath, "log\\Listen.Log");
         }
         else
         {
            logFilename = logFile;
         }

         StreamWriter sw = null;
         try
         {
            sw = new StreamWriter(logFilename, true);
            sw.WriteLine("{0} - {1}", DateTime.Now.ToString("yyyy.MM.dd HH.mm.ss"), logLine);
         }
         catch (Exception ex)
         {
            if (!string.IsNullOrEmpty(logFile))
            {
               MessageBox.Show(@"Error: Cannot write to '" + logFilename + "'\r\n\r\nErrormessage:\r\n" + logLine + "\r\n\r\nWriteLog Exception::\r\n" + ex.ToString(), "MACtool.exe - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
         }
         finally
         {
            if (sw != null)
            {
               sw.Close();
               sw.Dispose();
            }
         }
      }
      #endregion

   }
}
