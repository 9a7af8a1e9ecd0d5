namespace ElviRel.Security
{
    /// <summary>
    /// The key that decodes these texts is not in the project's files, so no decoder is written:
    /// Descriptografar hands back the text as it is stored.
    /// </summary>
    public static class CriptografiaHelper
    {
        public static string Descriptografar(string texto) => texto;
    }
}
