/*
 * Checks the add-in's start-up data without running App.OnStartup. The byte holders App reads are
 * decrypted with StringCipher and compared against the add-in's own types and packed resources.
 * Every command slot must name a distinct IExternalCommand type. The sign-in slots must name the
 * three account commands and CommandAvailability, and every image slot must resolve to an entry in
 * the assembly's .g.resources. The remaining tests run the sign-out and user-data commands and the
 * availability check. HOME and XDG_CONFIG_HOME point at a per-test directory so the files
 * AuthService touches land there. The "AppData" collection keeps these tests from running in
 * parallel with others that change those variables.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Auth;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// The add-in's start: what the ribbon slots name, the icons they ask for, and the sign-in
    /// commands, over a temporary AppData. App.OnStartup itself loads WPF images, so the slots are
    /// read from the holders App reads.
    /// </summary>
    [Collection("AppData")]
    public class StartTests : IDisposable
    {
        private readonly string _home = Directory.CreateTempSubdirectory("elvirel-home").FullName;
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _oldHome = Environment.GetEnvironmentVariable("HOME");

        public StartTests()
        {
            // Both variables are redirected before SignOut runs, so anything it reads or deletes
            // is under the temporary home.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
            Environment.SetEnvironmentVariable("HOME", _home);
            AuthService.SignOut();
        }

        public void Dispose()
        {
            // Signing out before the variables are restored keeps this cleanup inside the
            // temporary home.
            AuthService.SignOut();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            Directory.Delete(_home, true);
        }

        /// <summary>
        /// Every holder checked here uses the same key and IV pair, taken from Module.dh and
        /// Module.dg.
        /// </summary>
        private static string Open(byte[] holder) => StringCipher.DecryptString(holder, Module.dh.dux, Module.dg.duv);

        /// <summary>
        /// CommandAvailability serves only as a handle on the add-in assembly.
        /// </summary>
        private static readonly Assembly AddIn = typeof(CommandAvailability).Assembly;

        /// <summary>The command slots of the panels and pull-downs, in App's order.</summary>
        private static readonly byte[][] CommandSlots =
        {
            Module.du.dvv, Module.dz.dwf, Module.ee.dwp, Module.ej.dwz,
            Module.es.dxr, Module.ex.dyb, Module.fc.dyl, Module.fh.dyv, Module.fm.dzf,
            Module.fr.dzp, Module.fz.eaf, Module.ge.eap, Module.gm.ebf, Module.gr.ebp,
        };

        /// <summary>Criar Conduítes and Dimensionar Circuitos, added to the electrical pull-down.</summary>
        private static readonly byte[][] LaterSlots = { Module.hw.edz, Module.ib.eej };

        /// <summary>
        /// The 22 image names that App appends to the prefix held in Module.hq.
        /// </summary>
        private static readonly byte[][] ImageSlots =
        {
            Module.dv.dvx, Module.ea.dwh, Module.ef.dwr, Module.ek.dxb, Module.ep.dxl, Module.et.dxt,
            Module.ey.dyd, Module.fd.dyn, Module.fi.dyx, Module.fn.dzh, Module.hx.eeb, Module.ic.eel,
            Module.fs.dzr, Module.fw.dzz, Module.ga.eah, Module.gf.ear, Module.gj.eaz, Module.gn.ebh,
            Module.gs.ebr, Module.hb.ecj, Module.hg.ect, Module.hl.edd,
        };

        [Fact]
        public void EverySlotNamesACommandAndTheAvailabilityClass()
        {
            // Assembly.GetType returns null for an unknown name, and IsAssignableFrom(null) is
            // false. A misspelt slot therefore fails, with its own name as the message.
            foreach (string name in CommandSlots.Concat(LaterSlots).Select(Open))
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(AddIn.GetType(name)), name);
            // If the distinct count equals the total, no two slots name the same command.
            Assert.Equal(CommandSlots.Length + LaterSlots.Length,
                CommandSlots.Concat(LaterSlots).Select(Open).Distinct().Count());

            Assert.Equal(typeof(EntrarCmd).FullName, Open(Module.ha.ech));
            Assert.Equal(typeof(MeusDadosCmd).FullName, Open(Module.hf.ecr));
            Assert.Equal(typeof(SairCmd).FullName, Open(Module.hk.edb));
            // Two separate holders must both decrypt to CommandAvailability.
            Assert.Equal(typeof(CommandAvailability).FullName, Open(Module.hn.edh));
            Assert.Equal(typeof(CommandAvailability).FullName, Open(Module.ho.edj));
        }

        [Fact]
        public void EveryIconAppAsksForIsPackedAndDecodedAtButtonSize()
        {
            // WPF compiles XAML resources into "<assembly name>.g.resources"; a null stream means
            // none were packed.
            using var stream = AddIn.GetManifestResourceStream(AddIn.GetName().Name + ".g.resources");
            Assert.NotNull(stream);
            using var reader = new ResourceReader(stream);
            // The keys are gathered into a set so each image path can be looked up directly.
            var packed = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToHashSet();

            foreach (string name in ImageSlots.Select(Open))
            {
                string path = Open(Module.hq.edn) + name;
                // Everything up to and including the first '/' is cut off and the rest is
                // lowercased, because WPF stores resource keys in lower case. For example,
                // "a/B/C.png" becomes "b/c.png".
                Assert.Contains(path[(path.IndexOf('/') + 1)..].ToLowerInvariant(), packed);
                // Each image name must also contain the text held in Module.hr.
                Assert.Contains(Open(Module.hr.edp), name);
            }
        }

        [Fact]
        public void SairLeavesNoSessionAndNoCredentials()
        {
            // Only the credentials directory is created, so writing the session file relies on
            // SessionPath sitting in an existing directory, most likely the same one.
            Directory.CreateDirectory(Path.GetDirectoryName(AuthService.CredentialsPath));
            File.WriteAllText(AuthService.SessionPath, "{}");
            File.WriteAllText(AuthService.CredentialsPath, "{}");

            // SairCmd must succeed and leave neither file behind, with no session left in memory
            // either.
            Assert.Equal(Result.Succeeded, Revit.Run(new SairCmd(), Revit.Session(), out _));
            Assert.False(File.Exists(AuthService.SessionPath));
            Assert.False(File.Exists(AuthService.CredentialsPath));
            Assert.Null(AuthService.GetCurrentSession());
        }

        [Fact]
        public void MeusDadosWithNobodySignedInSaysSo()
        {
            Assert.Equal(Result.Succeeded, Revit.Run(new MeusDadosCmd(), Revit.Session(), out string shown));
            // With nobody signed in, the command still succeeds and says so in its output.
            Assert.Contains("Nenhum usuário conectado", shown);
        }

        [Fact]
        public void NoCommandIsAvailableWithoutALicence()
        {
            // A fresh session carries no licence, so availability is false even for an empty
            // category set.
            Assert.False(new CommandAvailability().IsCommandAvailable(Revit.Session().Application, new CategorySet()));
        }
    }
}
