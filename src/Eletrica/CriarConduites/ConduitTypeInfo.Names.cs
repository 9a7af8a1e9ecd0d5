namespace ElviRel.Comandos.Eletrica.CriarConduites
{
    public partial class ConduitTypeInfo
    {
        /// <summary>
        /// Readies a type or size-table name for tokenizing: underscores count as spaces and the
        /// ends are trimmed. Null gives an empty text.
        /// </summary>
        private static string PrepareName(string name) =>
            (name ?? string.Empty).Replace('_', ' ').Trim();
    }
}
