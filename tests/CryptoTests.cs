using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FileCrypt.Crypto;
using Xunit;

namespace FileCrypt.Tests
{
    /// <summary>
    /// Krypterar och dekrypterar filer som huvudfönstret gör; en klass, eftersom händelserna är statiska.
    /// </summary>
    public class CryptoTests
    {
        /// <summary>
        /// -1 means no progress event has arrived since the last reset.
        /// </summary>
        private static int lastPrg = -1;

        /// <summary>
        /// A static constructor runs once, so each handler is added once however many test
        /// instances are made.
        /// </summary>
        static CryptoTests()
        {
            // One handler for both classes, as the window subscribes it.
            RC2CryptoClass.ProgressChanged += OnProgressChanged;
            TripleDESCryptoClass.ProgressChanged += OnProgressChanged;
        }

        private static void OnProgressChanged(int prgInt)
        {
            lastPrg = prgInt;
        }

        [Fact]
        public async Task RC2RoundTrip()
        {
            await RoundTrip((f, n, p) => RC2CryptoClass.EncryptFile(f, n, p), (f, n, p) => RC2CryptoClass.DecryptFile(f, n, p));
        }

        [Fact]
        public async Task TripleDESRoundTrip()
        {
            await RoundTrip((f, n, p) => TripleDESCryptoClass.EncryptFile(f, n, p), (f, n, p) => TripleDESCryptoClass.DecryptFile(f, n, p));
        }

        [Fact]
        public async Task MissingFileOrWrongPasswordGivesNoPlainBytes()
        {
            string filePath = WritePlainFile(out byte[] plain);

            // The error box waits for OK: a helper thread closes it.
            Task<bool> missing = RC2CryptoClass.EncryptFile(filePath + ".missing", filePath + ".out", "secret");
            CloseFormsUntil(missing);
            Assert.False(await missing);

            Assert.True(await TripleDESCryptoClass.EncryptFile(filePath, filePath + ".enc", "secret"));
            Task<bool> wrongPwd = TripleDESCryptoClass.DecryptFile(filePath + ".enc", filePath + ".dec", "wrong");
            CloseFormsUntil(wrongPwd);
            // The result is not asserted; ReadAllBytes needs the output file to exist, and its
            // bytes must differ from the plain ones.
            await wrongPwd;
            Assert.NotEqual(plain, File.ReadAllBytes(filePath + ".dec"));
        }

        private static async Task RoundTrip(Func<string, string, string, Task<bool>> encrypt, Func<string, string, string, Task<bool>> decrypt)
        {
            string filePath = WritePlainFile(out byte[] plain);

            lastPrg = -1;
            Assert.True(await encrypt(filePath, filePath + ".enc", "secret"));
            byte[] cipher = File.ReadAllBytes(filePath + ".enc");
            // 32 bytes of salt, 8 of IV, then PKCS7 padding to the 8-byte block.
            Assert.Equal(32 + 8 + plain.Length + (8 - plain.Length % 8), cipher.Length);
            // Skips the 40 bytes of salt and IV to reach the ciphertext.
            Assert.NotEqual(plain, cipher.Skip(40).Take(plain.Length));
            Assert.Equal(100, lastPrg);

            lastPrg = -1;
            Assert.True(await decrypt(filePath + ".enc", filePath + ".dec", "secret"));
            Assert.Equal(plain, File.ReadAllBytes(filePath + ".dec"));
            Assert.Equal(100, lastPrg);
        }

        // A few thousand varied bytes in a new temporary folder.
        private static string WritePlainFile(out byte[] plain)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            plain = new byte[5001];
            new Random(7).NextBytes(plain);
            File.WriteAllBytes(Path.Combine(dir, "plain.bin"), plain);
            return Path.Combine(dir, "plain.bin");
        }

        // Closes each open form, the error box among them, until the task is done.
        private static void CloseFormsUntil(Task task)
        {
            new Thread(() =>
            {
                while (!task.IsCompleted)
                {
                    // The copy lets forms close without changing the collection being walked;
                    // BeginInvoke runs each Close on the form's own thread.
                    foreach (Form openForm in Application.OpenForms.Cast<Form>().ToArray())
                        openForm.BeginInvoke((Action)openForm.Close);
                    Thread.Sleep(200);
                }
            }).Start();
        }
    }
}
