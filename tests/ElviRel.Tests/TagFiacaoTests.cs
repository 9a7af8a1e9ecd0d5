/*
 * Tests the wiring-tag command without its window. Reflection fills the command's private fields
 * and calls its private methods on a Document built in memory. TMPDIR and XDG_CONFIG_HOME both
 * point at a per-test directory. The circuit list is written there as ElviRel_Circuitos.json for
 * CarregarDadosTemporarios to read, and TagSettings saves and loads its file beneath it. Command()
 * loads that circuit list while building the command, so each test must write the JSON before
 * calling it. The remaining tests cover the licence check, natural ordering of circuit names, and
 * settings that persist or fall back to defaults.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.TagFiacao;
using ElviRel.Utils;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// Wiring tags on conduits. The command's menu is a WPF window, so placing all tags runs the
    /// command's own ColocarTudo on a stand-in plan view, with the circuit list it loads itself.
    /// </summary>
    [Collection("ENV")]
    public class TagFiacaoTests : IDisposable
    {
        /// <summary>
        /// A new directory per test instance, holding both the circuit file and the settings file.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("elvirel-tagfiacao").FullName;
        private readonly string _oldTmp = Environment.GetEnvironmentVariable("TMPDIR");
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public TagFiacaoTests()
        {
            // The command's temp-file lookup has to resolve to the directory where the tests write
            // ElviRel_Circuitos.json.
            Environment.SetEnvironmentVariable("TMPDIR", _dir + "/");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TMPDIR", _oldTmp);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// NonPublic | Instance reaches private methods; a wrong name makes GetMethod return null
        /// and Invoke throw.
        /// </summary>
        private static object Call(object o, string method) =>
            o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, null);

        private static void Set(object o, string field, object value) =>
            o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);

        private static Conduit AddConduit(Document doc, double lengthFt)
        {
            // The conduit runs along x from (0, 5) to (length, 5), so every tag placed on it is
            // expected at y = 5.
            var c = doc.Add(new Conduit
            {
                Category = new Category(BuiltInCategory.OST_Conduit, "Conduítes"),
                Location = new LocationCurve(Line.CreateBound(new XYZ(0, 5, 0), new XYZ(lengthFt, 5, 0))),
            });
            // The length parameter is in feet, like the curve. The 0.2 ft conduit below is the one
            // that falls short of the minimum.
            c.AddParameter(BuiltInParameter.CURVE_ELEM_LENGTH, StorageType.Double, lengthFt);
            return c;
        }

        private static FamilySymbol AddTagType(Document doc, TagSettings cfg)
        {
            var annotation = new Category(BuiltInCategory.OST_GenericAnnotation, "Anotações genéricas");
            // The family takes its name from the settings, so the command can find the tag type by
            // NomeFamiliaTag.
            var symbol = doc.Add(new FamilySymbol { Name = "Padrão", Category = annotation, Family = doc.Add(new Family { Name = cfg.NomeFamiliaTag }) });
            // The id and circuit number are text, the gauge is a double, and the four conductor
            // counts are integers.
            foreach (var name in new[] { cfg.NomeParametroIdConduite, cfg.Param_Numero })
                symbol.AddParameter(name, StorageType.String);
            symbol.AddParameter(cfg.Param_Bitola, StorageType.Double);
            foreach (var name in new[] { cfg.Param_Fase, cfg.Param_Neutro, cfg.Param_Terra, cfg.Param_Retorno })
                symbol.AddParameter(name, StorageType.Integer);
            return symbol;
        }

        private static TagFiacaoCmd Command(Document doc, UIDocument uiDoc = null)
        {
            var cmd = new TagFiacaoCmd();
            Set(cmd, "_uiDoc", uiDoc);
            Set(cmd, "_doc", doc);
            // No settings file exists yet, so Load returns defaults. These match the new
            // TagSettings() the tests read parameter names from.
            Set(cmd, "_configuracao", TagSettings.Load());
            // Runs last, after _doc and _configuracao are set, and reads the circuit file the test
            // has already written.
            Set(cmd, "_dadosJson", Call(cmd, "CarregarDadosTemporarios"));
            return cmd;
        }

        /// <summary>
        /// Collects the active view's generic annotations whose y is within 1e-9 of the given
        /// value. They are ordered by x and returned as their circuit numbers, null included.
        /// </summary>
        private static string[] Numbers(Document doc, TagSettings cfg, double y) =>
            new FilteredElementCollector(doc, doc.ActiveView.Id).OfCategory(BuiltInCategory.OST_GenericAnnotation).Cast<FamilyInstance>()
                .Where(t => Math.Abs(((LocationPoint)t.Location).Point.Y - y) < 1e-9)
                .OrderBy(t => ((LocationPoint)t.Location).Point.X).Select(t => t.LookupParameter(cfg.Param_Numero).AsString()).ToArray();

        [Fact]
        public void PlacingAllPutsOneTagPerCircuitAtEachConduit()
        {
            var cfg = new TagSettings();
            var doc = new Document();
            var view = doc.Add(new View { Name = "Térreo" });
            doc.ActiveView = view;
            var symbol = AddTagType(doc, cfg);

            var tagged = AddConduit(doc, 4);
            var marked = AddConduit(doc, 4);
            // A conduit flagged with DF_Nao_Criar_Tag = 1 must get no tags, even though it has a
            // circuit listed.
            marked.AddParameter("DF_Nao_Criar_Tag", StorageType.Integer, 1);
            var tooShort = AddConduit(doc, 0.2); // 6 cm, under the 10 cm default
            symbol.Activate();
            // The tag carries conduit id "123". Every remaining tag must carry tagged's id, so
            // this one has to be removed by the run.
            var old = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, view); // a tag of an earlier run
            old.LookupParameter(cfg.NomeParametroIdConduite).Set("123");

            // Five circuits: "10" and "2"; one unnumbered but sized; one empty with zero gauge;
            // and TAG_REPASSE. Only three tags are expected, so the last two are dropped.
            string circuits = "[{\"ConduiteId\":" + tagged.Id + ",\"Circuitos\":[" +
                "{\"NumeroCircuito\":\"10\",\"BitolaFase\":4.0,\"QtdFases\":2,\"QtdNeutros\":0,\"QtdTerras\":1,\"QtdRetornos\":0}," +
                "{\"NumeroCircuito\":\"2\",\"BitolaFase\":2.5,\"QtdFases\":1,\"QtdNeutros\":1,\"QtdTerras\":1,\"QtdRetornos\":2}," +
                "{\"NumeroCircuito\":null,\"BitolaFase\":6.0,\"QtdFases\":3}," + // unnumbered but sized: still tagged
                "{\"NumeroCircuito\":\"\",\"BitolaFase\":0}," +
                "{\"NumeroCircuito\":\"TAG_REPASSE\",\"BitolaFase\":2.5,\"QtdFases\":1}]}";
            // Each extra entry begins with a comma, so it is appended after the first conduit's
            // object.
            foreach (var other in new[] { marked, tooShort })
                circuits += ",{\"ConduiteId\":" + other.Id + ",\"Circuitos\":[{\"NumeroCircuito\":\"1\",\"BitolaFase\":1.5,\"QtdFases\":1}]}";
            // The first string already starts with "[", and TrimStart removes it before the whole
            // list is wrapped once. The result is one array of three conduit entries.
            File.WriteAllText(Path.Combine(_dir, "ElviRel_Circuitos.json"), "[" + circuits.TrimStart('[') + "]");

            Call(Command(doc), "ColocarTudo");

            var tags = new FilteredElementCollector(doc, view.Id).OfCategory(BuiltInCategory.OST_GenericAnnotation)
                .Cast<FamilyInstance>().OrderBy(t => ((LocationPoint)t.Location).Point.X).ToList();
            // Along x the tags read null, "2", "10": the unnumbered circuit comes first, and "2"
            // precedes "10" although it is listed after it.
            Assert.Equal(new[] { null, "2", "10" }, tags.Select(t => t.LookupParameter(cfg.Param_Numero).AsString()));
            Assert.All(tags, t => Assert.Equal(tagged.Id.ToString(), t.LookupParameter(cfg.NomeParametroIdConduite).AsString()));
            // Each tag stays on the conduit's line, y = 5, compared to 9 decimal places.
            Assert.All(tags, t => Assert.Equal(5, ((LocationPoint)t.Location).Point.Y, 9));
            // tags[1] is circuit "2". Its gauge 2.5 and counts of 1 phase, 1 neutral, 1 earth and
            // 2 returns must reach the tag.
            var first = tags[1];
            Assert.Equal(2.5, first.LookupParameter(cfg.Param_Bitola).AsDouble());
            Assert.Equal(new[] { 1, 1, 1, 2 }, new[] { cfg.Param_Fase, cfg.Param_Neutro, cfg.Param_Terra, cfg.Param_Retorno }
                .Select(n => first.LookupParameter(n).AsInteger()));
            Assert.Null(doc.OpenTransaction);
        }

        [Fact]
        public void MovingAndCentringTagAnUnnumberedCircuitThatHasAGauge()
        {
            var cfg = new TagSettings();
            var doc = new Document();
            doc.ActiveView = doc.Add(new View { Name = "Térreo" });
            AddTagType(doc, cfg);
            var conduit = AddConduit(doc, 4);
            File.WriteAllText(Path.Combine(_dir, "ElviRel_Circuitos.json"), "[{\"ConduiteId\":" + conduit.Id + ",\"Circuitos\":[" +
                "{\"NumeroCircuito\":\"3\",\"BitolaFase\":2.5,\"QtdFases\":1},{\"NumeroCircuito\":null,\"BitolaFase\":6.0,\"QtdFases\":3}]}]");
            var uiDoc = new UIDocument(doc);
            var cmd = Command(doc, uiDoc);

            // The picks are queued in the order the command asks for them: first the conduit, then
            // the target point.
            uiDoc.Selection.QueuePick(conduit);
            uiDoc.Selection.QueuePoint(new XYZ(2, 8, 0));
            Call(cmd, "MoverManual");
            // After moving, both tags sit at y = 8, the picked point's y, still in the order null,
            // "3".
            Assert.Equal(new[] { null, "3" }, Numbers(doc, cfg, 8));

            uiDoc.Selection.QueuePick(conduit);
            // Centring needs only the conduit pick and brings the tags back to the conduit's line
            // at y = 5.
            Call(cmd, "AlinharCentro");
            Assert.Empty(Numbers(doc, cfg, 8));
            Assert.Equal(new[] { null, "3" }, Numbers(doc, cfg, 5));
            Assert.Null(doc.OpenTransaction);
        }

        [Fact]
        public void WithNoLicenceTheCommandIsCancelled()
        {
            var doc = new Document();
            doc.ActiveView = doc.Add(new View());
            // Without a licence this command returns Cancelled, not Failed, and reports the
            // no-licence message.
            Assert.Equal(Result.Cancelled, Revit.Run(new TagFiacaoCmd(), Revit.Session(doc), out string output));
            Assert.Contains(Strings.semLicenca_msg, output);
        }

        /// <summary>
        /// Digit runs compare by value, so 2 precedes 10 and C002 precedes C12. Letters compare
        /// ignoring case, so qd-2 falls between QD-1A and QD-10.
        /// </summary>
        [Theory]
        [InlineData("10,2,1", "1,2,10")]
        [InlineData("QD-10,qd-2,QD-1A", "QD-1A,qd-2,QD-10")]
        [InlineData("C12,B3,C002", "B3,C002,C12")]
        public void CircuitNamesSortInNaturalOrder(string names, string sorted) =>
            Assert.Equal(sorted, string.Join(",", names.Split(',').OrderBy(n => n, new ElementNameComparer())));

        [Fact]
        public void SettingsSurviveASaveAndFallBackToDefaultsWhenUnreadable()
        {
            // Three non-default values, used to check that Save and Load round-trip them.
            var saved = new TagSettings { ComprimentoMinimoCm = 25.5, Param_Numero = "Número do circuito", NomeFamiliaTag = "Minha tag" };
            saved.Save();
            var loaded = TagSettings.Load();
            Assert.Equal(25.5, loaded.ComprimentoMinimoCm);
            Assert.Equal("Número do circuito", loaded.Param_Numero);
            Assert.Equal("Minha tag", loaded.NomeFamiliaTag);
            // A field never changed must come back with its default.
            Assert.Equal(saved.Param_Bitola, loaded.Param_Bitola);

            // Save must write exactly one JSON file somewhere under the directory. No circuit file
            // is written in this test, so Single finds that one.
            string file = Assert.Single(Directory.GetFiles(_dir, "*.json", SearchOption.AllDirectories));
            File.WriteAllText(file, "{ não é JSON");
            // An unreadable file makes Load return defaults instead of throwing.
            Assert.Equal(new TagSettings().NomeFamiliaTag, TagSettings.Load().NomeFamiliaTag);
        }
    }
}
