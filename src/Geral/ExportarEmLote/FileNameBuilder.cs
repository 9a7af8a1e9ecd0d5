/*
 * Turns a naming template into a file name for one sheet. It replaces {SheetNumber} and
 * {SheetName} first, then each {key} from the sheet's Parameters, and then sanitizes the result.
 * Replacement is case-sensitive, and placeholders with no match stay in the name.
 */
using System.IO;
using System.Linq;

namespace ElviRel.Comandos.Geral.ExportarEmLote
{
    public static class FileNameBuilder
    {
        public static string BuildFileName(string template, SheetItem sheet)
        {
            string nome = template;
            nome = nome.Replace("{SheetNumber}", sheet.SheetNumber ?? "");
            nome = nome.Replace("{SheetName}", sheet.Name ?? "");
            if (sheet.Parameters != null)
            {
                foreach (var param in sheet.Parameters)
                {
                    nome = nome.Replace("{" + param.Key + "}", param.Value ?? "");
                }
            }
            return SanitizeFileName(nome);
        }

        public static string SanitizeFileName(string nome)
        {
            char[] invalidos = Path.GetInvalidFileNameChars();
            // Each character that is invalid in a file name becomes an underscore, so A/101 gives
            // A_101. Leading and trailing whitespace is then trimmed.
            string limpo = string.Concat(nome.Select(c => invalidos.Contains(c) ? '_' : c));
            return limpo.Trim();
        }
    }
}
