/*
 * Rebalances the phases of the single-pole and two-pole circuits on one electrical panel chosen by
 * the user. After the licence and sign-in checks, the command finds the panel's schedule view and
 * CollectCircuits reads each distinct circuit from it with its current phase combination and load
 * in VA. CircuitBalancer.Balance turns that list into target phases. ApplyPhases then moves the
 * circuits inside one transaction, and a before-and-after report is shown. The row and column
 * stored for each circuit during collection are the cells that ApplyPhases switches later, so the
 * schedule layout must not change between the two steps.
 */
#nullable disable
#pragma warning disable

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos
{
    /// <summary>
    /// Manual mode lets Execute open its own transaction, and only around the phase switching,
    /// after the pick and all reading are done.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class BalancearFasesCmd : IExternalCommand
    {
        /// <summary>
        /// The result depends on where the command stops. It is Cancelled when the user aborts the
        /// pick or no eligible circuit is found, Failed when the picked element is not a family
        /// instance or has no schedule view, and Succeeded after the switches are committed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Both gates run before anything touches the document; no licence or no sign-in ends
            // the command with a dialog, Failed for the first and Cancelled for the second.
            if (ElviRel.Security.LicenseChecker.cjj() == null)
            {
                TaskDialog.Show(StringCipher.DecryptString(Module.ConstantBlock12.Bytes, Module.dh.dux, Module.dg.duv), 
                    StringCipher.DecryptString(Module.ConstantBlock13.Bytes, Module.dh.dux, Module.dg.duv));
                return Result.Failed;
            }
            if (!ElviRel.Auth.AuthService.dst())
            {
                TaskDialog.Show(StringCipher.DecryptString(Module.ConstantBlock14.Bytes, Module.dh.dux, Module.dg.duv), 
                    StringCipher.DecryptString(Module.ConstantBlock15.Bytes, Module.dh.dux, Module.dg.duv));
                return Result.Cancelled;
            }

            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            FamilyInstance panel;
            try
            {
                // PickObject throws when the user aborts the pick. The bare catch below turns
                // that, and any other exception from the pick, into Cancelled.
                Reference reference = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new PanelSelectionFilter(), 
                    StringCipher.DecryptString(Module.ConstantBlock16.Bytes, Module.dh.dux, Module.dg.duv));
                // The as cast yields null for any element that is not a FamilyInstance, and that
                // leads to the Failed return just below.
                panel = doc.GetElement(reference) as FamilyInstance;
            }
            catch
            {
                return Result.Cancelled;
            }
            if (panel == null)
            {
                return Result.Failed;
            }

            // Looks through every panel schedule view in the document for one whose panel is the
            // picked element. If several match, FirstOrDefault takes the first one.
            PanelScheduleView panelScheduleView = (from v in new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>()
                where v.GetPanel() == panel.Id
                select v).FirstOrDefault();
            if (panelScheduleView == null)
            {
                TaskDialog.Show(StringCipher.DecryptString(Module.ConstantBlock17.Bytes, Module.dh.dux, Module.dg.duv), 
                    StringCipher.DecryptString(Module.ConstantBlock18.Bytes, Module.dh.dux, Module.dg.duv));
                return Result.Failed;
            }

            List<CircuitBalancer.CircuitLoad> circuits = CollectCircuits(panelScheduleView, doc);
            if (circuits.Count == 0)
            {
                TaskDialog.Show(StringCipher.DecryptString(Module.ConstantBlock19.Bytes, Module.dh.dux, Module.dg.duv), 
                    StringCipher.DecryptString(Module.ConstantBlock20.Bytes, Module.dh.dux, Module.dg.duv));
                return Result.Cancelled;
            }

            // The target phases come back keyed by the circuit Id string. This is the same key
            // CollectCircuits stored, and ApplyPhases looks it up.
            CircuitBalancer.BalanceResult result = CircuitBalancer.Balance(circuits);
            // All the switches share one transaction, so they are committed together or not at
            // all.
            using (Autodesk.Revit.DB.Transaction transaction = new Autodesk.Revit.DB.Transaction(doc, StringCipher.DecryptString(Module.ConstantBlock21.Bytes, Module.dh.dux, Module.dg.duv)))
            {
                transaction.Start();
                ApplyPhases(panelScheduleView, circuits, result.FasesTarget);
                transaction.Commit();
            }

            TaskDialog.Show(StringCipher.DecryptString(Module.ConstantBlock22.Bytes, Module.dh.dux, Module.dg.duv), 
                BuildReport(result));
            return Result.Succeeded;
        }

        /// <summary>
        /// Walks every cell of the schedule body. A multi-pole circuit fills several cells, so the
        /// seen set makes sure each circuit is added only once, at the first cell reached in
        /// row-then-column order. Three-pole circuits and circuits whose phase combination comes
        /// back null are left out. Left-out circuits are never moved and never counted in the loads
        /// handed to the balancer.
        /// </summary>
        private List<CircuitBalancer.CircuitLoad> CollectCircuits(PanelScheduleView view, Document doc)
        {
            List<CircuitBalancer.CircuitLoad> circuits = new List<CircuitBalancer.CircuitLoad>();
            HashSet<ElementId> seen = new HashSet<ElementId>();
            TableSectionData sectionData = view.GetSectionData(SectionType.Body);
            // A body without section data gives an empty list. Execute then shows its no-circuits
            // dialog and returns Cancelled.
            if (sectionData == null)
            {
                return circuits;
            }

            for (int i = sectionData.FirstRowNumber; i <= sectionData.LastRowNumber; i++)
            {
                if (view.IsRowInCircuitTable(i))
                {
                    for (int j = sectionData.FirstColumnNumber; j <= sectionData.LastColumnNumber; j++)
                    {
                        // Spaces, spares and locked slots are skipped before the circuit is looked
                        // up, so none of them is ever moved.
                        if (!view.IsSpace(i, j) && !view.IsSpare(i, j) && !view.IsSlotLocked(i, j))
                        {
                            ElectricalSystem electricalSystem = view.GetCircuitByCell(i, j);
                            if (electricalSystem != null && !seen.Contains(electricalSystem.Id))
                            {
                                // The Id is marked as seen before the pole and phase checks run. A
                                // three-pole or unresolvable circuit is therefore skipped once and
                                // never looked at again in its other cells.
                                seen.Add(electricalSystem.Id);
                                int numberOfPoles = electricalSystem.PolesNumber;
                                if (numberOfPoles != 3)
                                {
                                    string faseAtual = CircuitBalancer.GetPhaseCombination(electricalSystem.ApparentLoadPhaseA, electricalSystem.ApparentLoadPhaseB, electricalSystem.ApparentLoadPhaseC, numberOfPoles);
                                    if (faseAtual != null)
                                    {
                                        // The three per-phase apparent loads are summed before
                                        // converting from internal units to VA. A two-pole circuit
                                        // therefore carries its total across both poles as one
                                        // value.
                                        double valorVA = UnitUtils.ConvertFromInternalUnits(electricalSystem.ApparentLoadPhaseA + electricalSystem.ApparentLoadPhaseB + electricalSystem.ApparentLoadPhaseC, UnitTypeId.VoltAmperes);
                                        // i and j are the cell where the circuit was first found.
                                        // ApplyPhases passes exactly that cell to SwitchPhases.
                                        circuits.Add(new CircuitBalancer.CircuitLoad(electricalSystem.Id.ToString(), i, j, faseAtual, numberOfPoles, valorVA));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return circuits;
        }

        /// <summary>
        /// For each circuit with a target that differs from its current phases, SwitchPhases is
        /// called on its recorded cell once per step counted by GetPhaseDistance. For example, a
        /// distance of 2 means two calls on the same cell. Circuits missing from targetPhases, or
        /// already on their target, are left alone.
        /// </summary>
        private void ApplyPhases(PanelScheduleView view, List<CircuitBalancer.CircuitLoad> circuits, IReadOnlyDictionary<string, string> targetPhases)
        {
            foreach (CircuitBalancer.CircuitLoad circuit in circuits)
            {
                if (targetPhases.TryGetValue(circuit.Id, out var fasesTarget) && fasesTarget != circuit.FaseAtual)
                {
                    int steps = CircuitBalancer.GetPhaseDistance(circuit.FaseAtual, fasesTarget, circuit.Polos);
                    for (int i = 0; i < steps; i++)
                    {
                        view.SwitchPhases(circuit.Row, circuit.Col);
                    }
                }
            }
        }

        /// <summary>
        /// Builds three lines, one per phase, each with the load before right-aligned in 10
        /// characters and the load after left-aligned in 10. A blank line follows, then a line with
        /// the imbalance before and after, each formatted with its own format string.
        /// </summary>
        private string BuildReport(CircuitBalancer.BalanceResult result)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(StringCipher.DecryptString(Module.ConstantBlock23.Bytes, Module.dh.dux, Module.dg.duv));
            // The ,10 alignment pads on the left and ,-10 pads on the right. A 7-character load
            // text therefore gets three leading spaces before and three trailing spaces after.
            stringBuilder.AppendLine($"{StringCipher.DecryptString(Module.ConstantBlock24.Bytes, Module.dh.dux, Module.dg.duv)}{FormatLoad(result.CargaAntes[StringCipher.DecryptString(Module.ConstantBlock25.Bytes, Module.dh.dux, Module.dg.duv)]),10}{StringCipher.DecryptString(Module.ConstantBlock26.Bytes, Module.dh.dux, Module.dg.duv)}{FormatLoad(result.CargaDepois[StringCipher.DecryptString(Module.ConstantBlock27.Bytes, Module.dh.dux, Module.dg.duv)]),-10}");
            stringBuilder.AppendLine($"{StringCipher.DecryptString(Module.ConstantBlock28.Bytes, Module.dh.dux, Module.dg.duv)}{FormatLoad(result.CargaAntes[StringCipher.DecryptString(Module.ConstantBlock29.Bytes, Module.dh.dux, Module.dg.duv)]),10}{StringCipher.DecryptString(Module.ConstantBlock30.Bytes, Module.dh.dux, Module.dg.duv)}{FormatLoad(result.CargaDepois[StringCipher.DecryptString(Module.ConstantBlock31.Bytes, Module.dh.dux, Module.dg.duv)]),-10}");
            stringBuilder.AppendLine($"{StringCipher.DecryptString(Module.ConstantBlock32.Bytes, Module.dh.dux, Module.dg.duv)}{FormatLoad(result.CargaAntes[StringCipher.DecryptString(Module.ConstantBlock33.Bytes, Module.dh.dux, Module.dg.duv)]),10}{StringCipher.DecryptString(Module.ConstantBlock34.Bytes, Module.dh.dux, Module.dg.duv)}{FormatLoad(result.CargaDepois[StringCipher.DecryptString(Module.ConstantBlock35.Bytes, Module.dh.dux, Module.dg.duv)]),-10}");
            stringBuilder.AppendLine();
            stringBuilder.AppendLine($"{StringCipher.DecryptString(Module.ConstantBlock36.Bytes, Module.dh.dux, Module.dg.duv)}{result.DesequilibrioAntes.ToString(StringCipher.DecryptString(Module.ConstantBlock37.Bytes, Module.dh.dux, Module.dg.duv))}{StringCipher.DecryptString(Module.ConstantBlock38.Bytes, Module.dh.dux, Module.dg.duv)}{result.DesequilibrioDepois.ToString(StringCipher.DecryptString(Module.ConstantBlock39.Bytes, Module.dh.dux, Module.dg.duv))}{StringCipher.DecryptString(Module.ConstantBlock40.Bytes, Module.dh.dux, Module.dg.duv)}");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Formats a VA value with a fixed format string and appends a fixed suffix text. All six
        /// load cells in BuildReport pass through it, so they look the same.
        /// </summary>
        internal static string FormatLoad(double va)
        {
            return $"{va.ToString(StringCipher.DecryptString(Module.ConstantBlock41.Bytes, Module.dh.dux, Module.dg.duv))}{StringCipher.DecryptString(Module.ConstantBlock42.Bytes, Module.dh.dux, Module.dg.duv)}";
        }
    }
}
