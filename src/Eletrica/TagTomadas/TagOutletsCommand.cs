/*
 * Tags the electrical fixtures (outlets) visible in the active floor or ceiling plan, inside one
 * transaction that is rolled back entirely on any uncaught error. Existing fixture tags are either
 * deleted or used to skip fixtures that already have one. The remaining fixtures are grouped by
 * rounded plan position and stacked along the facing direction of each group's base fixture, with
 * offsets and increments from ConfigAtual. Tags are created first at provisional points, then
 * moved once more after regeneration, using a length factor read from the first created tag's
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.Modelos;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.TagTomadas
{

    /// <summary>
    /// Runs as an external event, so Execute receives the UIApplication and works on whatever view
    /// is active when the event fires.
    /// </summary>
    public class TagOutletsCommand : ExternalEventBase
    {
        /// <summary>
        /// Only the value "substituir" changes behaviour (existing fixture tags are deleted); every
        /// other value keeps them and skips their hosts.
        /// </summary>
        public string Mode { get; set; } = "visible";
        /// <summary>
        /// Tag type passed to IndependentTag.Create for every new tag.
        /// </summary>
        public ElementId TagGeralId { get; set; }
        /// <summary>
        /// Supplies offsets, increments, 4X4 adjustments and alignment tolerance; it is
        /// dereferenced only once a fixture group is processed, inside the try, so a null value
        /// ends in a rollback.
        /// </summary>
        public LightingSettings ConfigAtual { get; set; }
        /// <summary>
        /// Receives a message and a status title; every call is null-conditional, so leaving it
        /// unset only silences the reports.
        /// </summary>
        public Action<string, string> UpdateStatusAction { get; set; }

        public override void Execute(UIApplication uiapp)
        {
            Document doc = uiapp.ActiveUIDocument.Document;
            View view = doc.ActiveView;

            // Any other view type ends the run before a transaction is opened, so nothing is
            // changed.
            if (view.ViewType != ViewType.FloorPlan && view.ViewType != ViewType.CeilingPlan)
            {
                UpdateStatusAction?.Invoke("Erro: Tagueamento apenas em Plantas Baixas ou Detalhes.", "Erro: Vista Inválida");
                return;
            }

            // Deletions, tag creation and the final moves share this transaction, so a failure
            // anywhere undoes the deletions as well.
            using (Transaction trans = new Transaction(doc, "Tagging Tomadas"))
            {
                trans.Start();
                
                try 
                {
                    UpdateStatusAction?.Invoke("Tagueando Tomadas...", "Processing");

                    List<ElementId> tagsParaRemover = new List<ElementId>();
                    // Holds the integer id values of fixtures that already carry a tag in this
                    // view, to be compared against each fixture's id later.
                    HashSet<int> tomadasJaTagueadas = new HashSet<int>();

                    var tagsTomadaAtuais = new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(IndependentTag))
                        .OfCategory(BuiltInCategory.OST_ElectricalFixtureTags)
                        .Cast<IndependentTag>()
                        .ToList();

                    foreach (var tagExistente in tagsTomadaAtuais)
                    {
                        // In replace mode every existing fixture tag is queued for deletion and no
                        // host is recorded, so all fixtures become candidates again.
                        if (Mode == "substituir")
                        {
                            tagsParaRemover.Add(tagExistente.Id);
                        }
                        else
                        {
                            // A tag without references returns null and is ignored rather than
                            // marking any fixture as tagged.
                            ElementId hostId = GetHostIdSafe(tagExistente);
                            if (hostId != null)
                                tomadasJaTagueadas.Add((int)ElementIdConverter.GetIdValue(hostId));
                        }
                    }

                    if (tagsParaRemover.Any())
                    {
                        doc.Delete(tagsParaRemover);
                        UpdateStatusAction?.Invoke($"Removidas {tagsParaRemover.Count} tags existentes.", "Limpeza concluída");
                        // Ensures that after a deletion no fixture counts as already tagged.
                        tomadasJaTagueadas.Clear();
                    }

                    // Coleta Dispositivos de Iluminação (obstáculos)
                    var dispositivos = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(BuiltInCategory.OST_LightingDevices)
                        .WhereElementIsNotElementType()
                        .Cast<FamilyInstance>()
                        .ToList();

                    // Coleta posições das Tags existentes de Dispositivos de Iluminação
                    var posicoesTagsDispositivos = new FilteredElementCollector(doc, view.Id)
                        .OfClass(typeof(IndependentTag))
                        .OfCategory(BuiltInCategory.OST_LightingDeviceTags)
                        .Cast<IndependentTag>()
                        .Select(t => t.TagHeadPosition)
                        .ToList();

                    // Coleta Tomadas
                    var tomadas = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                        .WhereElementIsNotElementType()
                        .Cast<FamilyInstance>()
                        .ToList();

                    // Agrupa por Posição
                    var grupos = new Dictionary<string, List<FamilyInstance>>();
                    // Fixtures without a point location are never grouped and so never tagged; the
                    // key rounds X and Y to three decimals, so 1.2344 and 1.2341 both give "1.234"
                    // and share a group.
                    foreach (var tomada in tomadas)
                    {
                        if (tomada.Location is LocationPoint locPt)
                        {
                            var pt = locPt.Point;
                            // Chave com arredondamento para evitar diferenças minúsculas
                            string key = $"{pt.X:F3}_{pt.Y:F3}";
                            if (!grupos.ContainsKey(key)) grupos[key] = new List<FamilyInstance>();
                            grupos[key].Add(tomada);
                        }
                    }

                    int count = 0;
                    int skipped = 0;

                    // Tuple to hold data for the final positioning: (Tag, Center, Step, Index, Delta)
                    var tagsCriadasComInfo = new List<(IndependentTag Tag, XYZ CentroTarget, XYZ Passo, double Indice, XYZ Delta)>();

                    foreach (var kvp in grupos)
                    {
                        // ORDENAÇÃO CRÍTICA: Garante que a primeira tomada seja consistente
                        // Ordena por ElementId para sempre pegar a mesma tomada como base
                        var listaTomadas = kvp.Value.OrderBy(t => ElementIdConverter.GetIdValue(t.Id)).ToList();
                        
                        // Ordering by id makes the lowest-id fixture the base every time, so
                        // direction and the 4X4 check do not depend on collector order.
                        var tomadaBase = listaTomadas[0];
                        string dirRaw = GetFacingDirection(tomadaBase).ToUpperInvariant();
                        XYZ direcaoVetor = GetDirectionVector(dirRaw.ToLowerInvariant());

                        // Verifica Metragem 4X4
                        bool is4x4 = false;
                        // The match is case-sensitive and uses only the base fixture's family, so
                        // one 4X4 base makes the whole group 4X4.
                        if (tomadaBase.Symbol.FamilyName.Contains("4X4")) is4x4 = true;

                        // Filtra as que devem ser puladas
                        var tomadasValidas = listaTomadas.Where(t => !tomadasJaTagueadas.Contains((int)ElementIdConverter.GetIdValue(t.Id))).ToList();
                        
                        // Threshold para segunda coluna (apenas 4X4 com mais de uma tomada)
                        int threshold = 9999;
                        // Splits a 4X4 group into two columns; with 5 fixtures not already tagged,
                        // threshold = ceil(5/2) = 3, so tag counters 0–2 stay in column 1 and 3–4
                        // go to column 2 at positions 0 and 1. Otherwise 9999 keeps everything in
                        // one column.
                        if (is4x4 && tomadasValidas.Count > 1)
                            threshold = (int)Math.Ceiling(tomadasValidas.Count / 2d);
                        
                        double rawOffsetX = 0;
                        double rawOffsetY = 0;

                        // A direction other than the four named ones leaves both offsets at zero.
                        if (dirRaw == "CIMA")
                        {
                            rawOffsetX = ParseDecimal(ConfigAtual.offsets.cima.x);
                            rawOffsetY = ParseDecimal(ConfigAtual.offsets.cima.y);
                        }
                        else if (dirRaw == "BAIXO")
                        {
                            rawOffsetX = ParseDecimal(ConfigAtual.offsets.baixo.x);
                            rawOffsetY = ParseDecimal(ConfigAtual.offsets.baixo.y);
                        }
                        else if (dirRaw == "ESQUERDA")
                        {
                            rawOffsetX = ParseDecimal(ConfigAtual.offsets.esquerda.x);
                            rawOffsetY = ParseDecimal(ConfigAtual.offsets.esquerda.y);
                        }
                        else if (dirRaw == "DIREITA")
                        {
                            rawOffsetX = ParseDecimal(ConfigAtual.offsets.direita.x);
                            rawOffsetY = ParseDecimal(ConfigAtual.offsets.direita.y);
                        }

                        // Offsets are kept in plan X/Y and are not rotated by the direction
                        // vector.
                        XYZ offsetDirecao = new XYZ(ToInternalUnitsScaled(rawOffsetX, view), ToInternalUnitsScaled(rawOffsetY, view), 0);

                        // The vertical increment is used for up/down and the horizontal one for
                        // every other direction, including unrecognised ones; stepVector points
                        // along the facing direction.
                        double incRaw = (dirRaw == "CIMA" || dirRaw == "BAIXO") ? ParseDecimal(ConfigAtual.incrementos.vertical) : ParseDecimal(ConfigAtual.incrementos.horizontal);
                        XYZ stepVector = direcaoVetor * ToInternalUnitsScaled(incRaw, view);

                        // Ajuste 4x4
                        double offset_x = ParseDecimal(ConfigAtual.ajustes_4x4.offset_x);
                        double offset_y = ParseDecimal(ConfigAtual.ajustes_4x4.offset_y);
                        double extraWidth = ParseDecimal(ConfigAtual.ajustes_4x4.extra_width);

                        XYZ ajusteInicial = XYZ.Zero;
                        if (is4x4)
                        {
                            // Applied only to column-2 tags: it shifts them sideways (negative X
                            // for up/down, negative Y for left/right) so the second column sits
                            // beside the first.
                            if (dirRaw == "BAIXO" || dirRaw == "CIMA")
                                ajusteInicial = new XYZ(ToInternalUnitsScaled(-Math.Abs(offset_x), view), 0, 0);
                            else // ESQUERDA | DIREITA
                                ajusteInicial = new XYZ(0, ToInternalUnitsScaled(-Math.Abs(offset_y), view), 0);
                        }

                        XYZ ajusteTextoLinear = XYZ.Zero;
                        if (is4x4)
                        {
                            // Applied to every tag in a 4X4 group, crosswise to the column shift:
                            // +X for left/right, +Y for up/down.
                            if (dirRaw == "ESQUERDA" || dirRaw == "DIREITA")
                                ajusteTextoLinear = new XYZ(ToInternalUnitsScaled(Math.Abs(extraWidth), view), 0, 0);
                            else
                                ajusteTextoLinear = new XYZ(0, ToInternalUnitsScaled(Math.Abs(extraWidth), view), 0);
                        }

                        // Lista de tags criadas neste grupo para verificação de colisão interna (usando Centro)
                        var centrosUsados = new List<XYZ>();
                        // Minimum distance between tag centres, as 5 passed through the same view
                        // scaling as the offsets.
                        double espacamento = ToInternalUnitsScaled(5d, view);

                        int i = 0; // Tag counter within group

                        // Iterates the full id-ordered list, not just the valid fixtures, so
                        // skipped fixtures keep their order but take no stack slot.
                        for (int j = 0; j < listaTomadas.Count; j++)
                        {
                            var parentFixture = listaTomadas[j];
                            
                            // Verifica se já tem tag (Independente)
                            if (tomadasJaTagueadas.Contains((int)ElementIdConverter.GetIdValue(parentFixture.Id)))
                            {
                                // Only already-tagged fixtures count as skipped; fixtures lacking
                                // the parameter are dropped silently.
                                skipped++;
                                continue;
                            }

                            // Sem o parâmetro TAGUEAMENTO_AT preenchido a tomada não recebe tag;
                            // pulada antes de criar, não ocupa posição na pilha nem entra na contagem.
                            Parameter paramTagueamento = parentFixture.LookupParameter("TAGUEAMENTO_AT");
                            if (paramTagueamento == null || !paramTagueamento.HasValue)
                                continue;

                            // Calculate Position
                            bool goesToColumn2 = (i >= threshold);
                            int positionIndex = goesToColumn2 ? (i - threshold) : i;
                            double colOffset = positionIndex;
                            
                            XYZ pontoBase = ((LocationPoint)parentFixture.Location).Point;
                            // Example: base (0,0), offset (1,0), step (0,0.5) and counter 2 give
                            // (1,1) before the 4X4 adjustments.
                            XYZ centroTeorico = pontoBase + offsetDirecao + (stepVector * colOffset);
                            if (goesToColumn2) centroTeorico += ajusteInicial;
                            centroTeorico += ajusteTextoLinear;

                            // Collision Check (vs tags deste grupo, tags existentes e dispositivos)
                            bool hasCollisionTag = centrosUsados.Any(c => c.DistanceTo(centroTeorico) < espacamento);
                            bool hasCollisionTagDB = posicoesTagsDispositivos.Any(c => c.DistanceTo(centroTeorico) < espacamento);
                            
                            double checkTol = ParseDecimal(ConfigAtual.tolerancia_alinhamento);
                            // Zero, negative or unparsable tolerance falls back to 20.
                            if (checkTol <= 0) checkTol = 20.0; // Default
                            
                            // Checks the provisional centre against the points of lighting devices
                            // in the view.
                            bool hasCollisionDevice = dispositivos.Any(d => d.Location is LocationPoint dp && dp.Point.DistanceTo(centroTeorico) < checkTol);

                            XYZ stepExtra = XYZ.Zero;
                            // A collision moves the tag by one extra increment along the
                            // direction; the new point is not checked again.
                            if (hasCollisionTag || hasCollisionTagDB || hasCollisionDevice)
                            {
                                 double incV = ParseDecimal(ConfigAtual.incrementos.vertical);
                                 double incH = ParseDecimal(ConfigAtual.incrementos.horizontal);
                                 
                                 // Extra Step for separation
                                 if (dirRaw == "CIMA" || dirRaw == "BAIXO") 
                                    stepExtra = direcaoVetor * ToInternalUnitsScaled(incV, view);
                                 else
                                    stepExtra = direcaoVetor * ToInternalUnitsScaled(incH, view);
                                 
                                 centroTeorico += stepExtra;
                            }
                            
                            // The possibly shifted centre is recorded so later tags in the same
                            // group avoid it.
                            centrosUsados.Add(centroTeorico);

                            try
                            {
                                var refFixture = new Reference(parentFixture);
                                
                                // Created without a leader, horizontally, at the provisional
                                // centre; the final position is set after regeneration.
                                var tag = IndependentTag.Create(
                                    doc,
                                    TagGeralId,
                                    view.Id,
                                    refFixture,
                                    false,
                                    TagOrientation.Horizontal,
                                    centroTeorico
                                );
                                
                                // Store for final positioning
                                XYZ targetTagCenter = pontoBase + offsetDirecao + ajusteTextoLinear;
                                if (goesToColumn2) targetTagCenter += ajusteInicial;
                                // The stored target excludes the stacking term and the collision
                                // shift, which are kept apart so only the stacking can be
                                // rescaled; with a factor of 1 the final position equals the
                                // provisional centre.
                                tagsCriadasComInfo.Add((tag, targetTagCenter, stepVector, colOffset, stepExtra));

                                count++;
                                i++;
                            }
                            catch (Exception ex)
                            {
                                // A failed creation is logged and the loop continues; count and i
                                // do not advance.
                                Logger.Info($"   Error Creating IndependentTag: {ex.Message}");
                            }
                        }
                    }
                    
                    // Regenerates the document so the newly created tags are up to date before
                    // their text is read.
                    doc.Regenerate();
                    
                    // Calculate Scale Factor using sample tag
                    double scaleFactor = 1.0;
                    // The factor comes from the first created tag only and is applied to every tag
                    // from every group.
                    if (tagsCriadasComInfo.Count > 0)
                    {
                        string sampleContent = GetTagText(tagsCriadasComInfo[0].Tag);
                        scaleFactor = GetLengthFactor(sampleContent);
                        
                        if (scaleFactor != 1.0)
                        {
                            Logger.Info($"📏 Fator de Escala Detectado: {scaleFactor} para Tag '{sampleContent}'");
                        }
                    }

                    // Apply Scaled Movement
                    foreach (var item in tagsCriadasComInfo)
                    {
                        // New centre = target + step × index × factor + collision shift; e.g.
                        // target (1,0), step (0,0.5), index 2 and factor 1.5 give (1,1.5) before
                        // the shift.
                        IndependentTag tag = item.Tag;
                        
                        // Recalculate position with correct scale
                        // NewPos = BasePos + (Step * Index * Scale) + Delta
                        XYZ newCenter = item.CentroTarget + (item.Passo * item.Indice * scaleFactor) + item.Delta;
                        
                        // Update Tag Position
                        tag.TagHeadPosition = newCenter;
                    }

                    // Commits deletions, new tags and moves together; the status reports created
                    // and already-tagged counts.
                    trans.Commit();
                    UpdateStatusAction?.Invoke($"Concluído: {count} etiquetas criadas, puladas: {skipped}", "Concluído");
                }
                catch (Exception ex)
                {
                    // Any exception reaching here undoes the whole run, including deleted tags and
                    // tags already created.
                    trans.RollBack();
                    Logger.Error("❌ Critical error", ex);
                    UpdateStatusAction?.Invoke($"Erro Critical: {ex.Message}", "Erro na execução");
                }
            }
        }
        
        public override string GetName()
        {
            return "Tag Tomadas";
        }

        #region Helpers

        /// <summary>
        /// Uses only the first tagged reference, so a tag on several elements marks just its first
        /// host.
        /// </summary>
        private ElementId GetHostIdSafe(IndependentTag tag)
        {
            // Returns: ElementId of host or null if not tagged.
            IList<Reference> refs = tag.GetTaggedReferences(); 
            if (refs.Count > 0) return refs[0].ElementId;
            return null;
        }
        
        /// <summary>
        /// Resolves the first tagged reference to its element, or null when the tag has no
        /// references.
        /// </summary>
        private Element GetTagHostSafe(Document doc, IndependentTag tag)
        {
             var id = GetHostIdSafe(tag);
             if (id == null) return null;
             return doc.GetElement(id);
        }

        #endregion
    }
}
