using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ElviRel.Tests
{
    /// <summary>
    /// A stand-in project for the panel diagrams: a drafting view type, diagram families whose
    /// types carry the parameters their instances get, and panels fed by circuits.
    /// </summary>
    internal class DiagramasModelo
    {
        public Document Doc { get; } = new Document();

        public DiagramasModelo()
        {
            Doc.Add(new ViewFamilyType { Name = "Vista de desenho", ViewFamily = ViewFamily.Drafting });
        }

        /// <summary>A family type; each parameter is "name:s", "name:d" or "name:i".</summary>
        public FamilySymbol Familia(string nome, BuiltInCategory categoria, params string[] parametros)
        {
            var familia = Doc.Add(new Family { Name = nome });
            var simbolo = Doc.Add(new FamilySymbol { Name = nome, Family = familia, Category = new Category(categoria, "") });
            foreach (var p in parametros)
            {
                var partes = p.Split(':');
                simbolo.AddParameter(partes[0], partes[1] == "s" ? StorageType.String : partes[1] == "d" ? StorageType.Double : StorageType.Integer);
            }
            return simbolo;
        }

        /// <summary>A panel named by its panel-name parameter; its Name, as in Revit, is its type's.</summary>
        public FamilyInstance Painel(string nome)
        {
            var painel = Doc.Add(new FamilyInstance { Name = "Quadro 24 disjuntores", Category = new Category(BuiltInCategory.OST_ElectricalEquipment, "Equipamento elétrico"), MEPModel = new ElectricalEquipment() });
            painel.AddParameter(BuiltInParameter.RBS_ELEC_PANEL_NAME, StorageType.String, nome);
            return painel;
        }

        /// <summary>A circuit fed by the panel; each value is a double parameter, or a text one when a string.</summary>
        public ElectricalSystem Circuito(FamilyInstance painel, string numero, params (string nome, object valor)[] parametros)
        {
            var c = Doc.Add(new ElectricalSystem { Name = "Circuito " + numero, CircuitNumber = numero, LoadName = "Carga " + numero, PolesNumber = 1, BaseEquipment = painel });
            foreach (var (nome, valor) in parametros)
                c.AddParameter(nome, valor is string ? StorageType.String : StorageType.Double, valor is int i ? (double)i : valor);
            return c;
        }

        public ViewDrafting Vista => Doc.Elements.OfType<ViewDrafting>().Single();

        public FamilyInstance[] Instancias(FamilySymbol tipo) =>
            Doc.Elements.OfType<FamilyInstance>().Where(f => f.Symbol == tipo).ToArray();

        public static object Valor(Element e, string nome)
        {
            var p = e.LookupParameter(nome);
            return p.StorageType == StorageType.String ? p.AsString() : p.StorageType == StorageType.Double ? (object)p.AsDouble() : p.AsInteger();
        }

        public static double Cm(double pes) => Math.Round(pes * 30.48, 6);
    }

    /// <summary>
    /// The diagrams keep their settings in one file beside the add-in assembly: a test that
    /// writes it puts back what was there.
    /// </summary>
    internal sealed class ArquivoDeConfig : IDisposable
    {
        private readonly string _antes;
        public string Caminho { get; }

        public ArquivoDeConfig(string nome)
        {
            Caminho = Path.Combine(Path.GetDirectoryName(typeof(ElviRel.Comandos.Eletrica.DiagramaUnifilar.DiagramSettings).Assembly.Location), nome);
            _antes = File.Exists(Caminho) ? File.ReadAllText(Caminho) : null;
            File.Delete(Caminho);
        }

        public void Dispose()
        {
            if (_antes == null) File.Delete(Caminho);
            else File.WriteAllText(Caminho, _antes);
        }
    }
}
