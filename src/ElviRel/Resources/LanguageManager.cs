using System.Collections.Generic;

namespace ElviRel.Resources
{
    /// <summary>
    /// The user texts looked up by key. Portuguese is the add-in's one language, so the table is
    /// plain; an unknown key comes back as itself.
    /// </summary>
    public static class LanguageManager
    {
        private static readonly Dictionary<string, string> Textos = new Dictionary<string, string>
        {
            [Translations.DimensionarCircuitos.Dialogs.ErrorHeader] = "Dimensionamento de Circuitos",
            [Translations.DimensionarCircuitos.Dialogs.ErrorFound] = "Ainda há ",
            [Translations.DimensionarCircuitos.Dialogs.ErrorFooter] = " circuito(s) com erro. Corrija-os ou ignore os erros para aplicar o dimensionamento.",
            [Translations.DimensionarCircuitos.Dialogs.HandlerName] = "Verificação do Dimensionamento de Circuitos",
            [Translations.DimensionarCircuitos.Logger.AutoSelectError] = "Erro ao selecionar os elementos do circuito: ",
            [Translations.DimensionarCircuitos.Logger.PreciseSelectError] = "Erro ao selecionar o conduíte: ",
        };

        public static string T(string key) => key != null && Textos.TryGetValue(key, out string texto) ? texto : key;
    }

    /// <summary>The keys of <see cref="LanguageManager"/>'s table, by command.</summary>
    public static class Translations
    {
        public static class DimensionarCircuitos
        {
            public static class Dialogs
            {
                public const string ErrorHeader = "DimensionarCircuitos.Dialogs.ErrorHeader";
                public const string ErrorFound = "DimensionarCircuitos.Dialogs.ErrorFound";
                public const string ErrorFooter = "DimensionarCircuitos.Dialogs.ErrorFooter";
                public const string HandlerName = "DimensionarCircuitos.Dialogs.HandlerName";
            }

            public static class Logger
            {
                public const string AutoSelectError = "DimensionarCircuitos.Logger.AutoSelectError";
                public const string PreciseSelectError = "DimensionarCircuitos.Logger.PreciseSelectError";
            }
        }
    }
}
