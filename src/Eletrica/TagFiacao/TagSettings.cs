/*
 * Holds the tag placement settings and stores them as indented JSON in a file under the user's
 * roaming application data folder. Load returns the saved settings, or a fresh object with the
 * property defaults when the file is missing, unreadable or holds null. Save writes the current
 * object, creating the folder first. Both directions use the same JsonSerializerOptions.
 */
using System;
using System.IO;
using System.Text.Json;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.TagFiacao
{
    internal class TagSettings
    {
        /// <summary>
        /// Rebuilt on every access from the application data folder plus a folder name and a file
        /// name obtained from StringCipher.
        /// </summary>
        private static string CaminhoArquivo =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                StringCipher.DecryptString(Module.ByteBlob39.Bytes39, Module.KeyBlob.Key, Module.IvBlob.Iv),
                StringCipher.DecryptString(Module.ByteBlob40.Bytes40, Module.KeyBlob.Key, Module.IvBlob.Iv));

        public static TagSettings Load()
        {
            try
            {
                if (File.Exists(CaminhoArquivo))
                {
                    var json = File.ReadAllText(CaminhoArquivo);
                    // Matching is case-insensitive. Properties absent from the file keep the
                    // initializer defaults below, since the object is built with its default
                    // constructor before the file's values are set.
                    var conf = JsonSerializer.Deserialize<TagSettings>(json, _jsonOptions);
                    if (conf != null) return conf;
                }
            }
            catch (Exception ex)
            {
                // Read or parse errors are only logged, and the caller then gets the defaults.
                Logger.Error(StringCipher.DecryptString(Module.ByteBlob41.Bytes41, Module.KeyBlob.Key, Module.IvBlob.Iv), ex);
            }
            return new TagSettings(); // Retorna o padrão se não existir
        }

        public bool Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(CaminhoArquivo);
                // CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                var json = JsonSerializer.Serialize(this, _jsonOptions);
                // Replaces any previous file in full.
                File.WriteAllText(CaminhoArquivo, json);
                return true;
            }
            catch (Exception ex)
            {
                // A failed save is logged and returns false, so the caller can tell the user.
                Logger.Error(StringCipher.DecryptString(Module.ByteBlob42.Bytes42, Module.KeyBlob.Key, Module.IvBlob.Iv), ex);
                return false;
            }
        }

        /// <summary>
        /// These defaults apply when no file exists and to any property the file leaves out.
        /// </summary>
        public string NomeFamiliaTag { get; set; } = StringCipher.DecryptString(Module.ByteBlob43.Bytes43, Module.KeyBlob.Key, Module.IvBlob.Iv);
        public double ComprimentoMinimoCm { get; set; } = 10.0; // Padrão: 10cm
        public string NomeParametroIdConduite { get; set; } = StringCipher.DecryptString(Module.ByteBlob44.Bytes44, Module.KeyBlob.Key, Module.IvBlob.Iv);
        public string Param_Numero { get; set; } = StringCipher.DecryptString(Module.ByteBlob45.Bytes45, Module.KeyBlob.Key, Module.IvBlob.Iv);
        public string Param_Bitola { get; set; } = StringCipher.DecryptString(Module.ByteBlob46.Bytes46, Module.KeyBlob.Key, Module.IvBlob.Iv);
        public string Param_Fase { get; set; } = StringCipher.DecryptString(Module.ByteBlob47.Bytes47, Module.KeyBlob.Key, Module.IvBlob.Iv);
        public string Param_Neutro { get; set; } = StringCipher.DecryptString(Module.ByteBlob48.Bytes48, Module.KeyBlob.Key, Module.IvBlob.Iv);
        public string Param_Terra { get; set; } = StringCipher.DecryptString(Module.ByteBlob49.Bytes49, Module.KeyBlob.Key, Module.IvBlob.Iv);
        public string Param_Retorno { get; set; } = StringCipher.DecryptString(Module.ByteBlob50.Bytes50, Module.KeyBlob.Key, Module.IvBlob.Iv);

        private static JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
    }
}
