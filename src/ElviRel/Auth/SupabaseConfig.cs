/*
 * Holds two decrypted configuration strings and exposes them, after Base64 decoding, as the
 * Supabase key and URL. Decryption runs once in the static initializer, while every property
 * access repeats the Base64 decode. If decoding fails, the error is logged and a decrypted
 * fallback string is returned instead.
 */
using System;
using System.Text;

using ElviRel;

namespace ElviRel.Auth
{
    public static class SupabaseConfig
    {

        private static readonly string _k = StringCipher.DecryptString(Module.buu.jde, Module.dh.dux, Module.dg.duv);
        private static readonly string _u = StringCipher.DecryptString(Module.buv.jdg, Module.dh.dux, Module.dg.duv);

        public static string SupabaseKey => Decimate(_k);

        public static string SupabaseUrl => Decimate(_u);

        private static string Decimate(string encoded)
        {
            try
            {
                var data = Convert.FromBase64String(encoded);
                return Encoding.UTF8.GetString(data);
            }
            catch (Exception ex)
            {
                Utils.Logger.Error(StringCipher.DecryptString(Module.bus.jda, Module.dh.dux, Module.dg.duv), ex);
                return StringCipher.DecryptString(Module.but.jdc, Module.dh.dux, Module.dg.duv);
            }
        }
    }
}
