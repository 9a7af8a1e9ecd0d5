/*
 * CircuitFixHandler does the work the error window requests, inside Revit's API context. With the
 * ignore flag and a kept list, it applies those circuits. Otherwise it reloads the panel's
 * circuits, refilters the failures, and either shows them again with a count dialog or closes the
 * window and applies. QuadroId and JanelaAberta must be set before the event is raised.
 * PanelSelectionFilter limits picking to electrical equipment.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ElviRel.Utils;
using ElviRel.Resources;

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos
{
    public class CircuitFixHandler : IExternalEventHandler
    {
        public ElementId QuadroId { get; set; }
        public ErrorsWindow JanelaAberta { get; set; }

        public bool IgnorarErros { get; set; }
        internal List<CircuitSizing> DadosCompletos { get; set; }

        public void Execute(UIApplication app)
        {
            if (JanelaAberta == null) return;

            Document doc = app.ActiveUIDocument.Document;
            FamilyInstance quadro = doc.GetElement(QuadroId) as FamilyInstance;

            // Nothing happens if the stored id no longer resolves to a family instance.
            if (quadro == null) return;

            if (IgnorarErros && DadosCompletos != null)
            {
                // The flag is cleared before applying, so a later recheck does not take this path
                // again.
                IgnorarErros = false;
                JanelaAberta.Close();
                DimCircuitosCmd.ApplyCircuitSettings(app.ActiveUIDocument, doc, DadosCompletos, quadro);
                return;
            }

            DimCircuitosCmd cmd = new DimCircuitosCmd();
            var todosDados = cmd.LoadCircuits(quadro, doc);
            var erros = cmd.FilterFailingCircuits(todosDados, doc);

            if (erros.Count > 0)
            {
                JanelaAberta.ShowErrors(erros, todosDados);
                string titulo = LanguageManager.T(Translations.DimensionarCircuitos.Dialogs.ErrorHeader);
                // Header text, count and footer are joined with no separator. With 3 failures, the
                // message is the ErrorFound text, then 3, then the ErrorFooter text.
                string msg = $"{LanguageManager.T(Translations.DimensionarCircuitos.Dialogs.ErrorFound)}{erros.Count}{LanguageManager.T(Translations.DimensionarCircuitos.Dialogs.ErrorFooter)}";
                TaskDialog.Show(titulo, msg);
            }
            else
            {
                JanelaAberta.Close();
                DimCircuitosCmd.ApplyCircuitSettings(app.ActiveUIDocument, doc, todosDados, quadro);
            }
        }

        public string GetName() => LanguageManager.T(Translations.DimensionarCircuitos.Dialogs.HandlerName);
    }

    public class PanelSelectionFilter : ISelectionFilter
    {
        /// <summary>
        /// For an element without a category the comparison is against null, which is false, so the
        /// element cannot be picked.
        /// </summary>
        public bool AllowElement(Element e) => e.Category?.Id.Value == (long)BuiltInCategory.OST_ElectricalEquipment;
        public bool AllowReference(Reference r, XYZ p) => false;
    }
}
