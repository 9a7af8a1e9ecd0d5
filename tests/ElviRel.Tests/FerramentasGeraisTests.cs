/*
 * Checks that four general commands stop at their licence gate, then tests the parts of
 * CameraFovHandler, TagColorHandler and FilterTagsHandler that run without a window. Camera tests
 * cast rays against bounding boxes in a Document and turn the hit points into a DirectShape named
 * after the camera. Colour tests check GenerateColor gives the same colour for the same value and
 * stays inside each palette's channel ranges, and that GetParamValue reads the instance or its
 * type. Filter tests build tags in two views and compare the ids TagsQueAtendem returns, for each
 * rule, with the expected tag texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Geral.CameraFOV;
using ElviRel.Comandos.Geral.ColorirTags;
using ElviRel.Comandos.Geral.ExportarEmLote;
using ElviRel.Comandos.Geral.FiltrarTags;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// Camera field of view, colour tags and filter tags. Their handlers' Execute touches the
    /// window (Dispatcher, Application.Current), which cannot run here, so these tests run the
    /// handlers' WPF-free parts: the ray cast and the shape, the colour from a value, the filter.
    /// </summary>
    public class FerramentasGeraisTests
    {
        /// <summary>
        /// Each row pairs a command with the bracketed title its refusal must print; ColorirTags
        /// takes that title from Module.Concessionaria.
        /// </summary>
        public static IEnumerable<object[]> Comandos() => new[]
        {
            new object[] { new CameraFOVCmd(), "SISTEMA BLOQUEADO" },
            new object[] { new ColorirTagsCmd(), Module.Concessionaria.ColorirTagsAvisoTokenTitulo },
            new object[] { new FiltrarTagsCmd(), "Sessão Inválida" },
            new object[] { new ExportarEmLoteCmd(), "Sessão Inválida" },
        };

        [Theory]
        [MemberData(nameof(Comandos))]
        public void Command_WithoutLicence_FailsAtTheFirstGate(IExternalCommand comando, string titulo)
        {
            // Revit.Session() is given no document and no licence, so each command fails at its
            // first check.
            Assert.Equal(Result.Failed, Revit.Run(comando, Revit.Session(), out string saida));
            Assert.Contains("[" + titulo + "]", saida);
        }

        // ----- Camera field of view -----

        private static Element Caixa(Document doc, BuiltInCategory categoria, XYZ min, XYZ max) =>
            doc.Add(new Element { Category = new Category(categoria, categoria.ToString()), BoundingBox = new BoundingBoxXYZ { Min = min, Max = max } });

        [Fact]
        public void CameraRays_StopAtTheFirstWallAndAtTheRange()
        {
            var doc = new Document();
            // A 3D view is needed because the ReferenceIntersector is built on it.
            var vista3d = doc.Add(new View3D { ViewType = ViewType.ThreeD });
            // A wall 5 ft ahead, 2 ft wide; furniture nearer does not block the view.
            Caixa(doc, BuiltInCategory.OST_Walls, new XYZ(-1, 5, -10), new XYZ(1, 6, 10));
            // This box is nearer than the wall but is a generic model, which the filter below
            // leaves out.
            Caixa(doc, BuiltInCategory.OST_GenericModel, new XYZ(-1, 2, -10), new XYZ(1, 3, 10));
            var filtro = new ElementMulticategoryFilter(new List<BuiltInCategory> { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Doors });
            var handler = new CameraFovHandler { AnguloAbertura = 90 };

            // Cast from the origin along +Y with a 20 ft range; any ray that hits nothing ends at
            // full range.
            var pontos = handler.CastRays(XYZ.Zero, XYZ.BasisY, new ReferenceIntersector(filtro, FindReferenceTarget.Element, vista3d), 20);

            // Two rays per degree across 90°.
            Assert.InRange(pontos.Count, 180, 181);
            // The middle ray points straight along +Y and meets the wall face at y = 5.
            var centro = pontos[pontos.Count / 2];
            Assert.True(centro.IsAlmostEqualTo(new XYZ(0, 5, 0)), centro.ToString());
            // Every point either lies on the wall face at y = 5 or at the full 20 ft range;
            // nothing stops short on the furniture.
            Assert.All(pontos, p => Assert.True(Math.Abs(p.Y - 5) < 1e-9 || Math.Abs(p.GetLength() - 20) < 1e-9, p.ToString()));
            // A ray at angle θ from +Y meets y = 5 at x = 5·tanθ, so only rays within tanθ ≤ 0.2
            // (about ±11.3°) hit the 2 ft wall; exactly those points are shorter than 19 ft.
            Assert.Equal(pontos.Count(p => Math.Abs(p.X) <= 1 + 1e-9 && Math.Abs(p.Y - 5) < 1e-9), pontos.Count(p => p.GetLength() < 19));
            // At -45° the ray heads along (1,1,0); at y = 5 it is at x = 5, clear of the wall, so
            // it runs the full 20 ft to about (14.14, 14.14, 0).
            Assert.True(pontos[0].IsAlmostEqualTo(new XYZ(1, 1, 0).Normalize() * 20), "the first ray is at -45°: " + pontos[0]);
        }

        [Fact]
        public void CameraShape_ReplacesOnlyThisCamerasShapeInTheView()
        {
            var doc = new Document();
            doc.ActiveView = doc.Add(new View());
            // Adds a solid fill pattern to the document alongside the active view.
            doc.Add(new FillPatternElement { Name = "<Solid fill>", FillPattern = new FillPattern { IsSolidFill = true } });
            var camera = doc.Add(new FamilyInstance { Location = new LocationPoint(XYZ.Zero) });
            // A shape already named for another camera must survive the render.
            var outra = doc.Add(new DirectShape { Name = "FoV_HW_1" });
            var handler = new CameraFovHandler();
            var pontos = new List<XYZ> { new XYZ(-5, 5, 3), new XYZ(0, 7, 3), new XYZ(5, 5, 3) };

            handler.RenderFoV(doc, handler.CreateFoVSolid(pontos, XYZ.Zero, new XYZ(0, 0.3, 0)), camera.Id);
            // Rendering twice leaves one shape for this camera, so the second call replaces the
            // first instead of adding to it.
            handler.RenderFoV(doc, handler.CreateFoVSolid(pontos, XYZ.Zero, new XYZ(0, 0.3, 0)), camera.Id);

            var formas = doc.Elements.OfType<DirectShape>().ToList();
            Assert.Equal(2, formas.Count);
            Assert.Contains(outra, formas);
            var nova = formas.Single(f => f != outra);
            Assert.Equal("FoV_HW_" + camera.Id.Value, nova.Name);
            Assert.Equal(BuiltInCategory.OST_GenericModel, nova.Category.BuiltInCategory);
            // No transaction may stay open after rendering.
            Assert.Null(doc.OpenTransaction);
        }

        [Fact]
        public void CameraShape_NeedsThreeDistinctCorners()
        {
            var handler = new CameraFovHandler();
            // Both points sit on or within 0.001 ft of (0, 0.3, 0), the third argument, so no face
            // can be built and null is returned.
            var colados = new List<XYZ> { new XYZ(0, 0.3, 0), new XYZ(0.001, 0.3, 0) };
            Assert.Null(handler.CreateFoVSolid(colados, XYZ.Zero, new XYZ(0, 0.3, 0)));
        }

        // ----- Colour tags -----

        [Theory]
        [InlineData(TagPalette.Pastel, 180, 255, 180, 255, 180, 255)]
        [InlineData(TagPalette.Escuro, 50, 149, 50, 149, 50, 149)]
        [InlineData(TagPalette.Azul, 0, 99, 100, 199, 180, 255)]
        [InlineData(TagPalette.Vermelho, 180, 255, 50, 149, 0, 99)]
        public void TagColour_ComesFromTheValueWithinThePalette(TagPalette paleta, int rMin, int rMax, int gMin, int gMax, int bMin, int bMax)
        {
            foreach (string valor in new[] { "C1", "C2", "QDL-3", "220" })
            {
                // Two separate handlers give the same colour, so it depends only on the value and
                // the palette, not on handler state.
                var cor = new TagColorHandler { PaletaEscolhida = paleta }.GenerateColor(valor);
                var deNovo = new TagColorHandler { PaletaEscolhida = paleta }.GenerateColor(valor);
                Assert.Equal((cor.Red, cor.Green, cor.Blue), (deNovo.Red, deNovo.Green, deNovo.Blue));
                Assert.InRange(cor.Red, rMin, rMax);
                Assert.InRange(cor.Green, gMin, gMax);
                Assert.InRange(cor.Blue, bMin, bMax);
            }
        }

        [Fact]
        public void TagColour_GreyAndVividPalettes()
        {
            var cinza = new TagColorHandler { PaletaEscolhida = TagPalette.Cinza }.GenerateColor("C1");
            // Grey keeps all three channels equal, within 100 to 219.
            Assert.True(cinza.Red == cinza.Green && cinza.Green == cinza.Blue);
            Assert.InRange(cinza.Red, 100, 219);

            var viva = new TagColorHandler { PaletaEscolhida = TagPalette.Vibrante }.GenerateColor("C1");
            // Sorting the channels checks the shape of the colour whichever channel holds which
            // value: the lowest within 0 to 49, the middle within 150 to 254.
            var canais = new[] { viva.Red, viva.Green, viva.Blue }.OrderBy(c => c).ToArray();
            Assert.InRange(canais[0], 0, 49);
            Assert.InRange(canais[1], 150, 254);

            var outra = new TagColorHandler { PaletaEscolhida = TagPalette.Vibrante }.GenerateColor("C2");
            // For these two values the vivid palette gives different colours.
            Assert.NotEqual((viva.Red, viva.Green, viva.Blue), (outra.Red, outra.Green, outra.Blue));
        }

        [Fact]
        public void TagColour_ValueIsReadFromTheHostOrItsType()
        {
            var doc = new Document();
            // The circuit value lives only on the type, so the host must be read through its
            // TypeId.
            var tipo = doc.Add(new FamilySymbol());
            tipo.AddParameter("Circuito", StorageType.String, "C7");
            var host = doc.Add(new FamilyInstance { TypeId = tipo.Id });
            // An integer parameter comes back as its plain text, "3".
            host.AddParameter("Pólos", StorageType.Integer, 3);
            // 3.141 and 3.138 both round to 3.14, so the host and its neighbour get the same
            // value.
            host.AddParameter("Potência", StorageType.Double, 3.141);
            var vizinho = doc.Add(new FamilyInstance());
            vizinho.AddParameter("Potência", StorageType.Double, 3.138);
            var handler = new TagColorHandler();

            Assert.Equal("C7", handler.GetParamValue(host, "Circuito"));
            Assert.Equal("3", handler.GetParamValue(host, "Pólos"));
            // Rounded to two places, so near-equal values share a colour.
            Assert.Equal(handler.GetParamValue(host, "Potência"), handler.GetParamValue(vizinho, "Potência"));
            // No parameter gives an empty value, and the tag is left as it is.
            Assert.Equal("", handler.GetParamValue(vizinho, "Circuito"));
        }

        // ----- Filter tags -----

        private static (Document doc, Dictionary<ElementId, string> textos) VistaComTags()
        {
            var doc = new Document();
            doc.ActiveView = doc.Add(new View());
            var outraVista = doc.Add(new View());
            var luminarias = new Category(BuiltInCategory.OST_LightingFixtureTags, "Identificadores de luminária");
            var tomadas = new Category(BuiltInCategory.OST_ElectricalFixtureTags, "Identificadores de dispositivo elétrico");
            var textos = new Dictionary<ElementId, string>();
            // Records each tag's text under its id so the theory can turn returned ids back into
            // texts.
            void Tag(string texto, Category categoria, View vista)
            {
                var tag = doc.Add(new IndependentTag { TagText = texto, Category = categoria, OwnerViewId = vista.Id });
                textos[tag.Id] = texto;
            }
            Tag("A1", luminarias, doc.ActiveView);
            Tag("B-12", luminarias, doc.ActiveView);
            Tag("2,50", tomadas, doc.ActiveView);
            Tag("10", tomadas, doc.ActiveView);
            // The same text "A1" in another view must never be returned; only the active view
            // counts.
            Tag("A1", luminarias, outraVista);
            return (doc, textos);
        }

        /// <summary>
        /// The rows show matching ignores case ("a" finds "A1", "b-12" finds "B-12"); "Igual a",
        /// "Maior que" and "Menor que" compare numbers, so "2.5" equals "2,50" and only "10"
        /// exceeds 3; an empty search with a category, or "Todas as Categorias", keeps every tag of
        /// that scope; an unknown rule such as "Parecido" returns none.
        /// </summary>
        [Theory]
        [InlineData("Contém", "a", null, "A1")]
        [InlineData("Não Contém", "a", null, "B-12|2,50|10")]
        [InlineData("Igual a", "2.5", null, "2,50")]
        [InlineData("Igual a", "b-12", null, "B-12")]
        [InlineData("Inicia com", "B", null, "B-12")]
        [InlineData("Termina com", "0", null, "2,50|10")]
        [InlineData("Maior que", "3", null, "10")]
        [InlineData("Menor que", "3", null, "2,50")]
        [InlineData("Contém", "", "Identificadores de dispositivo elétrico", "2,50|10")]
        [InlineData("Contém", "", "Todas as Categorias", "A1|B-12|2,50|10")]
        [InlineData("Parecido", "A1", null, "")]
        public void FilterTags_SelectsTheActiveViewsTagsThatMeetTheRule(string regra, string busca, string categoria, string esperadas)
        {
            var (doc, textos) = VistaComTags();
            var handler = new FilterTagsHandler { Regra = regra, TextoBusca = busca, CategoriaEscolhida = categoria };

            var ids = handler.TagsQueAtendem(doc);

            // The ids come back in the order the tags were created, so joined texts can be
            // compared as one string.
            Assert.Equal(esperadas, string.Join("|", ids.Select(id => textos[id])));
        }
    }
}
