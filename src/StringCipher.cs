/*
 * Decrypts byte arrays into UTF-8 strings with AES-256 in CBC mode. Both the 32-byte key and the
 * 16-byte IV are derived from the password and salt with PBKDF2 over 1000 iterations.
 */
using System.IO;
using System.Security.Cryptography;

#pragma warning disable CA1416 // Validate platform compatibility

public static class StringCipher
{

    internal static string DecryptString(byte[] cipher, byte[] salt, byte[] pwd)
    {
        byte[] decrypted = null;
        using (var ms = new MemoryStream())
        {
            using (var alg = new RijndaelManaged())
            {
                alg.KeySize = 256;
                alg.BlockSize = 128;
                var key = new Rfc2898DeriveBytes(pwd, salt, 1000);
                // Key and IV come from one derivation stream: the first 32 bytes become the key
                // and the next 16 the IV, so the order of these two calls matters.
                alg.Key = key.GetBytes(alg.KeySize / 8);
                alg.IV = key.GetBytes(alg.BlockSize / 8);
                alg.Mode = CipherMode.CBC;
                using (var cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(cipher, 0, cipher.Length);
                    // Closing the stream writes the last block and strips the PKCS7 padding before
                    // ms is read; a wrong key or damaged input throws here.
                    cs.Close();
                }
                decrypted = ms.ToArray();
                key.Dispose();
                return System.Text.Encoding.UTF8.GetString(decrypted);
            }
        }
    }
}
#pragma warning restore CA1416 // Validate platform compatibility
