/*
 * Builds a document with one active view at scale 1:50, adds family types and placed instances to
 * it, and lets tests find the independent tags in that view and check where their heads sit. A
 * scene is built first, then elements are placed with Tipo and Peca, and TagDe and Em read back
 * the results.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// A stand-in plan view (scale 1:50) with the switches, fixtures and outlets the tagging tools
    /// work on.
    /// </summary>
    internal sealed class CenaTags
    {
        public const int Escala = 50;
        public readonly Document Doc = new Document();
        public readonly View View;

        public CenaTags(ViewType tipo = ViewType.FloorPlan)
        {
            View = Doc.Add(new View { Name = "Planta", Scale = Escala, ViewType = tipo });
            Doc.ActiveView = View;
        }

        public UIApplication App => Revit.Session(Doc).Application;

        /// <summary>
        /// Every call adds a new Family, even when the family name repeats, and the category takes
        /// the enum name as its name.
        /// </summary>
        public FamilySymbol Tipo(BuiltInCategory categoria, string familia, string nome = "Padrão") =>
            Doc.Add(new FamilySymbol
            {
                Family = Doc.Add(new Family { Name = familia }),
                Name = nome,
                Category = new Category(categoria, categoria.ToString()),
            });

        public FamilyInstance Peca(FamilySymbol tipo, double x, double y, XYZ frente) =>
            Doc.Add(new FamilyInstance
            {
                Symbol = tipo,
                Category = tipo.Category,
                Location = new LocationPoint(new XYZ(x, y, 0)),
                FacingOrientation = frente,
            });

        /// <summary>
        /// Creates a horizontal tag without a leader, with its head at the origin.
        /// </summary>
        public IndependentTag TagExistente(FamilySymbol tipoTag, Element hospedeiro) =>
            IndependentTag.Create(Doc, tipoTag.Id, View.Id, new Reference(hospedeiro), false, TagOrientation.Horizontal, XYZ.Zero);

        public List<IndependentTag> Tags(BuiltInCategory categoria) =>
            new FilteredElementCollector(Doc, View.Id).OfClass(typeof(IndependentTag)).OfCategory(categoria)
                .Cast<IndependentTag>().ToList();

        /// <summary>
        /// Single throws when the host has no tag or more than one, so a missing or duplicate tag
        /// fails the test.
        /// </summary>
        public IndependentTag TagDe(BuiltInCategory categoria, Element hospedeiro) =>
            Tags(categoria).Single(t => t.TaggedId == hospedeiro.Id);

        /// <summary>Paper millimetres at the view scale, in feet.</summary>
        public static double Mm(double mm) => mm / 304.8 * Escala;

        public static void Em(Element peca, double dxMm, double dyMm, IndependentTag tag)
        {
            XYZ p = ((LocationPoint)peca.Location).Point;
            // Offsets are paper millimetres, so 10 mm becomes 10 / 304.8 × 50 ≈ 1.64 ft from the
            // instance point.
            Assert.True(tag.TagHeadPosition.IsAlmostEqualTo(p + new XYZ(Mm(dxMm), Mm(dyMm), 0)),
                $"tag em {tag.TagHeadPosition}, esperado {p} + ({dxMm}, {dyMm}) mm");
        }
    }
}
