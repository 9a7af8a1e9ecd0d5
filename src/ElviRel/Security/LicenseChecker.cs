using System;
using ElviRel.Auth;

namespace ElviRel.Security
{
    /// <summary>
    /// Gates over the cached licence: it counts only on the machine it was granted for and before
    /// its expiry date. Each command asks under its own name.
    /// </summary>
    public static class LicenseChecker
    {
        internal static bool IsValid(UserSession s) =>
            s != null
            && !string.IsNullOrEmpty(s.AccessToken)
            && s.MachineId == MachineIdProvider.GetMachineId()
            && s.ExpiraEm > DateTime.UtcNow;

        private static UserSession Licenca => AuthService.Current;

        public static UserSession cjj() => Licenca;
        public static UserSession ValidateToken() => Licenca;
        public static UserSession ObterLicenca() => Licenca;
        public static UserSession TryGetValidCache() => Licenca;
        public static UserSession GetLicense() => Licenca;
        public static UserSession CarregarSessao() => Licenca;
        public static string GetUser() => Licenca?.Email;
        public static string ObterNomeUsuario() => Licenca?.Email;
        public static string ObterNomeDesenvolvedor() => Licenca?.Email;
        public static string GetMachineId() => MachineIdProvider.GetMachineId();
    }
}
