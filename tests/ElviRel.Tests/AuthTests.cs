/*
 * Checks that refused sign-ins, password resets and sign-out leave AuthService and LicenseChecker
 * with no session, licence, token or user to hand out. Each test starts a local AuthServer, points
 * ELVIREL_SUPABASE_URL at it and sets XDG_CONFIG_HOME to a fresh temporary folder, all undone in
 * Dispose. WriteCache plants a session file so the expiry and machine checks can be tried without
 * a working sign-in.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using ElviRel.Auth;
using ElviRel.Security;
using ElviRel.Stubs;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// Sign-in against the service's stand-in on loopback, which refuses every sign-in; the
    /// session cache lives in a temporary AppData.
    /// </summary>
    [Collection("AppData")]
    public class AuthTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own server; one test
        /// disposes it early to make the service unreachable.
        /// </summary>
        private readonly AuthServer _server = new AuthServer();
        private readonly string _home = Directory.CreateTempSubdirectory("elvirel-home").FullName;
        private readonly string _oldUrl = Environment.GetEnvironmentVariable("ELVIREL_SUPABASE_URL");
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public AuthTests()
        {
            Environment.SetEnvironmentVariable("ELVIREL_SUPABASE_URL", _server.Url);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
            // Each test begins signed out, whatever an earlier one left behind.
            AuthService.SignOut();
        }

        public void Dispose()
        {
            // Signs out before the variables are restored, while XDG_CONFIG_HOME still names the
            // temporary folder.
            AuthService.SignOut();
            Environment.SetEnvironmentVariable("ELVIREL_SUPABASE_URL", _oldUrl);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            _server.Dispose();
            Directory.Delete(_home, true);
        }

        /// <summary>
        /// Every listed accessor must return null and both flags false, or the test fails.
        /// </summary>
        private static void AssertEveryGateShut()
        {
            Assert.False(AuthService.dst());
            Assert.False(AuthService.IsLicenseCached);
            Assert.All(new object[]
            {
                AuthService.GetActiveLicense(), AuthService.GetCurrentSession(), AuthService.GetCurrentUser(),
                AuthService.GetTelegramSession(), AuthService.LoadCachedSession(), AuthService.LoadCredentials(),
                AuthService.ObterToken(), AuthService.ObterTokenLocal(), AuthService.ObterUsuario(),
                LicenseChecker.cjj(), LicenseChecker.ValidateToken(), LicenseChecker.GetUser(), LicenseChecker.ObterLicenca(),
                LicenseChecker.TryGetValidCache(), LicenseChecker.ObterNomeDesenvolvedor(), LicenseChecker.ObterNomeUsuario(),
                LicenseChecker.GetLicense(), LicenseChecker.CarregarSessao(),
            }, Assert.Null);
        }

        [Fact]
        public async Task SignInRefusedByTheServiceCachesNothing()
        {
            Assert.False(await AuthService.TryLoginAsync("usuario@exemplo.com", "senha-errada"));
            Assert.Equal("Invalid login credentials", AuthService.LastLoginError);
            Assert.False(File.Exists(AuthService.SessionPath));
            AssertEveryGateShut();
        }

        [Fact]
        public async Task PasswordResetIsAcceptedOnlyByAReachableService()
        {
            // Accepted while the server runs, refused for an address without @, and refused again
            // once the server is disposed.
            Assert.True(await AuthService.RequestPasswordResetAsync("usuario@exemplo.com"));
            Assert.False(await AuthService.RequestPasswordResetAsync("sem-arroba"));
            _server.Dispose();
            Assert.False(await AuthService.RequestPasswordResetAsync("usuario@exemplo.com"));
        }

        [Fact]
        public void SignOutLeavesNoSessionAndNoCredentials()
        {
            // A cache for this machine that expired a day ago, plus a credentials file; SignOut
            // must remove both.
            WriteCache(MachineIdProvider.GetMachineId(), DateTime.UtcNow.AddDays(-1));
            File.WriteAllText(AuthService.CredentialsPath, "{}");
            AuthService.SignOut();
            Assert.False(File.Exists(AuthService.SessionPath));
            Assert.False(File.Exists(AuthService.CredentialsPath));
            AssertEveryGateShut();
        }

        /// <summary>
        /// A cache for another machine still valid for 30 days, and one for this machine that
        /// expired a day ago; neither may pass.
        /// </summary>
        [Theory]
        [InlineData("outra-maquina", 30)]
        [InlineData(null, -1)]
        public void CachedLicenceOfAnotherMachineOrPastItsExpiryDoesNotPass(string machine, int days)
        {
            WriteCache(machine ?? MachineIdProvider.GetMachineId(), DateTime.UtcNow.AddDays(days));
            AssertEveryGateShut();
        }

        /// <summary>
        /// The folder is created first, since the temporary home starts empty.
        /// </summary>
        private static void WriteCache(string machineId, DateTime expiry)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AuthService.SessionPath));
            File.WriteAllText(AuthService.SessionPath, JsonSerializer.Serialize(new UserSession
            {
                AccessToken = "token", UserId = "1", Email = "usuario@exemplo.com", Plano = "Mensal",
                ExpiraEm = expiry, MachineId = machineId,
            }));
        }
    }
}
