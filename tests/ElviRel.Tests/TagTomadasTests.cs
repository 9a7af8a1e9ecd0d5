/*
 * Tests TagOutletsCommand, which tags electrical fixtures in a CenaTags scene. Only outlets given
 * the TAGUEAMENTO_AT parameter are tagged; the helper sets it to "sim". It reuses the switch
 * tests' Config offsets and steps. Mode "substituir" removes old tags first. Mode "apenas_novas"
 * skips tagged outlets and counts them as skipped, and its remaining outlets stack from the first
 * slot. A 4X4 family splits its group into two columns. A nearby switch, or a nearby switch tag,
 * pushes an outlet's tag one step further. Non-plan views are refused.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ElviRel.Comandos.Eletrica.Modelos;
using ElviRel.Comandos.Eletrica.TagTomadas;
using Xunit;

namespace ElviRel.Tests
{
    public class TagTomadasTests
    {
        private const BuiltInCategory Tomadas = BuiltInCategory.OST_ElectricalFixtures;
        private const BuiltInCategory TagsTomada = BuiltInCategory.OST_ElectricalFixtureTags;

        /// <summary>
        /// A fresh scene per test, since xUnit builds a new instance for each one.
        /// </summary>
        private readonly CenaTags _cena = new CenaTags();
        private readonly FamilySymbol _tipoTag;

        /// <summary>
        /// Every test uses this one tag type, created before any outlet exists.
        /// </summary>
        public TagTomadasTests() { _tipoTag = _cena.Tipo(TagsTomada, "Tag Tomada"); }

        private FamilyInstance Tomada(FamilySymbol tipo, double x, double y, XYZ frente, bool marcada = true)
        {
            var t = _cena.Peca(tipo, x, y, frente);
            // Unmarked outlets never receive the parameter.
            if (marcada) t.AddParameter("TAGUEAMENTO_AT", StorageType.String, "sim");
            return t;
        }

        /// <summary>
        /// The optional scene lets a test run against a different view, such as a 3D one, instead
        /// of _cena.
        /// </summary>
        private string Rodar(string modo, LightingSettings cfg = null, CenaTags cena = null)
        {
            string status = null;
            new TagOutletsCommand
            {
                ConfigAtual = cfg ?? TagInterruptoresTests.Config(),
                TagGeralId = _tipoTag.Id,
                Mode = modo,
                UpdateStatusAction = (t, c) => status = t,
            }.Execute((cena ?? _cena).App);
            return status;
        }

        [Fact]
        public void ReplaceModeTagsMarkedOutletsPerGroupAndDropsOldTags()
        {
            var tipo = _cena.Tipo(Tomadas, "Tomada Baixa");
            var a1 = Tomada(tipo, 0, 0, XYZ.BasisY);
            var a2 = Tomada(tipo, 0, 0, XYZ.BasisY);
            var b = Tomada(tipo, 40, 0, XYZ.BasisX);
            var semMarca = Tomada(tipo, 80, 0, XYZ.BasisY, marcada: false);
            var velha = _cena.TagExistente(_tipoTag, a1);

            // Three created and none skipped: the unmarked outlet is neither tagged nor counted as
            // skipped.
            Assert.Equal("Concluído: 3 etiquetas criadas, puladas: 0", Rodar("substituir"));

            Assert.Null(_cena.Doc.GetElement(velha.Id));
            // The unmarked outlet gets no tag.
            Assert.Equal(3, _cena.Tags(TagsTomada).Count);
            CenaTags.Em(a1, 1, 2, _cena.TagDe(TagsTomada, a1));
            CenaTags.Em(a2, 1, 2 + 10, _cena.TagDe(TagsTomada, a2));
            // b faces +X and sits alone at x = 40, so it takes the direita offset 7,8.
            CenaTags.Em(b, 7, 8, _cena.TagDe(TagsTomada, b));
            Assert.Null(_cena.Doc.OpenTransaction);
        }

        [Fact]
        public void OnlyNewModeSkipsTaggedOutletsAndStacksWithoutGaps()
        {
            var tipo = _cena.Tipo(Tomadas, "Tomada Baixa");
            var a1 = Tomada(tipo, 0, 0, XYZ.BasisY);
            var a2 = Tomada(tipo, 0, 0, XYZ.BasisY);
            var velha = _cena.TagExistente(_tipoTag, a1);

            // a1 already has a tag and is counted as skipped; only a2 is created.
            Assert.Equal("Concluído: 1 etiquetas criadas, puladas: 1", Rodar("apenas_novas"));

            Assert.Same(velha, _cena.TagDe(TagsTomada, a1));
            // Unlike the switch command, a2 takes the first slot at 1,2, with no gap left for a1.
            CenaTags.Em(a2, 1, 2, _cena.TagDe(TagsTomada, a2));
        }

        [Theory]
        [InlineData(0, 1, 1, 2, 0, 10)]     // CIMA
        [InlineData(0, -1, 3, 4, 0, -10)]   // BAIXO
        [InlineData(-1, 0, 5, 6, -20, 0)]   // ESQUERDA
        [InlineData(1, 0, 7, 8, 20, 0)]     // DIREITA
        public void FacingSidePicksOffsetAndStackDirection(double fx, double fy, double offX, double offY, double passoX, double passoY)
        {
            // Both outlets face the same way at the same point, so they form a group of two.
            var tipo = _cena.Tipo(Tomadas, "Tomada Baixa");
            var t1 = Tomada(tipo, 0, 0, new XYZ(fx, fy, 0));
            var t2 = Tomada(tipo, 0, 0, new XYZ(fx, fy, 0));

            Rodar("substituir");

            // Each row's expected offset and step follow the same side mapping as Config.
            CenaTags.Em(t1, offX, offY, _cena.TagDe(TagsTomada, t1));
            CenaTags.Em(t2, offX + passoX, offY + passoY, _cena.TagDe(TagsTomada, t2));
        }

        /// <summary>A 4X4 group splits in two columns; every tag moves by |extra_width| across.</summary>
        [Fact]
        public void FourByFourGroupSplitsInTwoColumns()
        {
            // The "4X4" in the family name is what triggers the two-column split here.
            var tipo = _cena.Tipo(Tomadas, "Tomada 4X4");
            var t = new List<FamilyInstance>();
            for (int i = 0; i < 3; i++) t.Add(Tomada(tipo, 0, 0, XYZ.BasisY));
            var cfg = TagInterruptoresTests.Config();
            cfg.ajustes_4x4.offset_x = "40";
            cfg.ajustes_4x4.extra_width = "-15";

            Rodar("substituir", cfg);

            // Here every tag moves +15 in y, not in x as with switches. The first two stack at 17
            // and 27, and the third restarts at 17 in a column 40 to the left.
            CenaTags.Em(t[0], 1, 2 + 15, _cena.TagDe(TagsTomada, t[0]));
            CenaTags.Em(t[1], 1, 2 + 10 + 15, _cena.TagDe(TagsTomada, t[1]));
            CenaTags.Em(t[2], 1 - 40, 2 + 15, _cena.TagDe(TagsTomada, t[2]));
        }

        /// <summary>
        /// A switch within the alignment tolerance (model feet), or a switch tag head within five
        /// paper millimetres, pushes the outlet's tag one increment further.
        /// </summary>
        [Theory]
        [InlineData(20, 100, false, 2)]
        [InlineData(20, 25, false, 2)]
        [InlineData(30, 25, false, 2 + 10)]
        [InlineData(20, 100, true, 2 + 10)]
        public void NearbySwitchOrSwitchTagPushesTheTag(double tolerancia, double distInterruptor, bool tagDoInterruptorPerto, double yEsperado)
        {
            // Rows: a switch 100 away is beyond tolerance 20. A switch 25 away is beyond 20 but
            // within 30, which pushes the tag to 2 + 10. The last row's switch is far away, but
            // its tag head sits next to the outlet's tag spot.
            var tipo = _cena.Tipo(Tomadas, "Tomada Baixa");
            var tomada = Tomada(tipo, 0, 0, XYZ.BasisY);
            var interruptor = _cena.Peca(_cena.Tipo(BuiltInCategory.OST_LightingDevices, "Interruptor"), distInterruptor, 0, XYZ.BasisY);
            // The tag head is set through CenaTags.Mm at x 1, y 2 + 1, one unit above the outlet's
            // default offset 1,2.
            if (tagDoInterruptorPerto)
                _cena.TagExistente(_cena.Tipo(BuiltInCategory.OST_LightingDeviceTags, "Tag Interruptor"), interruptor)
                    .TagHeadPosition = new XYZ(CenaTags.Mm(1), CenaTags.Mm(2 + 1), 0);
            var cfg = TagInterruptoresTests.Config();
            // The tolerance is stored as text; these row values are whole numbers.
            cfg.tolerancia_alinhamento = tolerancia.ToString();

            Rodar("substituir", cfg);

            CenaTags.Em(tomada, 1, yEsperado, _cena.TagDe(TagsTomada, tomada));
        }

        [Fact]
        public void RefusesViewsThatAreNotPlans()
        {
            var cena3D = new CenaTags(ViewType.ThreeD);
            cena3D.Peca(cena3D.Tipo(Tomadas, "Tomada Baixa"), 0, 0, XYZ.BasisY).AddParameter("TAGUEAMENTO_AT", StorageType.String, "sim");

            // A 3D view gets a status starting "Erro: " and no tags, even though its outlet is
            // marked.
            Assert.StartsWith("Erro: ", Rodar("substituir", cena: cena3D));
            Assert.Empty(cena3D.Tags(TagsTomada));
        }
    }
}
