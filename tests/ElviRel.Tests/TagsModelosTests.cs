using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Autodesk.Revit.DB;
using ElviRel.Auth;
using ElviRel.Comandos.Eletrica.Modelos;
using ElviRel.Comandos.Eletrica.TagInterruptores;
using ElviRel.Security;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// The settings the three tagging windows save beside the DLL and load back. The windows are WPF
    /// and do not run here, and LightingSettings as a whole cannot go through the serializer here
    /// (its mapeamento_luminarias names a type nested in a WPF window): these drive the same
    /// serializer calls on the sections the handlers read.
    /// </summary>
    public class TagsModelosTests
    {
        private static readonly JsonSerializerOptions Leitura = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private static readonly JsonSerializerOptions Escrita = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>The sections of LightingSettings, under the same JSON keys.</summary>
        private class Secoes
        {
            public EdgeOffsets offsets { get; set; }
            public IncrementSettings incrementos { get; set; }
            public GridAdjustments ajustes_4x4 { get; set; }
            public string ultima_tag_geral { get; set; }
        }

        private static void Numero(string texto) =>
            Assert.True(double.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out _), $"'{texto}' não é número");

        /// <summary>New settings, and a file that omits a value, give every value the dialogs read.</summary>
        [Fact]
        public void NewSettingsAndEmptySectionsHaveEveryDefault()
        {
            var novo = new LightingSettings();
            var lido = JsonSerializer.Deserialize<Secoes>(
                "{\"offsets\":{},\"incrementos\":{},\"ajustes_4x4\":{}}", Leitura);

            foreach (var offsets in new[] { novo.offsets, lido.offsets })
                foreach (var p in new[] { offsets.cima, offsets.baixo, offsets.esquerda, offsets.direita })
                {
                    Numero(p.x);
                    Numero(p.y);
                }
            foreach (var inc in new[] { novo.incrementos, lido.incrementos })
            {
                Numero(inc.vertical);
                Numero(inc.horizontal);
            }
            foreach (var adj in new[] { novo.ajustes_4x4, lido.ajustes_4x4 })
            {
                Numero(adj.offset_x);
                Numero(adj.offset_y);
                Numero(adj.extra_width);
            }
            Numero(novo.tolerancia_alinhamento);
            Assert.False(string.IsNullOrEmpty(novo.descricao));
        }

        [Fact]
        public void SavedFileBesideTheDllLoadsBackAndDrivesTheHandler()
        {
            var cfg = TagInterruptoresTests.Config();
            cfg.offsets.cima = new OffsetPoint { x = "1,5", y = "2.5" };
            cfg.ultima_tag_geral = "Tag Interruptor - Padrão";
            cfg.ajustes_4x4.offset = "-120";
            string pasta = Path.GetDirectoryName(typeof(LightingSettings).Assembly.Location);
            string arquivo = Path.Combine(pasta, "config_tags_teste_" + Guid.NewGuid().ToString("N") + ".json");
            Secoes lido;
            try
            {
                File.WriteAllText(arquivo, JsonSerializer.Serialize(
                    new { cfg.offsets, cfg.incrementos, cfg.ajustes_4x4, cfg.ultima_tag_geral }, Escrita));
                string json = File.ReadAllText(arquivo);
                Assert.DoesNotContain("\"offset\"", json);
                lido = JsonSerializer.Deserialize<Secoes>(json, Leitura);
            }
            finally { File.Delete(arquivo); }

            Assert.Equal(cfg.ultima_tag_geral, lido.ultima_tag_geral);
            Assert.Equal("-120", lido.ajustes_4x4.offset_x);
            Assert.Equal("-120", lido.ajustes_4x4.offset_y);
            var carregada = new LightingSettings { offsets = lido.offsets, incrementos = lido.incrementos, ajustes_4x4 = lido.ajustes_4x4 };

            var cena = new CenaTags();
            var tipoTag = cena.Tipo(BuiltInCategory.OST_LightingDeviceTags, "Tag Interruptor");
            var s1 = cena.Peca(cena.Tipo(BuiltInCategory.OST_LightingDevices, "Interruptor"), 0, 0, XYZ.BasisY);
            var s2 = cena.Peca(s1.Symbol, 0, 0, XYZ.BasisY);
            new TagSwitchCommand { ConfigAtual = carregada, TagGeralId = tipoTag.Id, Mode = "tags" }.Execute(cena.App);
            CenaTags.Em(s1, 1.5, 2.5, cena.TagDe(BuiltInCategory.OST_LightingDeviceTags, s1));
            CenaTags.Em(s2, 1.5, 2.5 + 10, cena.TagDe(BuiltInCategory.OST_LightingDeviceTags, s2));
        }

        /// <summary>
        /// The commands open their WPF windows in the same method as their gates, so they cannot run
        /// here; these are the gates they read, each refusing with no licence.
        /// </summary>
        [Fact]
        public void GatesTheCommandsReadRefuseWithoutLicence()
        {
            Assert.Null(AuthService.LoadCachedSession());   // TagInterruptoresCmd
            Assert.Null(LicenseChecker.GetLicense());       // TagLuminariasCmd
            Assert.Null(AuthService.GetCurrentUser());
            Assert.Null(LicenseChecker.CarregarSessao());   // TagTomadasCmd
            Assert.Null(AuthService.ObterTokenLocal());
        }
    }
}
