using System;
using System.IO;

namespace NorviVo
{
    /// <summary>
    /// The A005 signature of an upload file (RSA PKCS#1 v1.5, SHA-256 over the file's bytes,
    /// INI key) as UserSignatureData
    /// </summary>
    internal class ClassSignFile
    {
        private ClassKeyHandling keysIni;

        public ClassSignFile(ClassKeyHandling keysIni, ClassKeyHandling keysHiaAuth, ClassKeyHandling keysHiaCryp)
        {
            this.keysIni = keysIni;
        }

        public string GetFileSignatureDataDoc(string file, string partnerId, string userId)
        {
            byte[] signature = keysIni.GetRsaProvider().SignData(File.ReadAllBytes(file), "SHA256");
            ClassSign sign = new ClassSign(null, null, null);
            return sign.CreateSignatureDataDocument("A005", Convert.ToBase64String(signature), partnerId, userId);
        }
    }
}
