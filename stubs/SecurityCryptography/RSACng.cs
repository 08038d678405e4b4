// Stand-in for CLR Security's Security.Cryptography.RSACng (Windows CNG, which does not run under
// Mono and is served by no registry): just the members the program calls, doing real RSA
// encryption over the framework's RSA.
using System.Security.Cryptography;

namespace Security.Cryptography
{
    public enum AsymmetricPaddingMode
    {
        None = 1,
        Pkcs1 = 2,
        Oaep = 4,
        Pss = 8
    }

    public sealed class RSACng
    {
        private readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

        public AsymmetricPaddingMode EncryptionPaddingMode { get; set; } = AsymmetricPaddingMode.Oaep;

        public string SignatureAlgorithm
        {
            get { return rsa.SignatureAlgorithm; }
        }

        public void ImportParameters(RSAParameters parameters)
        {
            rsa.ImportParameters(parameters);
        }

        public byte[] EncryptValue(byte[] plaintext)
        {
            return rsa.Encrypt(plaintext, EncryptionPaddingMode == AsymmetricPaddingMode.Oaep);
        }

        public void Clear()
        {
            rsa.Clear();
        }
    }
}
