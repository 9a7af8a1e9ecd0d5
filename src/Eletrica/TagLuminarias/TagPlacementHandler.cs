/*
 * Places lighting-fixture tags in the active view inside a single transaction, using the settings
 * the window copied onto this handler. In "todas" mode it first deletes every lighting-fixture tag
 * in the view, then tags each mapped fixture. In "apenas_novo" mode it skips fixtures that already
 * have a tag. Each tag goes at the fixture's point plus the offset configured for its facing
 * direction. A failure on one tag is logged and skipped, while any other exception rolls back the
 * whole transaction. The final status starts with "Sucesso" or "Erro", which lets the window
 * re-enable its button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.Modelos; // LightingSettings, ExternalEventBase
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.TagLuminarias
{
    public class TagPlacementHandler : ExternalEventBase
    {
        public LightingSettings ConfigAtual { get; set; }
        public Dictionary<string, ElementId> MapFamiliaToTagId { get; set; }
        /// <summary>
        /// A value other than these two neither deletes tags nor checks for existing ones, so every
        /// mapped fixture gets a new tag.
        /// </summary>
        public string Mode { get; set; } // "apenas_novo" ou "todas"
        public Action<string, string> UpdateStatusAction { get; set; }

        public override void Execute(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            View view = doc.ActiveView;

            using (Transaction t = new Transaction(doc, "Tag Luminárias"))
            {
                t.Start();
                try
                {
                    if (Mode == "todas")
                    {
                        // ToList materializes the ids before deleting, so the loop does not
                        // enumerate a collector over elements being removed.
                        var tagsExistentes = new FilteredElementCollector(doc, view.Id)
                            .OfClass(typeof(IndependentTag))
                            .OfCategory(BuiltInCategory.OST_LightingFixtureTags)
                            .ToList();
                        foreach (var tag in tagsExistentes) doc.Delete(tag.Id);
                    }

                    var luminarias = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(BuiltInCategory.OST_LightingFixtures)
                        .WhereElementIsNotElementType()
                        .Cast<FamilyInstance>()
                        .ToList();

                    int tagsCriados = 0;
                    foreach (var luminaria in luminarias)
                    {
                        string nomeFamilia = luminaria.Symbol.FamilyName;
                        // Fixtures whose family has no mapping, or every fixture when no
                        // dictionary was set, are skipped silently.
                        if (MapFamiliaToTagId == null || !MapFamiliaToTagId.ContainsKey(nomeFamilia)) continue;

                        if (Mode == "apenas_novo")
                        {
                            // This query runs again for every fixture, rescanning all tags in the
                            // view each time.
                            bool jaTaggeado = new FilteredElementCollector(doc, view.Id)
                                .OfClass(typeof(IndependentTag))
                                .OfCategory(BuiltInCategory.OST_LightingFixtureTags)
                                .Cast<IndependentTag>()
                                .Any(tag => tag.GetTaggedLocalElementIds().Contains(luminaria.Id));
                            if (jaTaggeado) continue;
                        }

                        // Fixtures not placed by a single point, such as line-based ones, get no
                        // tag.
                        if (!(luminaria.Location is LocationPoint ptLoc)) continue;

                        XYZ origem = ptLoc.Point;
                        // If the direction is none of the four names below, both offsets stay 0
                        // and the tag sits on the fixture's point.
                        string orientacao = GetFacingDirection(luminaria);

                        double offsetX = 0, offsetY = 0;
                        if (orientacao == "cima") { offsetX = ParseDecimal(ConfigAtual.offsets.cima.x); offsetY = ParseDecimal(ConfigAtual.offsets.cima.y); }
                        else if (orientacao == "baixo") { offsetX = ParseDecimal(ConfigAtual.offsets.baixo.x); offsetY = ParseDecimal(ConfigAtual.offsets.baixo.y); }
                        else if (orientacao == "esquerda") { offsetX = ParseDecimal(ConfigAtual.offsets.esquerda.x); offsetY = ParseDecimal(ConfigAtual.offsets.esquerda.y); }
                        else if (orientacao == "direita") { offsetX = ParseDecimal(ConfigAtual.offsets.direita.x); offsetY = ParseDecimal(ConfigAtual.offsets.direita.y); }

                        // The offsets are scaled using the view; Z is unchanged, so the tag keeps
                        // the fixture's elevation.
                        XYZ posicaoOffset = origem + new XYZ(ToInternalUnitsScaled(offsetX, view), ToInternalUnitsScaled(offsetY, view), 0);

                        try
                        {
                            var novaTag = IndependentTag.Create(doc, MapFamiliaToTagId[nomeFamilia], view.Id, new Reference(luminaria), false, TagOrientation.Horizontal, posicaoOffset);
                            // The head position is set again after creation, so it ends at the
                            // computed point.
                            novaTag.TagHeadPosition = posicaoOffset;
                            // The count includes only tags that were created without an exception.
                            tagsCriados++;
                        }
                        catch (Exception ex) { Logger.Error($"[TagLuminaria] Erro inesperado em {luminaria.Id}: {ex.Message}"); }
                    }

                    // A single commit covers both the deletions and the new tags; a rollback would
                    // undo the deletions as well.
                    t.Commit();
                    // The "Sucesso" prefix is what lets the window re-enable its run button.
                    UpdateStatusAction?.Invoke($"Sucesso! Tags processadas: {tagsCriados}", "success");
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    Logger.Error("[TagLuminaria] Erro fatal na transação", ex);
                    // The "Erro" prefix also re-enables the button, so the user can retry.
                    UpdateStatusAction?.Invoke($"Erro: {ex.Message}", "error");
                }
            }
        }

        /// <summary>
        /// The name reported for this handler.
        /// </summary>
        public override string GetName() => "TagLuminarias";
    }
}
