// Stand-in for Windows CryptoAPI's CryptDeriveKey behind PasswordDeriveBytes, which Mono lacks.
// Compiled into FileCrypt only off Windows (see src/FileCrypt.csproj and README.md).
using System.Linq;
using System.Text;

namespace System.Security.Cryptography
{
    public class PasswordDeriveBytes : IDisposable
    {
        private byte[] pwdBytes;
        private byte[] saltBytes;

        /// <summary>
        /// Keeps the password and the salt; hash name and iterations do not enter CryptDeriveKey.
        /// </summary>
        public PasswordDeriveBytes(string strPassword, byte[] rgbSalt, string strHashName, int iterations)
        {
            // Iterations are never checked here, while .NET's class throws
            // ArgumentOutOfRangeException for a count below one.
            pwdBytes = Encoding.UTF8.GetBytes(strPassword);
            saltBytes = rgbSalt;
        }

        /// <summary>
        /// The salt given to the constructor.
        /// </summary>
        public byte[] Salt
        {
            get { return saltBytes; }
        }

        /// <summary>
        /// Derives a key as CryptoAPI's CryptDeriveKey does: from the hash of the password alone.
        /// </summary>
        public byte[] CryptDeriveKey(string algname, string alghashname, int keySize, byte[] rgbIV)
        {
            using (HashAlgorithm myHash = HashAlgorithm.Create(alghashname))
            {
                byte[] pwdHash = myHash.ComputeHash(pwdBytes);
                byte[] key = new byte[keySize / 8];
                if (algname != "3DES")
                {
                    Array.Copy(pwdHash, key, key.Length);
                    return key;
                }
                // 3DES: H(pad36) followed by H(pad5C), each pad xored with the password hash.
                byte[] pad36 = new byte[64];
                byte[] pad5C = new byte[64];
                for (int i = 0; i < 64; i++)
                {
                    pad36[i] = (byte)(0x36 ^ (i < pwdHash.Length ? pwdHash[i] : 0));
                    pad5C[i] = (byte)(0x5C ^ (i < pwdHash.Length ? pwdHash[i] : 0));
                }
                byte[] both = myHash.ComputeHash(pad36).Concat(myHash.ComputeHash(pad5C)).ToArray();
                Array.Copy(both, key, key.Length);
                return key;
            }
        }

        /// <summary>
        /// Clears the password bytes.
        /// </summary>
        public void Dispose()
        {
            Array.Clear(pwdBytes, 0, pwdBytes.Length);
        }
    }
}
