// Stand-in for Revit's API (Revit is not on this machine): a panel's schedule view with its circuit
// table and the circuits' apparent load per phase.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SectionType { Body }

    public partial class TableSectionData
    {
        public int FirstRowNumber { get; set; }
        public int LastRowNumber { get; set; }
        public int FirstColumnNumber { get; set; }
        public int LastColumnNumber { get; set; }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class ElectricalSystem
    {
        public int PolesNumber { get; set; } = 1;

        // Apparent load on each phase, in internal units.
        public double ApparentLoadPhaseA { get; set; }
        public double ApparentLoadPhaseB { get; set; }
        public double ApparentLoadPhaseC { get; set; }
    }

    public partial class PanelScheduleView : View
    {
        private readonly Dictionary<(int Row, int Col), ElementId> _circuits = new Dictionary<(int, int), ElementId>();

        /// <summary>Stand-in: a schedule of the given panel (add it to the document).</summary>
        public PanelScheduleView(ElementId panelId) { PanelId = panelId; ViewType = ViewType.PanelSchedule; }

        /// <summary>Stand-in: the panel this schedule lists.</summary>
        public ElementId PanelId { get; }

        /// <summary>Stand-in: the body cells that are spaces, spares or locked slots.</summary>
        public HashSet<(int Row, int Col)> Spaces { get; } = new HashSet<(int, int)>();
        public HashSet<(int Row, int Col)> Spares { get; } = new HashSet<(int, int)>();
        public HashSet<(int Row, int Col)> LockedSlots { get; } = new HashSet<(int, int)>();

        /// <summary>Stand-in: puts a circuit in a body cell (a multi-pole circuit in one cell per pole).</summary>
        public void PlaceCircuit(int row, int col, ElectricalSystem circuit) => _circuits[(row, col)] = circuit.Id;

        public ElementId GetPanel() => PanelId;

        // The body spans every cell that holds a circuit, a space or a spare; with none there is
        // no body section.
        public TableSectionData GetSectionData(SectionType sectionType)
        {
            var cells = _circuits.Keys.Concat(Spaces).Concat(Spares).ToList();
            if (cells.Count == 0)
                return null;
            return new TableSectionData
            {
                FirstRowNumber = cells.Min(c => c.Row),
                LastRowNumber = cells.Max(c => c.Row),
                FirstColumnNumber = cells.Min(c => c.Col),
                LastColumnNumber = cells.Max(c => c.Col),
            };
        }

        public bool IsRowInCircuitTable(int row) =>
            _circuits.Keys.Concat(Spaces).Concat(Spares).Any(c => c.Row == row);

        public bool IsSpace(int row, int col) => Spaces.Contains((row, col));
        public bool IsSpare(int row, int col) => Spares.Contains((row, col));
        public bool IsSlotLocked(int row, int col) => LockedSlots.Contains((row, col));

        public ElectricalSystem GetCircuitByCell(int row, int col) =>
            _circuits.TryGetValue((row, col), out var id) ? Document?.GetElement(id) as ElectricalSystem : null;

        /// <summary>
        /// Moves the circuit in the cell one phase on: the load on A goes to B, B to C and C to A,
        /// so a single pole goes A → B → C → A and a pair AB → BC → CA → AB.
        /// </summary>
        public void SwitchPhases(int row, int col)
        {
            ElectricalSystem circuit = GetCircuitByCell(row, col);
            if (circuit == null)
                throw new System.ArgumentException("A célula não contém um circuito.");
            (circuit.ApparentLoadPhaseA, circuit.ApparentLoadPhaseB, circuit.ApparentLoadPhaseC) =
                (circuit.ApparentLoadPhaseC, circuit.ApparentLoadPhaseA, circuit.ApparentLoadPhaseB);
        }
    }
}
