using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using System.Xml;
using System.Security.Cryptography;
using System.IO;
using Listen.Utility;

namespace NorviVo {
	/// <summary>
	/// Class for handling XML file "client configuration data"
	/// </summary>
	internal class ClassClientConfiguration {
		private const string signatureVersion = "A005";
		private const string ivPart = "ea65b59de2abecf2f2c654ae8b9072af";
		private const string keyPart = "83dd9e51543bbcb3b4b68542b771c459b336a2611f336922865f0fb900fc9bd9";

		// This objects holds the complete contract related config data
		public DataSetClientConfig dataSetClientConfig = null;
		public ClassKeyHandling keysIni;
		public ClassKeyHandling keysHiaAuth;
		public ClassKeyHandling keysHiaCryp;

		/**************************************************************************
		 * serialization / descrialization                                        *
		 **************************************************************************/

		private string configurationName = string.Empty;
		private int configVersion = 1;
		public ClassClientConfiguration(string configurationName) {
			this.configurationName = configurationName;
		}

		/// <summary>
		/// Lädt die Config-Datei und extrahiert die RSA-Schlüssel des Teilnehmers
		/// Ist die Datei nicht vorhanden, so wird eine neue Config-Datei erzeugt.
		/// Auch werden per Zufallsgenerator neue RSA-Schlüssel erzeugt.
		/// </summary>
		public void LoadConfigData() {
			LoadConfigData(this.configurationName);
		}

		/// <summary>
		/// Lädt die Config-Datei und extrahiert die RSA-Schlüssel des Teilnehmers
		/// Ist die Datei nicht vorhanden, so wird eine neue Config-Datei erzeugt.
		/// Auch werden per Zufallsgenerator neue RSA-Schlüssel erzeugt.
		/// </summary>
		public void LoadConfigData(string configurationName) {
			dataSetClientConfig = new DataSetClientConfig();

			string targetFileName = MakeConfigFileName(configurationName);
			if (File.Exists(targetFileName)) {
				switch (configVersion) {
					case 0:
						// clear text
						dataSetClientConfig.ReadXml(targetFileName);
						break;
					case 1:
						// AES encrypted
						ReadConfigEncrypted(targetFileName);
						break;
					default:
						throw new Exception(string.Format("Unknown config version: {0}.", this.configVersion));
				}

				LoadMyRsaKeys();
			} else {
				CreateMyRsaKeys();
				SaveConfigData(configurationName);
			}

			this.configurationName = configurationName;
		}

		/// <summary>
		/// Ermittelt den effektiven Dateinamen der verwendeten Config-Datei
		/// </summary>
		/// <returns>Den Dateinamen der Konfigurationsdatei</returns>
		public string GetConfigFilename() {
			return MakeConfigFileName(this.configurationName);
		}

		/// <summary>
		/// Extract the RSA-keys of the client from the internal (DataSet) config data
		/// </summary>
		private void LoadMyRsaKeys() {
			try {
				LoadOneKey(ref keysIni, "{RSA@INI}");
				LoadOneKey(ref keysHiaAuth, "{RSA@HIA_AUTH}");
				LoadOneKey(ref keysHiaCryp, "{RSA@HIA_CRAPT}");
			} catch (Exception) {
				// will not be transmitted and refused by the configuration validation code
				// no logging here required
			}
		}

		/// <summary>
		/// Helper for the common code for ".._Hai_auth", "..._Hia_crypt", "rsa_ini" handling
		/// </summary>
		/// <param name="oneKey"></param>
		/// <param name="selectId"></param>
		private void LoadOneKey(ref ClassKeyHandling oneKey, string selectId) {
			string[] myKeys = null;

			if (dataSetClientConfig.DataTableInstitute.Rows.Count == 0) {
				throw new Exception("No entry in 'DataTableInstitute' found.");
			}
			DataSetClientConfig.DataTableInstituteRow bank = (DataSetClientConfig.DataTableInstituteRow)dataSetClientConfig.DataTableInstitute.Rows[0];
			if (bank.IsUseCertsAsKeysNull() || !bank.UseCertsAsKeys) {
				// from DataTableMyKeys
				myKeys = dataSetClientConfig.DataTableMyKeys.Where(k => k.Id == selectId).Select(k => k.Bazooga).ToArray();
				if (myKeys.Length < 1) {
					throw new Exception(string.Format("Cannot load '{0}' from config dataset.", selectId));
				}
			} else {
				// from DataTableMyCerts
				string guid = string.Empty;
				switch (selectId) {
					case "{RSA@INI}":
						guid = bank.MySignCertId;
						break;
					case "{RSA@HIA_AUTH}":
						guid = bank.MyAuthCertId;
						break;
					case "{RSA@HIA_CRAPT}":
						guid = bank.MyCryptCertId;
						break;
					default:
						throw new Exception(string.Format("Cannot LoadOneKey: unknown selectId '{0}'", selectId));
				}

				myKeys = dataSetClientConfig.DataTableMyCerts.Where(c => c.Id == guid).Select(c => c.Bazooga).ToArray();
				if (myKeys.Length < 1) {
					throw new Exception(string.Format("Cannot load '{0}' from config dataset.", selectId));
				}
			}

			oneKey = new ClassKeyHandling();
			oneKey.LoadKeyFromBlob(myKeys[0]);
		}

		/// <summary>
		/// Create a new set of RSA-keys of the client and store in XML file / DataSet
		/// </summary>
		private void CreateMyRsaKeys() {
			this.keysIni = new ClassKeyHandling();
			this.keysHiaAuth = new ClassKeyHandling();
			this.keysHiaCryp = new ClassKeyHandling();
			keysIni.CreateRsaKeys();
			keysHiaAuth.CreateRsaKeys();
			keysHiaCryp.CreateRsaKeys();

			DataSetClientConfig.DataTableMyKeysRow dataRow = null;

			dataRow = dataSetClientConfig.DataTableMyKeys.NewDataTableMyKeysRow();
			dataRow.Id = "{RSA@INI}";
			dataRow.Bazooga = Convert.ToBase64String(this.keysIni.GetKeyBlob());
			dataSetClientConfig.DataTableMyKeys.AddDataTableMyKeysRow(dataRow);

			dataRow = dataSetClientConfig.DataTableMyKeys.NewDataTableMyKeysRow();
			dataRow.Id = "{RSA@HIA_AUTH}";
			dataRow.Bazooga = Convert.ToBase64String(this.keysHiaAuth.GetKeyBlob());
			dataSetClientConfig.DataTableMyKeys.AddDataTableMyKeysRow(dataRow);

			dataRow = dataSetClientConfig.DataTableMyKeys.NewDataTableMyKeysRow();
			dataRow.Id = "{RSA@HIA_CRAPT}";
			dataRow.Bazooga = Convert.ToBase64String(this.keysHiaCryp.GetKeyBlob());
			dataSetClientConfig.DataTableMyKeys.AddDataTableMyKeysRow(dataRow);
		}

		/// <summary>
		/// Build the configuration file name to use and parse the contract's file format version
		/// </summary>
		/// <param name="configurationName">An optional path / name, e.g. "C:\data\test"</param>
		/// <returns>A filename, e.g. "C:\data\test.1.IFT.xml"</returns>
		private string MakeConfigFileName(string configurationName) {
			int dotPos = configurationName.LastIndexOf('.');
			int version;
			if (dotPos >= 0 && int.TryParse(configurationName.Substring(dotPos + 1), out version)) {
				configVersion = version;
			}
			return configurationName + ".xml";
		}

		/// <summary>
		/// Write the internal DataSet to an XML file
		/// </summary>
		public void SaveConfigData() {
			SaveConfigData(configurationName);
		}

		/// <summary>
		/// Saves the contract configuration
		/// </summary>
		/// <param name="targetConfigurationName">With a syntax like "C:\data\eClient1"  (no extension)</param>
		public void SaveConfigData(string targetConfigurationName) {
			if (dataSetClientConfig == null) {
				throw new Exception("No config loaded.");
			}

			string targetFileName = MakeConfigFileName(targetConfigurationName);
			switch (configVersion) {
				case 0:
					// clear text
					dataSetClientConfig.WriteXml(targetFileName);
					break;
				case 1:
					// AES encrypted
					SaveConfigEncrypted(targetFileName);
					break;
				default:
					throw new Exception(string.Format("Unknown config version: {0}.", this.configVersion));
			}
		}

		/// <summary>
		/// Builds a (4 character, a-z + "0"-"9") ID from a numeric counter
		/// </summary>
		/// <param name="hostid">e.g. "MYHOST"</param>
		/// <param name="partnerid">e.g. "PARTNERID"</param>
		/// <param name="orderType">must be "A006" or similar</param>
		/// <returns></returns>
		public string GetNextOrderID(string hostid, string partnerid, string orderType) {
			string characterSet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			string orderId = string.Empty;
			int id = 0;

			// find record
			DataSetClientConfig.DataTableOrderIdRow[] rows = dataSetClientConfig.DataTableOrderId.Where(oid => oid.HostID == hostid && oid.PartnerID == partnerid && oid.OrderType == orderType).ToArray();
			if (rows.Length < 1) {
				// new record
				id++;
				DataSetClientConfig.DataTableOrderIdRow newRow = dataSetClientConfig.DataTableOrderId.NewDataTableOrderIdRow();
				newRow.HostID = hostid;
				newRow.PartnerID = partnerid;
				newRow.OrderType = orderType;
				newRow.LastID = id;
				dataSetClientConfig.DataTableOrderId.AddDataTableOrderIdRow(newRow);
			} else {
				// update record
				rows[0].LastID = rows[0].LastID + 1;
				id = rows[0].LastID;
			}
			SaveConfigData();

			// convert numeric value to an ID
			for (int a = 0; a < 4; a++) {
				int rem = id % 36;
				orderId = orderId.Insert(0, characterSet.Substring(rem, 1));
				id = id / 36;
			}

			return orderId;
		}

		/// <summary>
		/// Gets the "AUT"- and "verenc"-Parts of the bank's public key
		/// </summary>
		/// <param name="hostID">The bank HostID</param>
		/// <param name="modulusAuthB64">Modulus for key AUT (base64)</param>
		/// <param name="exponentAuthB64">Exponent for key AUT  (base64)</param>
		/// <param name="versionAuth">The AUT version</param>
		/// <param name="modulusCryptB64">Modulus for the Crypting key (base64)</param>
		/// <param name="exponentCryptB64">Exponent for the Verenc key (base64)</param>
		/// <param name="versionCrypt">The crypt version</param>
		public void GetBancsPublicKeys(string hostID, out string modulusAuthB64, out string exponentAuthB64, out string versionAuth
			, out string modulusCryptB64, out string exponentCryptB64, out string versionCrypt) {
			// allow only "accepted" keys !!!!!!!!
			DataSetClientConfig.DataTablePartnerKeysRow[] rows = dataSetClientConfig.DataTablePartnerKeys.Where(k => k.HostID == hostID && k.Accepted).ToArray();
			if (rows.Length == 0) {
				throw new Exception(string.Format("No keys found (HostID: {0})", hostID));
			}
			DataSetClientConfig.DataTablePartnerKeysRow row = rows[0];

			modulusAuthB64 = row.ModulusAuthB64;
			exponentAuthB64 = row.ExponentAuthB64;
			versionAuth = row.VersionAuth;
			modulusCryptB64 = row.ModulusCryptB64;
			exponentCryptB64 = row.ExponentCryptB64;
			versionCrypt = row.VersionCrypt;
		}

		/// <summary>
		/// Checks whether the paramters delivered do differ from the values read from the configuration file
		/// </summary>
		/// <param name="bic">Institution's BIC</param>
		/// <param name="protocol">"https", "http", "file"</param>
		/// <param name="dns">The bank's DNS (for https)</param>
		/// <param name="path">URI, e.g. "/ebicsweb/ebicsweb"</param>
		/// <param name="port">Port number, e.g. 80</param>
		/// <param name="hostId">The bank's host ID, see INI letter</param>
		/// <param name="partnerId">Also called "customerNNN"</param>
		/// <param name="userid">Questions user id?</param>
		/// <param name="ebicsVersion">e.g. "H003", "H004"</param>
		/// <returns></returns>
		internal bool IsDirty(string bic, string protocol, string dns, string path
			, int port, string hostId, string partnerId, string userid, string ebicsVersion) {

			DataSetClientConfig.DataTableInstituteRow[] ins = dataSetClientConfig.DataTableInstitute.Where(i => i.BIC == bic).ToArray();

			// NOT found?
			if (ins.Length == 0) {
				return true;
			}

			DataSetClientConfig.DataTableInstituteRow bank = ins[0];
			if (bank.Protokoll != protocol) {
				return true;
			}
			if (bank.Port != port) {
				return true;
			}
			if (bank.DNS.ToLower() != dns.ToLower().Trim()) {
				return true;
			}
			if (bank.Path != path.Trim()) {
				return true;
			}
			if (bank.HostID != hostId.Trim()) {
				return true;
			}
			if (bank.PartnerID != partnerId.Trim()) {
				return true;
			}
			if (bank.UserID != userid.Trim()) {
				return true;
			}
			if (bank.EbicsVersion != ebicsVersion.Trim()) {
				return true;
			}

			// no field changes found
			return false;
		}

		/// <summary>
		/// Stores the institution's details private in the internal structure
		/// </summary>
		/// <param name="bic"></param>
		/// <param name="protocol"></param>
		/// <param name="dns"></param>
		/// <param name="path"></param>
		/// <param name="port"></param>
		/// <param name="hostId"></param>
		/// <param name="partnerId"></param>
		/// <param name="userid"></param>
		/// <param name="bankName"></param>
		/// <param name="bankOrt"></param>
		/// <param name="ebicsVersion"></param>
		internal void SaveDataTableInstitute(string bic, string protocol, string dns, string path
			, int port, string hostId, string partnerId, string userid, string bankName, string bankOrt, string ebicsVersion) {

			// read table
			DataSetClientConfig.DataTableInstituteRow[] ins = dataSetClientConfig.DataTableInstitute.Where(i => i.BIC == bic).ToArray();

			DataSetClientConfig.DataTableInstituteRow bank = null;
			bool isNew = false;
			if (ins.Length == 0) {
				isNew = true;
				bank = dataSetClientConfig.DataTableInstitute.NewDataTableInstituteRow();
				bank.BIC = bic;
				bank.InitState = 0;
				bank.UseCertsAsKeys = false;
				
				bank.SetMyAuthCertIdNull();
				bank.SetMyCryptCertIdNull();
				bank.SetMySignCertIdNull();
			} else {
				bank = ins[0];
			}

			// always update according to the parameters
			bank.Protokoll = protocol;
			bank.Port = port;
			bank.DNS = dns.ToLower().Trim();
			bank.Path = path.Trim();
			bank.HostID = hostId.Trim();
			bank.PartnerID = partnerId.Trim();
			bank.UserID = userid.Trim();
			bank.Name = bankName;
			bank.Ort = bankOrt;
			bank.EbicsVersion = ebicsVersion;

			if (isNew) {
				// add after complete initialization (required by .NET rules!)
				dataSetClientConfig.DataTableInstitute.AddDataTableInstituteRow(bank);
			}
			dataSetClientConfig.DataTableInstitute.AcceptChanges();

			SaveConfigData();
		}

		/// <summary>
		/// Reads the DataSetClientConfig.DataTableInstitute[0] structure for ProtocolEbicsAdapter
		/// </summary>
		/// <param name="bic">Institution's BIC</param>
		/// <param name="protocol">"https", "http", "file"</param>
		/// <param name="dns">The bank's DNS (for https)</param>
		/// <param name="path">URI, e.g. "/ebicsweb/ebicsweb"</param>
		/// <param name="port">Port number, e.g. 80</param>
		/// <param name="hostId">The bank's host ID, see INI letter</param>
		/// <param name="partnerId">Also called "customerNNN"</param>
		/// <param name="userid">Questions user id?</param>
		/// <param name="initState">0: none, 1: ini done, 2: hia done, 9: accepted</param>
		/// <param name="ebicsVersion">Must be one of "A004", "A005", H003", "H004"</param>
		/// <returns></returns>
		internal bool GetContractParameters(out string bic, out string protocol, out string dns, out string path, out int port, out string hostId, out string partnerId, out string userid, out int initState, out string ebicsVersion) {
			port = initState = 0;
			bic = protocol = dns = path = hostId = partnerId = userid = ebicsVersion = string.Empty;

			DataSetClientConfig.DataTableInstituteRow[] inst = dataSetClientConfig.DataTableInstitute.Select(i => i).ToArray();

			if (inst.Length == 0) {
				return false;
			}

			DataSetClientConfig.DataTableInstituteRow bank = inst[0];

			port = bank.Port;
			bic = bank.BIC;
			protocol = bank.Protokoll;
			dns = bank.DNS;
			path = bank.Path;
			hostId = bank.HostID;
			partnerId = bank.PartnerID;
			userid = bank.UserID;
			initState = bank.InitState;
			ebicsVersion = bank.EbicsVersion;

			return true;
		}

		internal void SaveInitstate(ref int newState) {
			SaveInitstate(ref newState, null, null, null);
		}

		/// <summary>
		/// if new state is more 'advanced' than the current --> write it to config DataSet
		/// </summary>
		/// <param name="newState">Proposed state -> if current state is higher, it is kept
		/// -> REF result on input is position of FRONTEND Label, i.e. starting at 1
		/// -> REF result value is function FORCES value below as actual value as decribed</param>
		/// <param name="certPublicKey"></param>
		/// <param name="certPrivateKey"></param>
		/// <param name="pwdCertPrivateKey"></param>
		internal void SaveInitstate(ref int newState, string certPublicKey, string certPrivateKey, string pwdCertPrivateKey) {
			bool hasChanged = false;
			DataSetClientConfig.DataTableInstituteRow[] inst = dataSetClientConfig.DataTableInstitute.Select(i => i).ToArray();
			if (inst.Length == 0) {
				return;
			}

			DataSetClientConfig.DataTableInstituteRow bank = inst[0];

			// Has the state effectively changed or not?
			if (bank.InitState >= newState) {
				newState = bank.InitState;
			} else {
				bank.InitState = newState;
				dataSetClientConfig.DataTableInstitute.AcceptChanges();
				hasChanged = true;
			}

			SaveInitState2OpenXml(newState);

			// HIA: get cert passed; so implicitly MyCryptCertId, MyAuthCertId and MySignCertId
			if (certPublicKey != null) {
				string certGuid = string.Empty;
				if (bank.IsMyAuthCertIdNull()) {
					// 1. bank account registration
					certGuid = bank.MyAuthCertId = System.Guid.NewGuid().ToString(); // H004: Aut = Crypt == Sign
				} else {
					// supersede keys..
					certGuid = bank.MyAuthCertId;
				}
				bank.UseCertsAsKeys = true;
				SaveCertRecord(certGuid, certPublicKey, certPrivateKey, pwdCertPrivateKey);
				bank.MyCryptCertId = certGuid;
				bank.MySignCertId = certGuid;
				SaveConfigData();
				return;
			}

			// otherwise write to harddisc..
			if (hasChanged) {
				SaveConfigData();
			}
		}

		/// <summary>
		/// Write the last successful EBICS protocol step to a separate XML file;
		/// Purpose is to inform user via FTX.DB of the current state of the connection
		/// </summary>
		/// <param name="newState">1..14</param>
		private void SaveInitState2OpenXml(int newState) {
			string xmlPath = MakeConfigFileName(configurationName) + ".State.xml";
			using (XmlWriter xmlOut = XmlWriter.Create(xmlPath)) {
				xmlOut.WriteStartDocument();
				xmlOut.WriteStartElement("ContractState");
				xmlOut.WriteAttributeString("Version", "1");
				xmlOut.WriteElementString("Type", "EBICS");
				xmlOut.WriteElementString("State", newState.ToString());
				xmlOut.WriteEndElement();
				xmlOut.WriteEndDocument();
			}
		}

		/// <summary>
		/// Store certificate details; DataSet save to disc yet pending
		/// </summary>
		/// <param name="guid"></param>
		/// <param name="certPublicKey"></param>
		/// <param name="certPrivateKey"></param>
		/// <param name="pwdCertPrivateKey"></param>
		private void SaveCertRecord(string guid, string certPublicKey, string certPrivateKey, string pwdCertPrivateKey) {
			bool isNew = false;
			DataSetClientConfig.DataTableMyCertsRow certRow = null;
			DataSetClientConfig.DataTableMyCertsRow[] rows = dataSetClientConfig.DataTableMyCerts.Where(c => c.Id == guid).ToArray();
			if (rows.Length < 1) {
				isNew = true;
				// -> add record
				certRow = dataSetClientConfig.DataTableMyCerts.NewDataTableMyCertsRow();
				certRow.Id = guid;
			} else {
				certRow = rows[0];
			}

			certRow.FilenamePublic = certPublicKey;
			certRow.FilenamePrivate = certPrivateKey;
			certRow.PwdPrivate = string.IsNullOrEmpty(pwdCertPrivateKey) ? string.Empty : pwdCertPrivateKey;

			// build bazoog string
			ClassCertificate1 cert = new ClassCertificate1(certPrivateKey);
			cert.SetPassword(pwdCertPrivateKey);
			certRow.Bazooga = cert.GetBazoogaString();

			if (isNew) {
				dataSetClientConfig.DataTableMyCerts.AddDataTableMyCertsRow(certRow);
			}
			dataSetClientConfig.DataTableMyCerts.AcceptChanges();
			return;
		}

		/// <summary>
		/// Formatierten String für TextBox auf Seite .Kontakt erstellen
		/// </summary>
		/// <returns></returns>
		internal string GetBankDaten4TextBox() {
			DataSetClientConfig.DataTableInstituteRow[] rows = dataSetClientConfig.DataTableInstitute.Select(i => i).ToArray();
			if (rows.Length == 0) {
				return string.Empty;
			}

			DataSetClientConfig.DataTableInstituteRow bank = rows[0];
			DataSetClientConfig.DataTablePartnerKeysRow[] partnerKeys = dataSetClientConfig.DataTablePartnerKeys.Where(k => k.HostID == bank.HostID).ToArray();

			string text1 = bank.Name + ", " + bank.Ort + Environment.NewLine;
			text1 += "BIC: " + bank.BIC + Environment.NewLine;
			text1 += "Host ID: " + bank.HostID + Environment.NewLine;

			if (partnerKeys.Length == 0) {
				text1 += "*** keine Schlüssel gefunden ***";
				return text1;
			}

			DataSetClientConfig.DataTablePartnerKeysRow partner = partnerKeys[0];
			text1 += "Authentifikationssignatur: " + partner.VersionAuth + Environment.NewLine;
			text1 += "Verschlüsselung: " + partner.VersionCrypt + Environment.NewLine;
			text1 += "Empfangsdatum: " + partner.TsReceived.ToString("dd.MM.yyyy HH:mm:ss") + Environment.NewLine;

			if (partner.Accepted && !partner.IsTsAccesptedNull()) {
				text1 += "Schlüssel akzeptiert: " + partner.TsAccespted + Environment.NewLine;
			}

			return text1;
		}

		/// <summary>
		/// Formatierten String für TextBox auf Seite .Kontakt erstellen
		/// </summary>
		/// <param name="isKeyAccepted">Yes, if key has been accepted already</param>
		/// <returns></returns>
		internal string GetSchluesselDaten4TextBox(out bool isKeyAccepted) {
			isKeyAccepted = false;
			DataSetClientConfig.DataTableInstituteRow[] rows = dataSetClientConfig.DataTableInstitute.Select(i => i).ToArray();
			if (rows.Length == 0) {
				return string.Empty;
			}

			DataSetClientConfig.DataTableInstituteRow bank = rows[0];
			DataSetClientConfig.DataTablePartnerKeysRow[] partnerKeys = dataSetClientConfig.DataTablePartnerKeys.Where(k => k.HostID == bank.HostID).ToArray();

			if (partnerKeys.Length == 0) {
				return "*** keine Schlüssel gefunden ***";
			}

			string text1 = string.Empty;

			DataSetClientConfig.DataTablePartnerKeysRow row = partnerKeys[0];
			string hash = CreateHash(ToHexString(Convert.FromBase64String(row.ExponentAuthB64), false),
				ToHexString(Convert.FromBase64String(row.ModulusAuthB64), false)
			);
			text1 = string.Format("Hashwert Schlüssel Authentifikation {0}:\r\n", row.VersionAuth) + hash.ToUpper() + "\r\n\r\n";

			hash = CreateHash(ToHexString(Convert.FromBase64String(row.ExponentCryptB64), false),
				ToHexString(Convert.FromBase64String(row.ModulusCryptB64), false)
			);
			text1 += string.Format("Hashwert Schlüssel Verschlüsselung {0}:\r\n", row.VersionCrypt) + hash.ToUpper();

			isKeyAccepted = row.Accepted;

			return text1;
		}

		/// <summary>
		/// Erzeuge ein Schlüssel-Hash im BANCS-Format
		/// </summary>
		/// <param name="exponent">Zeichenkette: Exponent.ToHexString</param>
		/// <param name="modulus">Zeichenkette: Modulus.ToHexString</param>
		/// <returns></returns>
		private string CreateHash(string exponent, string modulus) {
			while (exponent[0] == '0') {
				exponent = exponent.Substring(1);
			}
			while (modulus[0] == '0') {
				modulus = modulus.Substring(1);
			}

			string keyText = string.Format("{0} {1}", exponent, modulus);
			byte[] keyBytes = Encoding.ASCII.GetBytes(keyText);
			SHA256 sha256 = new SHA256Managed();
			string hash = ToHexString(sha256.ComputeHash(keyBytes), true);
			InsertCrLf(ref hash, 48);
			return hash;
		}

		private void InsertCrLf(ref string targetString, int zeilenLaenge) {
			for (int lvl = 0; ; ) {
				if (lvl + zeilenLaenge >= targetString.Length) {
					break;
				}
				lvl += zeilenLaenge;
				targetString = targetString.Insert(lvl, "\r\n");
				lvl += 2;
			}
		}

		private static string ToHexString(byte[] bytes, bool withBlanks) {
			int multi = withBlanks ? 3 : 2;

			char[] digits = new char[]{
				'0', '1', '2', '3', '4', '5', '6', '7', '8', '9',
				'a', 'b', 'c', 'd', 'e', 'f'};
			char[] chars = new char[bytes.Length * multi];

			for (int i = 0; i < bytes.Length; i++) {
				int b = bytes[i];
				chars[i * multi] = digits[b >> 4];
				chars[i * multi + 1] = digits[b & 0xF];
				if (withBlanks) {
					chars[i * multi + 2] = ' ';
				}
			}
			return new string(chars);
		}

		internal void AcceptKey() {
			DataSetClientConfig.DataTableInstituteRow[] rows = dataSetClientConfig.DataTableInstitute.Select(i => i).ToArray();
			if (rows.Length == 0) {
				throw new Exception("Kann kein Institut finden.");
			}

			DataSetClientConfig.DataTableInstituteRow bank = rows[0];
			DataSetClientConfig.DataTablePartnerKeysRow[] partnerKeys = dataSetClientConfig.DataTablePartnerKeys.Where(k => k.HostID == bank.HostID).ToArray();

			if (partnerKeys.Length == 0) {
				throw new Exception("Kann keine öffentlichen Schlüssel des Instituts finden.");
			}

			DataSetClientConfig.DataTablePartnerKeysRow row = partnerKeys[0];
			row.Accepted = true;
			row.TsAccespted = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

			dataSetClientConfig.DataTablePartnerKeys.AcceptChanges();
			SaveConfigData();
			return;
		}

		/// <summary>
		/// Collect input data for function callbackEscData_4FTX in EbicsEclient.cs
		/// </summary>
		/// <param name="contractFile"></param>
		/// <param name="bic"></param>
		/// <param name="partnerId"></param>
		/// <param name="userId"></param>
		/// <param name="initState"></param>
		/// <param name="ebicsVersion"></param>
		internal void GetData4FtxDb(out string contractFile, out string bic, out string partnerId, out string userId, out int initState, out string ebicsVersion) {
			contractFile = MakeConfigFileName(configurationName);
			bic = partnerId = userId = ebicsVersion = string.Empty;
			initState = -1;

			DataSetClientConfig.DataTableInstituteRow[] rows = dataSetClientConfig.DataTableInstitute.Select(i => i).ToArray();
			if (rows.Length == 0) {
				return;
			}
			DataSetClientConfig.DataTableInstituteRow bank = rows[0];

			bic = bank.BIC;
			partnerId = bank.PartnerID;
			userId = bank.UserID;
			initState = bank.InitState;
			ebicsVersion = bank.EbicsVersion;
		}


		/// <summary>
		/// Encrypted dump of the config DataSet to the target file
		/// </summary>
		/// <param name="targetFile"></param>
		private void SaveConfigEncrypted(string targetFile) {
			FileStream fsSource = null;
			CryptoStream cryptoStream = null;
			StreamWriter srOutput = null;
			RijndaelManaged rm = null;
			try {
				rm = new RijndaelManaged();
				int ivLen = 0;
				rm.IV = HexEncoding.GetBytes(ivPart, out ivLen);
				int keyLen = 0;
				rm.Key = HexEncoding.GetBytes(keyPart, out keyLen);

				ICryptoTransform encryptor = rm.CreateEncryptor(rm.Key, rm.IV);
				// Open the output file and wrap it in a crypto stream.

				if (File.Exists(targetFile)) {
					File.Delete(targetFile);
				}
				fsSource = File.OpenWrite(targetFile);
				cryptoStream = new CryptoStream(fsSource, encryptor, CryptoStreamMode.Write);
				srOutput = new StreamWriter(cryptoStream);

				this.dataSetClientConfig.WriteXml(srOutput);
			} finally {
				if (srOutput != null) {
					srOutput.Close();
				}
				if (cryptoStream != null) {
					cryptoStream.Close();
				}
				if (fsSource != null) {
					fsSource.Close();
				}
				if (rm != null) {
					rm.Clear();
				}
			}
		}

		/// <summary>
		/// Reads the encrypted file to an internal DataTable
		/// </summary>
		/// <param name="sourceFile">With a syntax like "C:\data\eClient1"</param>
		private void ReadConfigEncrypted(string sourceFile) {
			if (!File.Exists(sourceFile)) {
				throw new FileNotFoundException(sourceFile);
			}

			FileStream fsSource = null;
			CryptoStream cryptoStream = null;
			StreamReader srInput = null;
			RijndaelManaged rm = null;
			try {
				rm = new RijndaelManaged();

				int ivLen = 0;
				rm.IV = HexEncoding.GetBytes(ivPart, out ivLen);

				int keyLen = 0;
				rm.Key = HexEncoding.GetBytes(keyPart, out keyLen);

				ICryptoTransform decryptor = rm.CreateDecryptor(rm.Key, rm.IV);

				// Open the input file and wrap it in a crypto stream.
				fsSource = File.OpenRead(sourceFile);
				cryptoStream = new CryptoStream(fsSource, decryptor, CryptoStreamMode.Read);
				srInput = new StreamReader(cryptoStream);
				this.dataSetClientConfig.ReadXml(srInput);

			} catch (Exception ex) {
				if (srInput != null) {
					try {
						srInput.Close();
					} catch (Exception) {
					}
					srInput = null;
				}
				if (cryptoStream != null) {
					try {
						cryptoStream.Close();
					} catch (Exception) {
					}
					cryptoStream = null;
				}
				if (fsSource != null) {
					fsSource.Close();
					fsSource = null;
				}
				if (rm != null) {
					rm.Clear();
					rm = null;
				}
				throw ex;

			} finally {
				if (srInput != null) {
					srInput.Close();
				}
				if (cryptoStream != null) {
					cryptoStream.Close();
				}
				if (fsSource != null) {
					fsSource.Close();
				}
				if (rm != null) {
					rm.Clear();
				}
			}
		}

		/// <summary>
		/// Creates the H3K order data from the certificate and signs it with the private key
		/// </summary>
		/// <param name="privateKeyFile">Private key file used for the signature</param>
		/// <param name="privateKeyFilePwd">Password of the private key file</param>
		/// <param name="certificate">MyCert as public cert</param>
		/// <param name="partnerId">As string</param>
		/// <param name="userId">As string</param>
		/// <param name="ebicsXmlns">XML namespace of the order data</param>
		/// <param name="orderData">As string</param>
		/// <param name="userSignatureData">PKCS#1 signature</param>
		internal void CreateXmlAllKeyVersions(
			string privateKeyFile, string privateKeyFilePwd, ClassCertificate1 certificate,
			string partnerId, string userId, string ebicsXmlns,
			out string orderData, out string userSignatureData) {

			CreateH3KRequestOrderDataXml(certificate, partnerId, userId, ebicsXmlns, out orderData);
			Sign(privateKeyFile, privateKeyFilePwd,
				orderData, partnerId, userId,
				out userSignatureData
			);
		}

		private void Sign(string privateKeyFile, string privateKeyFilePwd, string orderData, string partnerId, string userId, out string userSignatureData) {
			userSignatureData = null;
			ASCIIEncoding textConverter = new ASCIIEncoding();
			byte[] encodedText = null;
			try {
				encodedText = textConverter.GetBytes(orderData);
				string path = privateKeyFile;
				ClassCertificate1 clientCert = new ClassCertificate1(path);
				clientCert.SetPassword(privateKeyFilePwd);

				RSACryptoServiceProvider RsaKey = (RSACryptoServiceProvider)clientCert.GetPrivateKey();
				byte[] signature = RsaKey.SignData(encodedText, new SHA256CryptoServiceProvider());

				// wrap signature in xml
				ClassSign clientsig = new ClassSign(null, null, null);
				userSignatureData = clientsig.CreateSignatureDataDocument(signatureVersion, Convert.ToBase64String(signature), partnerId, userId);
			} catch (CryptographicException ex) {
				throw new Exception("Cannot sign 'orderData'.", ex);
			}
		}

		private void CreateH3KRequestOrderDataXml(ClassCertificate1 certificate
			, string partnerId, string userId, string ebicsXmlns
			, out string orderData) {

			orderData = string.Empty;

			// 1. create orderData-XML without xml signature
			XmlWriterSettings xmlWriteSettings1 = new XmlWriterSettings();
			xmlWriteSettings1.NewLineChars = "\r\n";
			xmlWriteSettings1.NewLineHandling = NewLineHandling.Replace;
			StringBuilder stringBuilder1 = new StringBuilder();
			XmlWriter writer1 = XmlWriter.Create(stringBuilder1, xmlWriteSettings1);
			writer1.WriteStartDocument();
			writer1.WriteStartElement("H3KRequestOrderData", ebicsXmlns);
			writer1.WriteStartElement("SignatureCertificateInfo");
			certificate.GetCertificateInfo(ref writer1);
			writer1.WriteElementString("SignatureVersion", signatureVersion);
			writer1.WriteEndElement();
			writer1.WriteStartElement("AuthenticationCertificateInfo");
			certificate.GetCertificateInfo(ref writer1);
			writer1.WriteElementString("AuthenticationVersion", "X002");
			writer1.WriteEndElement();
			writer1.WriteStartElement("EncryptionCertificateInfo");
			certificate.GetCertificateInfo(ref writer1);
			writer1.WriteElementString("EncryptionVersion", "E002");
			writer1.WriteEndElement();
			writer1.WriteElementString("PartnerID", partnerId);
			writer1.WriteElementString("UserID", userId);
			writer1.WriteEndElement();
			writer1.WriteEndDocument();
			writer1.Close();

			orderData = stringBuilder1.ToString().Replace("\"utf-16\"", "\"utf-8\"");
		}
	}
}
