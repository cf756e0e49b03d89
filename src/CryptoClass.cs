using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FileCrypt.Crypto
{
    /// <summary>
    /// Helpers for salt generation and for clearing key buffers in memory.
    /// </summary>
    public class CryptoSecurity
    {
        [DllImport("Kernel32.dll", EntryPoint = "RtlZeroMemory")]
        static extern void ZeroMemory(IntPtr dest, IntPtr size);

        /// <summary>
        /// GetNonZeroBytes fills the whole array, so the salt never contains a 0x00 byte.
        /// </summary>
        public static byte[] GenerateRandomSalt(int saltSize = 32)
        {
            using (var crypto = new RNGCryptoServiceProvider())
            {
                byte[] salt = new byte[saltSize];
                crypto.GetNonZeroBytes(salt);
                return salt;
            }
        }

        /// <summary>
        /// Zeroes length bytes starting at handle. The caller must keep the memory pinned or
        /// unmanaged and valid for that whole range.
        /// </summary>
        public static void ZeroMem(IntPtr handle, int length)
        {
            ZeroMemory(handle, (IntPtr) length);
        }

    }

    /// <summary>
    /// Encrypts and decrypts whole files with RC2 in CBC mode, with a password-derived key. Each
    /// encrypted file carries its own salt and IV.
    /// </summary>
    public class RC2CryptoClass
    {
        /// <summary>
        /// Eventhanterare för när prcentdisplay uppdateras
        /// </summary>
        /// <param name="prgInt">Heltal för proecentdisplay.</param>
        public delegate void ProgressChangedEventHandler(int prgInt);

        /// <summary>
        /// Eventhanterare för när procentdisplayen uppdateras.
        /// </summary>
        public static event ProgressChangedEventHandler ProgressChanged;


        /// <summary>
        /// Krypterar vald fil med angiven nyckel och sparar med angiven filsökväg.
        /// </summary>
        /// <param name="filePath">Filsökvägen till filen som ska krypteras (med själva filnamnet)</param>
        /// <param name="newFilePath">Filsökvägen där den krypterade filen sparas.</param>
        /// <param name="pwdKey">Nyckeln som kryptering ska använda.</param>
        /// <returns></returns>
        public async static Task<bool> EncryptFile(string filePath, string newFilePath, string pwdKey, int keySize = 128)
        {
            // The file work runs on the thread pool so the calling UI thread is not blocked.
            bool result = await Task.Run(() =>
            {
                try
                {
                    // Create a new RC2 object and open 2 filestreams, one for input and one for output.
                    using (RC2CryptoServiceProvider mySym = new RC2CryptoServiceProvider())
                    {
                    // KeySize is set first because CryptDeriveKey reads mySym.KeySize. A size the
                    // algorithm does not support throws here and is reported through the catch.
                    mySym.KeySize = keySize;

                    // Mode and padding must be the same in DecryptFile, because they are not
                    // recorded in the file.
                    mySym.Mode = CipherMode.CBC;
                    mySym.Padding = PaddingMode.PKCS7;

                        // Open the files and create a datastream to read from file & write to file.
                        using (BufferedStream readAsBuffAsyncFromFile = new BufferedStream(File.OpenRead(filePath), 67108864))
                        using (BufferedStream writeAsBuffAsyncToFile = new BufferedStream(File.Open(newFilePath, FileMode.Create, FileAccess.ReadWrite), 67108864))
                        using (PasswordDeriveBytes passderivebytes = new PasswordDeriveBytes(pwdKey, CryptoSecurity.GenerateRandomSalt(32), "SHA1", 8192))
                        {

                            // Create variables to help with read and write.
                            byte[] bin = new byte[128]; //This is intermediate storage for the encryption.
                            long rdlen = 0;              //This is the total number of bytes read.
 
                            mySym.GenerateIV();
                                
                            // The key buffer is kept in a local so it can be pinned and zeroed
                            // later, since the Key property only returns copies.
                            byte[] key = passderivebytes.CryptDeriveKey("RC2", "SHA1", mySym.KeySize, mySym.IV); //Kept, because the Key property only returns copies.
                            mySym.Key = key;
                                
                            // Pinning keeps the array at a fixed address, so AddrOfPinnedObject
                            // still points at this buffer when it is zeroed.
                            GCHandle gch = GCHandle.Alloc(key, GCHandleType.Pinned);

                            // The output file starts with the 32-byte salt, then the IV, then the
                            // ciphertext. DecryptFile reads the header back in this order and with
                            // these sizes, so changing the salt size or the order here breaks
                            // decryption of files already written.
                            writeAsBuffAsyncToFile.Write(passderivebytes.Salt, 0, passderivebytes.Salt.Length); //Salt is stored, because it is needed for decrypt
                            writeAsBuffAsyncToFile.Write(mySym.IV, 0, mySym.IV.Length); //IV is written to file aswell, because it is needed for decrypt.

                            // PKCS7 padding makes the ciphertext a whole number of 8-byte blocks,
                            // and it always adds at least one block. An empty input therefore
                            // still produces 8 bytes of ciphertext after the header.
                            using (CryptoStream encStream = new CryptoStream(writeAsBuffAsyncToFile, mySym.CreateEncryptor(key, mySym.IV), CryptoStreamMode.Write))
                            {
                                long totalBytes = readAsBuffAsyncFromFile.Length;
                                int len;
                                //Read from the input file, than encrypt and write to the out file.
                                do
                                {
                                    len = readAsBuffAsyncFromFile.Read(bin, 0, bin.Length); //Read set length from inlut file

                                    rdlen = rdlen + len; //Total read length of bytes.

                                    // An empty input reports 100 instead of dividing by zero.
                                    // Otherwise, for example, 128 of 1000 bytes gives 12.8, which
                                    // rounds to 13.
                                    ProgressChanged(totalBytes == 0 ? 100 : (int)Math.Round(((decimal)rdlen / totalBytes) * 100)); //Progressbar in form event hnadler.
                                    
                                    // On the last pass len is 0 and nothing is written. The
                                    // closing padded block is written when encStream is disposed.
                                    encStream.Write(bin, 0, len); //Write from len from the input to the other file.

                                } while (len != 0); // Is 0 if it is the end of the file.
                                
                            }
                            //Zeromem för nyckeln.
                            CryptoSecurity.ZeroMem(gch.AddrOfPinnedObject(), key.Length);
                            // Zeroing comes after encStream is disposed, so the final block is
                            // flushed before the key buffer is cleared.
                            gch.Free();
                        }
                    }
                }
                catch (Exception myException)
                {
                    // Errors are shown in a message box and returned as false, so the exception
                    // never reaches the caller.
                    MessageBox.Show("An error occured while encrypting: " + myException.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                return true;
            });
            return result;
        }

        /// <summary>
        /// Dekrypterar vald fil med angiven nyckel och sparar med angiven filsökväg.
        /// </summary>
        /// <param name="filePath">Filsökvägen till filen som ska dekrypteras (med själva filnamnet)</param>
        /// <param name="newFilePath">Filsökvägen där den dekrypterade filen sparas.</param>
        /// <param name="pwdKey">Nyckeln som dekryptering ska använda.</param>
        /// <returns></returns>
        public async static Task<bool> DecryptFile(string filePath, string newFilePath, string pwdKey, int keySize = 128)
        {
            bool result = await Task.Run(() =>
            {
                try
                {
                    // Decryption mirrors EncryptFile: same algorithm, key size, mode and padding,
                    // with the salt and IV read back from the file header.
                    using (RC2CryptoServiceProvider mySym = new RC2CryptoServiceProvider())
                    {
                    mySym.KeySize = keySize;

                    mySym.Mode = CipherMode.CBC;
                    mySym.Padding = PaddingMode.PKCS7;
                        // Open the files and create a datastream to read from file & write to file.
                        using (BufferedStream readAsBuffAsyncFromFile = new BufferedStream(File.OpenRead(filePath), 67108864))
                        using (BufferedStream writeAsBuffAsyncToFile = new BufferedStream(File.Open(newFilePath, FileMode.Create, FileAccess.ReadWrite), 67108864))
                        {

                            // Create variables to help with read and write.
                            byte[] bin = new byte[128]; //This is intermediate storage for the decryption.
                            // The IV takes one cipher block, BlockSize / 8 bytes. RC2 and
                            // TripleDES both use a 64-bit block, so this is 8 bytes, the same size
                            // that EncryptFile wrote after the salt.
                            byte[] iv = new byte[mySym.BlockSize / 8];
                            // This must match the GenerateRandomSalt(32) call in EncryptFile,
                            // because the salt length is not stored in the file.
                            byte[] salt = new byte[32];
                            // The header bytes count as read, so progress is measured against the
                            // whole file length. For example, with a 1000-byte file and one
                            // 128-byte chunk read, (40 + 128) / 1000 gives 16.8, which rounds to
                            // 17.
                            long rdlen = salt.Length + iv.Length; //This is the total number of bytes read.
                            
                            readAsBuffAsyncFromFile.Read(salt, 0, salt.Length);
                            readAsBuffAsyncFromFile.Read(iv, 0, iv.Length); 
                        
                        // The key comes out the same only if the password, salt, hash name,
                        // iteration count (8192) and keySize all match the encrypting call.
                        // keySize is not stored in the file, so the caller has to pass the same
                        // value.
                        using (PasswordDeriveBytes passderivebytes = new PasswordDeriveBytes(pwdKey, salt, "SHA1", 8192))
                        {
                                // The IV is set before deriving the key because mySym.IV is passed
                                // to CryptDeriveKey.
                                mySym.IV = iv;

                                // If the password or keySize is wrong, the final block's PKCS7
                                // padding usually fails its check when decStream is disposed. That
                                // exception reaches the catch below.
                                byte[] key = passderivebytes.CryptDeriveKey("RC2", "SHA1", mySym.KeySize, mySym.IV); //Kept, because the Key property only returns copies.
                                mySym.Key = key;

                                GCHandle gch = GCHandle.Alloc(key, GCHandleType.Pinned);
                            
                                using (CryptoStream decStream = new CryptoStream(writeAsBuffAsyncToFile, mySym.CreateDecryptor(key, mySym.IV), CryptoStreamMode.Write))
                                {
                                    long totalBytes = readAsBuffAsyncFromFile.Length;
                                    int len;
                                    //Read from the input file, then decrypt and write to the out file.
                                    while (true)
                                    {
                                        len = readAsBuffAsyncFromFile.Read(bin, 0, bin.Length);

                                        rdlen = rdlen + len; //Total read length of bytes.

                                        // ProgressChanged is raised on the thread-pool thread
                                        // started by Task.Run, so form handlers must marshal to
                                        // the UI thread.
                                        ProgressChanged((int)Math.Round(((decimal)rdlen / totalBytes) * 100)); //Progressbar in form event hnadler.

                                        // The zero-length read is checked after reporting
                                        // progress, so the last report covers the full file.
                                        if (len == 0)
                                            break; //Len should be used with decrypt. If 0, it is the end of the file.

                                        decStream.Write(bin, 0, len); //Write from len from the input to the other file.
                                    }
                                }
                            //Zeromem för nyckeln
                            CryptoSecurity.ZeroMem(gch.AddrOfPinnedObject(), key.Length);
                            gch.Free();
                            }
                        }
                    }
                }
                catch (Exception myException)
                {
                    MessageBox.Show("An error occured while decrypting: " + myException.Message + " Check the file for errors, and check if you have entered the right password. ", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                return true;
            });
            return result;
        }
    }

    /// <summary>
    /// Same file format and flow as RC2CryptoClass, but with TripleDES, a 192-bit default key and
    /// "3DES" passed to CryptDeriveKey.
    /// </summary>
    public class TripleDESCryptoClass
    {
        /// <summary>
        /// Eventhanterare för ändring av procentdisplay.
        /// </summary>
        /// <param name="prgInt">Heltal för display.</param>
        public delegate void ProgressChangedEventHandler(int prgInt);

        /// <summary>
        /// Eventhanterare för ändring av procentdisplay.
        /// </summary>
        public static event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Krypterar vald fil med angiven nyckel och sparar med angiven filsökväg.
        /// </summary>
        /// <param name="filePath">Filsökvägen till filen som ska krypteras (med själva filnamnet)</param>
        /// <param name="newFilePath">Filsökvägen där den krypterade filen sparas.</param>
        /// <param name="pwdKey">Nyckeln som kryptering ska använda.</param>
        /// <returns></returns>
        public static async Task<bool> EncryptFile(string filePath, string newFilePath, string pwdKey, int keySize = 192 )
        {
            bool result = await Task.Run(() =>
            {
                try
                {
                    // Create a new TripleDES object and open 2 filestreams, one for input and one for output.
                    using (TripleDESCryptoServiceProvider mySym = new TripleDESCryptoServiceProvider())
                    {
                    mySym.KeySize = keySize;

                    mySym.Mode = CipherMode.CBC;
                    mySym.Padding = PaddingMode.PKCS7;

                    // Open the files and create a datastream to read from file & write to file.
                    using (BufferedStream readAsBuffAsyncFromFile = new BufferedStream(File.OpenRead(filePath), 67108864))
                    using (BufferedStream writeAsBuffAsyncToFile = new BufferedStream(File.Open(newFilePath, FileMode.Create, FileAccess.ReadWrite), 67108864))
                    using (PasswordDeriveBytes passderivebytes = new PasswordDeriveBytes(pwdKey, CryptoSecurity.GenerateRandomSalt(32), "SHA1", 8192))
                    {

                        // Create variables to help with read and write.
                        byte[] bin = new byte[128]; //This is intermediate storage for the encryption.
                        long rdlen = 0;              //This is the total number of bytes read.

                        mySym.GenerateIV();

                        byte[] key = passderivebytes.CryptDeriveKey("3DES", "SHA1", mySym.KeySize, mySym.IV); //Kept, because the Key property only returns copies.
                        mySym.Key = key;

                        GCHandle gch = GCHandle.Alloc(key, GCHandleType.Pinned);

                        // Same header layout as RC2CryptoClass: a 32-byte salt, then an 8-byte IV.
                        writeAsBuffAsyncToFile.Write(passderivebytes.Salt, 0, passderivebytes.Salt.Length); //Salt is stored, because it is needed for decrypt
                        writeAsBuffAsyncToFile.Write(mySym.IV, 0, mySym.IV.Length); //IV is written to file aswell, because it is needed for decrypt.

                        using (CryptoStream encStream = new CryptoStream(writeAsBuffAsyncToFile, mySym.CreateEncryptor(key, mySym.IV), CryptoStreamMode.Write))
                        {
                            long totalBytes = readAsBuffAsyncFromFile.Length;
                            int len;
                            //Read from the input file, than encrypt and write to the out file.
                            do
                            {
                                len = readAsBuffAsyncFromFile.Read(bin, 0, bin.Length); //Read set length from inlut file

                                rdlen = rdlen + len; //Total read length of bytes.

                                ProgressChanged(totalBytes == 0 ? 100 : (int)Math.Round(((decimal)rdlen / totalBytes) * 100)); //Progressbar in form event hnadler.

                                encStream.Write(bin, 0, len); //Write from len from the input to the other file.

                            } while (len != 0); // Is 0 if it is the end of the file.

                        }
                        //Zeromem för nyckeln.
                        CryptoSecurity.ZeroMem(gch.AddrOfPinnedObject(), key.Length);
                        gch.Free();
                    }
                    }

                }
                catch (Exception myException)
                {
                    MessageBox.Show("An error occured while encrypting: " + myException.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return false;
                }
                return true;
            });
            return result;
        }

        /// <summary>
        /// Dekrypterar vald fil med angiven nyckel och sparar med angiven filsökväg.
        /// </summary>
        /// <param name="filePath">Filsökvägen till filen som ska dekrypteras (med själva filnamnet)</param>
        /// <param name="newFilePath">Filsökvägen där den dekrypterade filen sparas.</param>
        /// <param name="pwdKey">Nyckeln som dekryptering ska använda.</param>
        /// <returns></returns>
        public static async Task<bool> DecryptFile(string filePath, string newFilePath, string pwdKey, int keySize = 192)
        {
            bool result = await Task.Run(() =>
            {
                try
                    {
                        // Create a new TripleDES object and open 2 filestreams, one for input and one for output.
                        using (TripleDESCryptoServiceProvider mySym = new TripleDESCryptoServiceProvider())
                        {
                        mySym.KeySize = keySize;

                        mySym.Mode = CipherMode.CBC;
                        mySym.Padding = PaddingMode.PKCS7;


                        // Open the files and create a datastream to read from file & write to file.
                        using (BufferedStream readAsBuffAsyncFromFile = new BufferedStream(File.OpenRead(filePath), 67108864))
                        using (BufferedStream writeAsBuffAsyncToFile = new BufferedStream(File.Open(newFilePath, FileMode.Create, FileAccess.ReadWrite), 67108864))
                        {

                            // Create variables to help with decryption.
                            byte[] bin = new byte[128]; //This is intermediate storage for the decryption.
                            // The IV length comes from the block size, which must be the 8-byte IV
                            // that EncryptFile wrote.
                            byte[] iv = new byte[mySym.BlockSize / 8];
                            byte[] salt = new byte[32];
                            long rdlen = salt.Length + iv.Length; //This is the total number of bytes read.

                            readAsBuffAsyncFromFile.Read(salt, 0, salt.Length);
                            readAsBuffAsyncFromFile.Read(iv, 0, iv.Length);

                            using (PasswordDeriveBytes passderivebytes = new PasswordDeriveBytes(pwdKey, salt, "SHA1", 8192))
                            {
                                mySym.IV = iv;

                                // This must use the same algorithm name, hash, iterations and
                                // keySize as EncryptFile, or a different key is derived.
                                byte[] key = passderivebytes.CryptDeriveKey("3DES", "SHA1", mySym.KeySize, mySym.IV); //Kept, because the Key property only returns copies.
                                mySym.Key = key;

                                GCHandle gch = GCHandle.Alloc(key, GCHandleType.Pinned);

                                using (CryptoStream decStream = new CryptoStream(writeAsBuffAsyncToFile, mySym.CreateDecryptor(key, mySym.IV), CryptoStreamMode.Write))
                                {
                                    long totalBytes = readAsBuffAsyncFromFile.Length;
                                    int len;
                                    //Read from the input file, then decrypt and write to the out file.
                                    while (true)
                                    {
                                        // Each read picks up where the header reads stopped, so
                                        // only ciphertext goes to the decryptor.
                                        len = readAsBuffAsyncFromFile.Read(bin, 0, bin.Length);

                                        rdlen = rdlen + len; //Total read length of bytes.

                                        ProgressChanged((int)Math.Round(((decimal)rdlen / totalBytes) * 100)); //Progressbar in form event hnadler.

                                        // Breaking before the write means the empty final read is
                                        // never passed to decStream.
                                        if (len == 0)
                                            break; //Len should be used with decrypt. If 0, it is the end of the file.

                                        decStream.Write(bin, 0, len); //Write from len from the input to the other file.
                                    }
                                }
                                //Zeromem för nyckeln.
                                CryptoSecurity.ZeroMem(gch.AddrOfPinnedObject(), key.Length);
                                // The buffer is freed only after its contents have been zeroed.
                                gch.Free();

                            }
                        }
                        }
                    }
                    catch (Exception myException)
                    {
                        MessageBox.Show("An error occured while decrypting: " + myException.Message + " Check the file for errors, and check if you have entered the right password. ", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return false;
                    }
                return true;
            });
            return result;
        }
    }
}
