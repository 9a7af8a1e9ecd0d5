using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ElviRel.Auth
{
    /// <summary>
    /// The signed-in user and the licence the service granted, kept in memory and cached to a file.
    /// </summary>
    public class UserSession
    {
        public string AccessToken { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }
        public string Plano { get; set; }
        public DateTime ExpiraEm { get; set; }
        public string MachineId { get; set; }
    }

    /// <summary>
    /// Client of the sign-in service (REST at SupabaseConfig.SupabaseUrl; the environment variable
    /// ELVIREL_SUPABASE_URL, when set, points it elsewhere). Every gate the commands call reads the
    /// same session; it counts only while LicenseChecker accepts it.
    /// </summary>
    public static class AuthService
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private static UserSession _session;

        public static string LastLoginError { get; private set; }

        private static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringCipher.DecryptString(Module.buq.jcw, Module.dh.dux, Module.dg.duv));

        /// <summary>The saved e-mail and password of "Lembrar-me".</summary>
        public static string CredentialsPath => Path.Combine(Folder, StringCipher.DecryptString(Module.bur.jcy, Module.dh.dux, Module.dg.duv));

        public static string SessionPath => Path.Combine(Folder, "sessao.json");

        private static string BaseUrl =>
            (Environment.GetEnvironmentVariable("ELVIREL_SUPABASE_URL") ?? SupabaseConfig.SupabaseUrl).TrimEnd('/');

        /// <summary>The session in memory, else the cached one, when LicenseChecker accepts it.</summary>
        internal static UserSession Current
        {
            get
            {
                _session ??= ReadCache();
                return Security.LicenseChecker.IsValid(_session) ? _session : null;
            }
        }

        public static bool IsLicenseCached => Current != null;

        // Gates: each command asks under its own name; all read the one session.
        public static bool dst() => Current != null;
        public static UserSession GetActiveLicense() => Current;
        public static UserSession GetCurrentSession() => Current;
        public static UserSession GetTelegramSession() => Current;
        public static UserSession LoadCachedSession() => Current;
        public static UserSession LoadCredentials() => Current;
        public static string GetCurrentUser() => Current?.Email;
        public static string ObterUsuario() => Current?.Email;
        public static string ObterToken() => Current?.AccessToken;
        public static string ObterTokenLocal() => Current?.AccessToken;

        public static async Task<bool> TryLoginAsync(string email, string password)
        {
            LastLoginError = null;
            try
            {
                using var login = await Send(HttpMethod.Post, "/auth/v1/token?grant_type=password", null,
                    JsonSerializer.Serialize(new { email, password }));
                string body = await login.Content.ReadAsStringAsync();
                if (!login.IsSuccessStatusCode)
                {
                    LastLoginError = ErrorText(body);
                    return false;
                }

                using var auth = JsonDocument.Parse(body);
                string token = auth.RootElement.GetProperty("access_token").GetString();
                var user = auth.RootElement.GetProperty("user");
                string userId = user.GetProperty("id").GetString();

                using var lic = await Send(HttpMethod.Get, "/rest/v1/licencas?select=plano,expira_em&user_id=eq." + Uri.EscapeDataString(userId), token, null);
                string licBody = await lic.Content.ReadAsStringAsync();
                using var licDoc = JsonDocument.Parse(licBody);
                if (!lic.IsSuccessStatusCode || licDoc.RootElement.ValueKind != JsonValueKind.Array || licDoc.RootElement.GetArrayLength() == 0)
                {
                    LastLoginError = lic.IsSuccessStatusCode ? "Nenhuma licença ativa para esta conta." : ErrorText(licBody);
                    return false;
                }

                var row = licDoc.RootElement[0];
                var session = new UserSession
                {
                    AccessToken = token,
                    UserId = userId,
                    Email = user.TryGetProperty("email", out var e) ? e.GetString() : email,
                    Plano = row.GetProperty("plano").GetString(),
                    ExpiraEm = row.GetProperty("expira_em").GetDateTime(),
                    MachineId = MachineIdProvider.GetMachineId(),
                };
                if (!Security.LicenseChecker.IsValid(session))
                {
                    LastLoginError = "A licença desta conta expirou.";
                    return false;
                }

                _session = session;
                Directory.CreateDirectory(Folder);
                File.WriteAllText(SessionPath, JsonSerializer.Serialize(session));
                return true;
            }
            catch (Exception ex)
            {
                Utils.Logger.Error("Falha ao entrar", ex);
                LastLoginError = "Não foi possível falar com o serviço: " + ex.Message;
                return false;
            }
        }

        public static async Task<bool> RequestPasswordResetAsync(string email)
        {
            try
            {
                using var reply = await Send(HttpMethod.Post, "/auth/v1/recover", null, JsonSerializer.Serialize(new { email }));
                return reply.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Utils.Logger.Error("Falha ao pedir a troca de senha", ex);
                return false;
            }
        }

        /// <summary>Forgets the session, the cached licence and the saved credentials.</summary>
        public static void SignOut()
        {
            _session = null;
            foreach (string path in new[] { SessionPath, CredentialsPath })
                if (File.Exists(path)) File.Delete(path);
        }

        private static Task<HttpResponseMessage> Send(HttpMethod method, string path, string token, string json)
        {
            var request = new HttpRequestMessage(method, BaseUrl + path);
            request.Headers.Add("apikey", SupabaseConfig.SupabaseKey);
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return Http.SendAsync(request);
        }

        /// <summary>The service's own message, as its error bodies give it.</summary>
        private static string ErrorText(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                foreach (string key in new[] { "error_description", "msg", "message", "error" })
                    if (doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                        return v.GetString();
            }
            catch (JsonException) { }
            return body;
        }

        private static UserSession ReadCache()
        {
            try
            {
                return File.Exists(SessionPath) ? JsonSerializer.Deserialize<UserSession>(File.ReadAllText(SessionPath)) : null;
            }
            catch (Exception ex)
            {
                Utils.Logger.Warn("Sessão em cache ilegível: " + ex.Message);
                return null;
            }
        }
    }
}
