/*
 * Builds one identifier for the machine and caches it for the rest of the process. The raw value
 * starts as a decrypted default, which a value read from a 64-bit HKLM registry key can replace. A
 * second registry key is tried when that leaves it empty, and machine name, user name and
 * processor count are used as a last resort. The raw value, a decrypted separator and the machine
 * name are hashed with SHA-256, and each byte is formatted into the result string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using ElviRel;
using Microsoft.Win32;

namespace ElviRel.Auth
{
    public static class MachineIdProvider
    {
        /// <summary>
        /// Marked volatile so other threads see the cached value. Two threads arriving together may
        /// both compute the ID, and the last write is kept.
        /// </summary>
        private static volatile string _cachedId;

        public static string GetMachineId()
        {
            if (_cachedId != null) return _cachedId;

            // The fallbacks below run only while this default and the first registry read leave
            // rawId null or empty.
            string rawId = StringCipher.DecryptString(Module.btk.jak, Module.dh.dux, Module.dg.duv);

            try
            {
                // Registry64 reads the 64-bit view even from a 32-bit process.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var cryptKey = baseKey.OpenSubKey(StringCipher.DecryptString(Module.btl.jam, Module.dh.dux, Module.dg.duv)))
                {
                    if (cryptKey != null)
                    {
                        var val = cryptKey.GetValue(StringCipher.DecryptString(Module.btm.jao, Module.dh.dux, Module.dg.duv));
                        // Any non-null value replaces rawId, even an empty one, and an empty value
                        // lets the second lookup run.
                        if (val != null) rawId = val.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.Warn(StringCipher.DecryptString(Module.btn.jaq, Module.dh.dux, Module.dg.duv) + ex.Message);
            }

            if (string.IsNullOrEmpty(rawId))
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var prodIdKey = baseKey.OpenSubKey(StringCipher.DecryptString(Module.bto.jas, Module.dh.dux, Module.dg.duv)))
                    {
                        if (prodIdKey != null)
                        {
                            // Tries one value name, then a second if the first is absent. Blank
                            // text and one specific decrypted value are rejected.
                            var val = prodIdKey.GetValue(StringCipher.DecryptString(Module.btp.jau, Module.dh.dux, Module.dg.duv)) ?? prodIdKey.GetValue(StringCipher.DecryptString(Module.btq.jaw, Module.dh.dux, Module.dg.duv));
                            if (val != null && !string.IsNullOrWhiteSpace(val.ToString()) && val.ToString() != StringCipher.DecryptString(Module.btr.jay, Module.dh.dux, Module.dg.duv))
                            {
                                rawId = val.ToString();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.Logger.Warn(StringCipher.DecryptString(Module.bts.jba, Module.dh.dux, Module.dg.duv) + ex.Message);
                }
            }

            if (string.IsNullOrEmpty(rawId))
            {
                // For example, machine PC01, user user1 and 8 processors give "PC01-user1-8". This
                // value differs between users on the same machine.
                rawId = $"{Environment.MachineName}-{Environment.UserName}-{Environment.ProcessorCount}";
            }

            // The machine name is appended even when it is already in rawId, so the same raw value
            // hashes differently after the machine is renamed.
            _cachedId = GetSha256Hash(rawId + StringCipher.DecryptString(Module.btv.jbg, Module.dh.dux, Module.dg.duv) + Environment.MachineName);
            return _cachedId;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the input and joins the 32 bytes in order, each formatted with
        /// a decrypted format string.
        /// </summary>
        private static string GetSha256Hash(string input)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    sb.Append(bytes[i].ToString(StringCipher.DecryptString(Module.btw.jbi, Module.dh.dux, Module.dg.duv)));
                }
                return sb.ToString();
            }
        }
    }
}
