/*
 * Tests switch numbering by calling NumberingEventHandler's private NumerarDispositivos through
 * reflection on a Document built in memory. It has two levels, two plan views and lighting
 * devices. AddSwitch gives each device the parameter named by Param, set to "x", so a value still
 * "x" after a run marks a device that was left unnumbered. The expected order is level first, then
 * the natural order of names, with letters running A to Z and then AA. Switches with no electrical
 * system are skipped. The view-only scope limits numbering to the active view, and no transaction
 * may stay open. GetTipoOrigem and the licence check are covered separately.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.NumerarInterruptores;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// Switch numbering. The handler ends in a WPF refresh and MessageBox, which cannot run here,
    /// so the tests drive the numbering it calls (NumerarDispositivos) on a stand-in document.
    /// </summary>
    public class NumerarInterruptoresTests
    {
        /// <summary>
        /// The parameter name comes from the Module holders through StringCipher, so tests and
        /// handler use the same stored name without spelling it out here.
        /// </summary>
        private static readonly string Param = StringCipher.DecryptString(Module.Blob07.Data07, Module.KeyBlob.Key, Module.IvBlob.Iv);
        private static readonly Category Devices = new Category(BuiltInCategory.OST_LightingDevices, "Dispositivos de iluminação");

        private static FamilyInstance AddSwitch(Document doc, string name, Level level, View view, bool onCircuit = true)
        {
            // The Devices category places it among lighting devices. A fresh MEPModel gives
            // GetElectricalSystems a list to add to.
            var s = doc.Add(new FamilyInstance { Name = name, Category = Devices, LevelId = level.Id, MEPModel = new MEPModel() });
            if (view != null) s.VisibleInViews.Add(view.Id);
            // A switch left off a circuit keeps an empty system list. The theory expects such a
            // switch to keep "x" in both scopes.
            if (onCircuit) s.MEPModel.GetElectricalSystems().Add(new ElectricalSystem { SystemType = ElectricalSystemType.PowerCircuit });
            // The initial "x" is the not-numbered marker that every assertion compares against.
            s.AddParameter(Param, StorageType.String, "x");
            return s;
        }

        private static int Number(Document doc, string prefix, bool viewOnly)
        {
            var handler = new NumberingEventHandler { Prefixo = prefix, ApenasVistaAtual = viewOnly };
            // The method is private, so it is reached by reflection. It takes the document and its
            // active view, and its int result is the count of switches numbered.
            return (int)typeof(NumberingEventHandler).GetMethod("NumerarDispositivos", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(handler, new object[] { doc, doc.ActiveView });
        }

        private static string Value(Element e) => e.LookupParameter(Param).AsString();

        [Theory]
        [InlineData(false, "S", "SA", "SB", "SC")]
        [InlineData(true, "", "A", "B", "x")]
        public void NumbersByLevelThenNaturalNameInTheChosenScope(bool viewOnly, string prefix, string two, string ten, string upstairs)
        {
            // Térreo is added before Superior, and the theory expects all ground switches numbered
            // before the upstairs one.
            var doc = new Document();
            var ground = doc.Add(new Level { Name = "Térreo" });
            var first = doc.Add(new Level { Name = "Superior" });
            var groundPlan = doc.Add(new View { Name = "Planta térreo" });
            var firstPlan = doc.Add(new View { Name = "Planta superior" });
            // The active view is the ground plan, so the view-only row sees only Int 2, Int 10 and
            // the unconnected Int 3.
            doc.ActiveView = groundPlan;
            var s1 = AddSwitch(doc, "Int 1", first, firstPlan);
            var s10 = AddSwitch(doc, "Int 10", ground, groundPlan);
            var loose = AddSwitch(doc, "Int 3", ground, groundPlan, onCircuit: false);
            var s2 = AddSwitch(doc, "Int 2", ground, groundPlan);

            int numbered = Number(doc, prefix, viewOnly);

            // Full scope with prefix "S": the ground switches Int 2 and Int 10 take SA and SB,
            // natural order putting 2 before 10. Int 1 upstairs takes SC, and Int 3 stays x.
            // View-only with no prefix: only A and B are given, and Int 1 keeps x.
            Assert.Equal(new[] { two, ten, upstairs, "x" }, new[] { s2, s10, s1, loose }.Select(Value));
            // Three devices numbered in full scope and two in view-only; the loose switch is never
            // counted.
            Assert.Equal(viewOnly ? 2 : 3, numbered);
            // The handler must commit or roll back whatever transaction it opens.
            Assert.Null(doc.OpenTransaction);
        }

        [Fact]
        public void LettersRunFromZToAA()
        {
            var doc = new Document();
            var level = doc.Add(new Level());
            doc.ActiveView = doc.Add(new View());
            // The switches are added in reverse, S28 first, so letters cannot follow insertion
            // order. A null view leaves them in no view, which is harmless because this run is not
            // view-only.
            var byName = Enumerable.Range(1, 28).Reverse().Select(i => AddSwitch(doc, "S" + i, level, null)).ToDictionary(s => s.Name);

            Assert.Equal(28, Number(doc, "", false));
            // Spreadsheet-style letters: the 26th is Z, the 27th rolls over to AA, the 28th is AB.
            Assert.Equal(new[] { "A", "B", "Z", "AA", "AB" }, new[] { 1, 2, 26, 27, 28 }.Select(i => Value(byName["S" + i])));
        }

        [Fact]
        public void OriginTypeIsTheDevicesCircuitKindOrNull()
        {
            var connected = new FamilyInstance { MEPModel = new MEPModel() };
            connected.MEPModel.GetElectricalSystems().Add(new ElectricalSystem { SystemType = ElectricalSystemType.PowerCircuit });

            // A device on a power circuit reports that circuit's system type.
            Assert.Equal(ElectricalSystemType.PowerCircuit, NumberingEventHandler.GetTipoOrigem(connected));
            // GetTipoOrigem gives null, not an exception, for an empty system list, a missing
            // MEPModel and a non-FamilyInstance element.
            Assert.Null(NumberingEventHandler.GetTipoOrigem(new FamilyInstance { MEPModel = new MEPModel() }));
            Assert.Null(NumberingEventHandler.GetTipoOrigem(new FamilyInstance()));
            Assert.Null(NumberingEventHandler.GetTipoOrigem(new Level()));
        }

        [Fact]
        public void WithNoLicenceTheCommandFails()
        {
            // No licence is set up in this session, so the command must return Failed rather than
            // run.
            Assert.Equal(Result.Failed, Revit.Run(new NumerarInterruptoresCmd(), Revit.Session(), out string output));
            // The expected message is read from its holder with the same cipher call, never
            // written out in the test.
            Assert.Contains(StringCipher.DecryptString(Module.ByteBlob56.Bytes56, Module.KeyBlob.Key, Module.IvBlob.Iv), output);
        }
    }
}
