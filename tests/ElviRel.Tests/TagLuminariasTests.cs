/*
 * Tests TagPlacementHandler, which tags lighting fixtures using a map from family name to tag
 * type. It reuses the switch tests' Config offsets, so each expected position names the facing
 * side that chose it. Mode "todas" removes existing fixture tags and tags every mapped fixture.
 * Mode "apenas_novo" skips fixtures that already have a tag. The status reports how many were
 * processed, and a missing map tags nothing.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ElviRel.Comandos.Eletrica.TagLuminarias;
using Xunit;

namespace ElviRel.Tests
{
    public class TagLuminariasTests
    {
        private const BuiltInCategory Luminarias = BuiltInCategory.OST_LightingFixtures;
        private const BuiltInCategory TagsLuminaria = BuiltInCategory.OST_LightingFixtureTags;

        /// <summary>
        /// Only the status text is returned; the colour passed to UpdateStatusAction is ignored.
        /// </summary>
        private static string Rodar(CenaTags cena, string modo, Dictionary<string, ElementId> mapa)
        {
            string status = null;
            new TagPlacementHandler
            {
                ConfigAtual = TagInterruptoresTests.Config(),
                MapFamiliaToTagId = mapa,
                Mode = modo,
                UpdateStatusAction = (t, c) => status = t,
            }.Execute(cena.App);
            return status;
        }

        [Fact]
        public void AllModeTagsEveryMappedFixtureWithItsFamilysTagAndDropsOldTags()
        {
            var cena = new CenaTags();
            // Two tag types, so the test can check that each fixture gets the type mapped to its
            // own family.
            var tagLed = cena.Tipo(TagsLuminaria, "Tag Luminária", "LED");
            var tagSpot = cena.Tipo(TagsLuminaria, "Tag Luminária", "Spot");
            var led = cena.Tipo(Luminarias, "Luminária LED");
            var spot = cena.Tipo(Luminarias, "Spot Embutir");
            var arandela = cena.Tipo(Luminarias, "Arandela");
            var l1 = cena.Peca(led, 0, 0, XYZ.BasisY);
            var l2 = cena.Peca(spot, 10, 0, -XYZ.BasisX);
            // Arandela has no map entry, so it gets no new tag. Its old tag is still expected to
            // be deleted.
            var semMapa = cena.Peca(arandela, 20, 0, XYZ.BasisY);
            var velha = cena.TagExistente(tagLed, semMapa);
            var mapa = new Dictionary<string, ElementId> { ["Luminária LED"] = tagLed.Id, ["Spot Embutir"] = tagSpot.Id };

            // Two processed, one per mapped fixture; the unmapped fixture is not counted.
            Assert.Equal("Sucesso! Tags processadas: 2", Rodar(cena, "todas", mapa));

            Assert.Null(cena.Doc.GetElement(velha.Id));
            Assert.Equal(2, cena.Tags(TagsLuminaria).Count);
            // TypeId ties each tag to the family's entry in the map.
            Assert.Equal(tagLed.Id, cena.TagDe(TagsLuminaria, l1).TypeId);
            Assert.Equal(tagSpot.Id, cena.TagDe(TagsLuminaria, l2).TypeId);
            // Facing +Y picks the cima offset 1,2, and facing −X picks esquerda 5,6. Each fixture
            // stands alone, so no stack step is added.
            CenaTags.Em(l1, 1, 2, cena.TagDe(TagsLuminaria, l1));   // cima
            CenaTags.Em(l2, 5, 6, cena.TagDe(TagsLuminaria, l2));   // esquerda
        }

        [Fact]
        public void OnlyNewModeSkipsTaggedFixtures()
        {
            var cena = new CenaTags();
            var tag = cena.Tipo(TagsLuminaria, "Tag Luminária");
            var led = cena.Tipo(Luminarias, "Luminária LED");
            var l1 = cena.Peca(led, 0, 0, XYZ.BasisY);
            var l2 = cena.Peca(led, 10, 0, -XYZ.BasisY);
            var velha = cena.TagExistente(tag, l1);

            string status = Rodar(cena, "apenas_novo", new Dictionary<string, ElementId> { ["Luminária LED"] = tag.Id });

            // Only l2 is processed, and l1 keeps its original tag object.
            Assert.Equal("Sucesso! Tags processadas: 1", status);
            Assert.Same(velha, cena.TagDe(TagsLuminaria, l1));
            // Facing −Y picks the baixo offset 3,4.
            CenaTags.Em(l2, 3, 4, cena.TagDe(TagsLuminaria, l2));   // baixo
        }

        [Fact]
        public void WithoutMappingNothingIsTagged()
        {
            var cena = new CenaTags();
            cena.Peca(cena.Tipo(Luminarias, "Luminária LED"), 0, 0, XYZ.BasisY);

            // A null map gives a count of 0 and no tags, instead of an error.
            Assert.Equal("Sucesso! Tags processadas: 0", Rodar(cena, "todas", null));
            Assert.Empty(cena.Tags(TagsLuminaria));
        }
    }
}
