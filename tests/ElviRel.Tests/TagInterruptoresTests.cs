/*
 * Tests TagSwitchCommand, which tags lighting devices on a CenaTags scene. Config gives each
 * facing side its own offset: cima 1,2, baixo 3,4, esquerda 5,6, direita 7,8. It also sets stack
 * steps of 10 vertical and 20 horizontal, so every expected coordinate shows which side and stack
 * slot produced it. Rodar builds the handler with a tag type and mode, calls Execute on the
 * scene's app, and returns the last status it reported. The modes tested are "tags", which
 * replaces old tags, and "apenasnovos", which skips switches that already have one. Alternated
 * families or boxes split a group into two columns.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ElviRel.Comandos.Eletrica.Modelos;
using ElviRel.Comandos.Eletrica.TagInterruptores;
using Xunit;

namespace ElviRel.Tests
{
    public class TagInterruptoresTests
    {
        private const BuiltInCategory Interruptores = BuiltInCategory.OST_LightingDevices;
        private const BuiltInCategory TagsInterruptor = BuiltInCategory.OST_LightingDeviceTags;

        /// <summary>
        /// Internal and static, so the outlet and fixture tests reuse the same distinct offsets and
        /// steps. All values are strings, as LightingSettings holds them.
        /// </summary>
        internal static LightingSettings Config()
        {
            var c = new LightingSettings();
            c.offsets.cima = new OffsetPoint { x = "1", y = "2" };
            c.offsets.baixo = new OffsetPoint { x = "3", y = "4" };
            c.offsets.esquerda = new OffsetPoint { x = "5", y = "6" };
            c.offsets.direita = new OffsetPoint { x = "7", y = "8" };
            c.incrementos.vertical = "10";
            c.incrementos.horizontal = "20";
            return c;
        }

        /// <summary>
        /// The status stays default if the handler never reports; when it reports more than once,
        /// the last call wins.
        /// </summary>
        private static (string Status, string Cor) Rodar(CenaTags cena, FamilySymbol tipoTag, string modo, LightingSettings cfg = null)
        {
            (string, string) status = default;
            var handler = new TagSwitchCommand
            {
                ConfigAtual = cfg ?? Config(),
                TagGeralId = tipoTag.Id,
                Mode = modo,
                UpdateStatusAction = (t, c) => status = (t, c),
            };
            handler.Execute(cena.App);
            return status;
        }

        [Fact]
        public void ReplaceModeTagsEverySwitchStackedPerGroupAndDropsOldTags()
        {
            var cena = new CenaTags();
            var tipoTag = cena.Tipo(TagsInterruptor, "Tag Interruptor");
            var tipo = cena.Tipo(Interruptores, "Interruptor Simples");
            // a1 and a2 share a position and both face +Y, forming one group. b faces +X by
            // itself.
            var a1 = cena.Peca(tipo, 10, 5, XYZ.BasisY);
            var a2 = cena.Peca(tipo, 10, 5, XYZ.BasisY);
            var b = cena.Peca(tipo, 30, 5, XYZ.BasisX);
            var velha = cena.TagExistente(tipoTag, b);

            var status = Rodar(cena, tipoTag, "tags");

            // Three tags in total, with the success text and the colour "verde".
            Assert.Equal(("Sucesso! Tags geradas: 3", "verde"), status);
            // The old tag on b is deleted in replace mode, not kept alongside the new one.
            Assert.Null(cena.Doc.GetElement(velha.Id));
            Assert.Equal(3, cena.Tags(TagsInterruptor).Count);
            // a1 takes the cima offset 1,2, and a2 sits one vertical step higher at 2 + 10. b,
            // facing +X, takes direita 7,8.
            CenaTags.Em(a1, 1, 2, cena.TagDe(TagsInterruptor, a1));
            CenaTags.Em(a2, 1, 2 + 10, cena.TagDe(TagsInterruptor, a2));
            CenaTags.Em(b, 7, 8, cena.TagDe(TagsInterruptor, b));
            Assert.Null(cena.Doc.OpenTransaction);
        }

        [Fact]
        public void OnlyNewModeSkipsTaggedSwitchesAndKeepsTheirTags()
        {
            var cena = new CenaTags();
            var tipoTag = cena.Tipo(TagsInterruptor, "Tag Interruptor");
            var tipo = cena.Tipo(Interruptores, "Interruptor Simples");
            var a1 = cena.Peca(tipo, 10, 5, XYZ.BasisY);
            var a2 = cena.Peca(tipo, 10, 5, XYZ.BasisY);
            var velha = cena.TagExistente(tipoTag, a1);

            var status = Rodar(cena, tipoTag, "apenasnovos");

            // Only a2 is tagged, so the count is 1, and a1's existing tag is the same object as
            // before.
            Assert.Equal("Sucesso! Tags geradas: 1", status.Status);
            Assert.Same(velha, cena.TagDe(TagsInterruptor, a1));
            // The tagged switch keeps its place in the stack, so the new tag is one step up.
            CenaTags.Em(a2, 1, 2 + 10, cena.TagDe(TagsInterruptor, a2));
        }

        /// <summary>The side a switch faces picks its offsets and the way its group stacks.</summary>
        [Theory]
        [InlineData(0, 1, 0, 1, 2, 0, 10)]       // cima
        [InlineData(0, -1, 0, 3, 4, 0, -10)]     // baixo
        [InlineData(-1, 0, 0, 5, 6, -20, 0)]     // esquerda
        [InlineData(1, 0, 0, 7, 8, 20, 0)]       // direita
        [InlineData(0, 0, Math.PI, 5, 6, -20, 0)] // no facing vector: the point's rotation
        public void FacingSidePicksOffsetAndStackDirection(double fx, double fy, double rotacao,
            double offX, double offY, double passoX, double passoY)
        {
            // Rows: cima stacks +10 in y, baixo −10 in y, esquerda −20 in x, direita +20 in x. In
            // the last row the facing vector is zero and s1's point is rotated by π, which the
            // test expects to resolve to esquerda. s2 is not rotated, yet it is also expected to
            // stack leftwards.
            var cena = new CenaTags();
            var tipoTag = cena.Tipo(TagsInterruptor, "Tag Interruptor");
            var tipo = cena.Tipo(Interruptores, "Interruptor Simples");
            var s1 = cena.Peca(tipo, 0, 0, new XYZ(fx, fy, 0));
            var s2 = cena.Peca(tipo, 0, 0, new XYZ(fx, fy, 0));
            ((LocationPoint)s1.Location).Rotation = rotacao;

            Rodar(cena, tipoTag, "tags");

            CenaTags.Em(s1, offX, offY, cena.TagDe(TagsInterruptor, s1));
            CenaTags.Em(s2, offX + passoX, offY + passoY, cena.TagDe(TagsInterruptor, s2));
        }

        /// <summary>
        /// A group in a "_NAOLIS_" family, or hosted in a "_NAOLIS4X4_" box, splits in two columns:
        /// the second restarts the stack shifted by -|offset_x|; every tag moves by |extra_width|.
        /// </summary>
        [Theory]
        [InlineData("Interruptor_NAOLIS_3 Teclas", null)]
        [InlineData("Interruptor Simples", "Caixa_NAOLIS4X4_")]
        public void AlternatedGroupSplitsInTwoColumns(string familia, string caixa)
        {
            var cena = new CenaTags();
            var tipoTag = cena.Tipo(TagsInterruptor, "Tag Interruptor");
            var tipo = cena.Tipo(Interruptores, familia);
            var s = new List<FamilyInstance>();
            for (int i = 0; i < 3; i++) s.Add(cena.Peca(tipo, 0, 0, XYZ.BasisY));
            // In the second row the family is plain, and each switch is given a parent box whose
            // family name carries the 4X4 marker.
            if (caixa != null)
                foreach (var peca in s) peca.SuperComponent = new FamilyInstance { Symbol = cena.Tipo(Interruptores, caixa) };
            var cfg = Config();
            // offset_x sets where the second column starts; extra_width is negative, but its
            // absolute value is what shifts the tags.
            cfg.ajustes_4x4.offset_x = "40";
            cfg.ajustes_4x4.extra_width = "-15";

            Rodar(cena, tipoTag, "tags", cfg);

            // All three tags move +15 in x. The first two stack normally at y 2 and 12, and the
            // third restarts at y 2 in a second column shifted 40 to the left.
            CenaTags.Em(s[0], 1 + 15, 2, cena.TagDe(TagsInterruptor, s[0]));
            CenaTags.Em(s[1], 1 + 15, 2 + 10, cena.TagDe(TagsInterruptor, s[1]));
            CenaTags.Em(s[2], 1 + 15 - 40, 2, cena.TagDe(TagsInterruptor, s[2]));
        }
    }
}
