/*
 * Generates tags for the lighting devices visible in the active view inside one transaction,
 * stacking them in columns beside each device position. Devices are grouped by plan position, and
 * each group takes its direction, offsets and step from its first device and from ConfigAtual.
 * Each device in the group then gets a tag one further step outward. In "tags" mode the view's
 * existing lighting device tags are deleted first, while in "apenasnovos" mode devices that
 * already carry a tag are skipped. The outcome, success or error, is reported through
 * UpdateStatusAction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.Modelos;
using ElviRel.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElviRel.Comandos.Eletrica.TagInterruptores
{
    public class TagSwitchCommand : ExternalEventBase
    {
        /// <summary>
        /// Read on every run; the window assigns it, together with TagGeralId and Mode, just before
        /// raising the event.
        /// </summary>
        public LightingSettings ConfigAtual { get; set; }
        public ElementId TagGeralId { get; set; }
        /// <summary>
        /// Only "tags" and "apenasnovos" are tested, so any other value neither deletes existing
        /// tags nor skips tagged devices.
        /// </summary>
        public string Mode { get; set; }
        /// <summary>
        /// Receives the message and a colour key ("verde" or "vermelho"); a null action is simply
        /// not called.
        /// </summary>
        public Action<string, string> UpdateStatusAction { get; set; }

        public override void Execute(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            View view = doc.ActiveView;
            using (Transaction trans = new Transaction(doc, "Tag Automática"))
            {
                trans.Start();
                try
                {
                    // Deletion and creation share one transaction, so a failure outside the
                    // per-device catch also rolls back the deleted tags.
                    if (Mode == "tags")
                    {
                        foreach (Element e in new FilteredElementCollector(doc, view.Id)
                            .OfClass(typeof(IndependentTag))
                            .OfCategory(BuiltInCategory.OST_LightingDeviceTags).ToList())
                        {
                            doc.Delete(e.Id);
                        }
                    }

                    List<FamilyInstance> instances = new FilteredElementCollector(doc, view.Id)
                        .OfCategory(BuiltInCategory.OST_LightingDevices)
                        .WhereElementIsNotElementType()
                        .Cast<FamilyInstance>()
                        .ToList();

                    int tagsCriadas = 0;
                    // The key is plan X,Y rounded to three decimals, so devices stacked at the
                    // same point but different heights form one group; devices without a
                    // LocationPoint are keyed by their Id and then dropped as an empty group.
                    var grupos = instances.GroupBy(fi =>
                    {
                        LocationPoint lp = fi.Location as LocationPoint;
                        return lp != null ? Math.Round(lp.Point.X, 3) + "," + Math.Round(lp.Point.Y, 3) : fi.Id.ToString();
                    });
                    foreach (var grupo in grupos)
                    {
                        var instanciasDoGrupo = grupo.Where(f => f.Location is LocationPoint)
                            .OrderBy(f => f.Id.Value)
                            .ToList();
                        if (instanciasDoGrupo.Count == 0) continue;
                        FamilyInstance referencia = instanciasDoGrupo[0];
                        XYZ pontoInterruptor = (referencia.Location as LocationPoint).Point;
                        string direcao = ExternalEventBase.GetFacingDirection(referencia);
                        XYZ dirParaExterior = ExternalEventBase.GetDirectionVector(direcao);
                        bool grupoAlternado = false;
                        // Alternated groups split their tags into two columns, decided by the
                        // family name of the device or of its parent component.
                        if (referencia.Symbol.FamilyName.Contains("_NAOLIS_"))
                        {
                            grupoAlternado = true;
                        }
                        else if (referencia.SuperComponent != null)
                        {
                            FamilyInstance superPai = referencia.SuperComponent as FamilyInstance;
                            if (superPai != null && superPai.Symbol.FamilyName.Contains("_NAOLIS4X4_"))
                            {
                                grupoAlternado = true;
                            }
                        }
                        // 9999 means no second column, since an ordinary group's index never
                        // reaches it; for an alternated group of 5, Ceiling(5/2.0)=3, so indices 0
                        // to 2 stay in the first column and 3 to 4 move to the second.
                        int colunaSegundoLado = 9999;
                        if (grupoAlternado && instanciasDoGrupo.Count > 1)
                        {
                            colunaSegundoLado = (int)Math.Ceiling(instanciasDoGrupo.Count / 2.0);
                        }
                        double offX = 0, offY = 0;
                        // A direction other than the four tested leaves both offsets at zero.
                        if (direcao == "cima") { offX = ExternalEventBase.ParseDecimal(ConfigAtual.offsets.cima.x); offY = ExternalEventBase.ParseDecimal(ConfigAtual.offsets.cima.y); }
                        else if (direcao == "baixo") { offX = ExternalEventBase.ParseDecimal(ConfigAtual.offsets.baixo.x); offY = ExternalEventBase.ParseDecimal(ConfigAtual.offsets.baixo.y); }
                        else if (direcao == "esquerda") { offX = ExternalEventBase.ParseDecimal(ConfigAtual.offsets.esquerda.x); offY = ExternalEventBase.ParseDecimal(ConfigAtual.offsets.esquerda.y); }
                        else if (direcao == "direita") { offX = ExternalEventBase.ParseDecimal(ConfigAtual.offsets.direita.x); offY = ExternalEventBase.ParseDecimal(ConfigAtual.offsets.direita.y); }
                        XYZ vOffset = new XYZ(ExternalEventBase.ToInternalUnitsScaled(offX, view), ExternalEventBase.ToInternalUnitsScaled(offY, view), 0);
                        // Up or down facing uses the vertical increment and any other value the
                        // horizontal one; the step is applied along the outward direction vector.
                        double step = (direcao == "cima" || direcao == "baixo") ? ExternalEventBase.ParseDecimal(ConfigAtual.incrementos.vertical) : ExternalEventBase.ParseDecimal(ConfigAtual.incrementos.horizontal);
                        XYZ vStep = dirParaExterior * ExternalEventBase.ToInternalUnitsScaled(step, view);
                        double adj_x = ExternalEventBase.ParseDecimal(ConfigAtual.ajustes_4x4.offset_x);
                        double adj_y = ExternalEventBase.ParseDecimal(ConfigAtual.ajustes_4x4.offset_y);
                        double extra_width = ExternalEventBase.ParseDecimal(ConfigAtual.ajustes_4x4.extra_width);
                        XYZ extraAdjValue = XYZ.Zero;
                        // The second-column shift is always negative: along X by |offset_x| when
                        // facing up or down, otherwise along Y by |offset_y|.
                        if (grupoAlternado)
                        {
                            extraAdjValue = (direcao == "cima" || direcao == "baixo") ?
                                new XYZ(ExternalEventBase.ToInternalUnitsScaled(-Math.Abs(adj_x), view), 0, 0) :
                                new XYZ(0, ExternalEventBase.ToInternalUnitsScaled(-Math.Abs(adj_y), view), 0);
                        }

                        XYZ extraWidthValue = XYZ.Zero;
                        // The extra width shifts every tag of an alternated group, not only those
                        // in the second column.
                        if (grupoAlternado)
                        {
                            extraWidthValue = (direcao == "cima" || direcao == "baixo") ?
                                new XYZ(ExternalEventBase.ToInternalUnitsScaled(Math.Abs(extra_width), view), 0, 0) :
                                new XYZ(0, ExternalEventBase.ToInternalUnitsScaled(Math.Abs(extra_width), view), 0);
                        }

                        for (int i = 0; i < instanciasDoGrupo.Count; i++)
                        {
                            FamilyInstance f = instanciasDoGrupo[i];
                            if (Mode == "apenasnovos")
                            {
                                // This collector runs once per device and rereads the view's tags,
                                // so a tag created earlier in this loop also counts.
                                bool jaExiste = new FilteredElementCollector(doc, view.Id)
                                    .OfClass(typeof(IndependentTag))
                                    .OfCategory(BuiltInCategory.OST_LightingDeviceTags)
                                    .Cast<IndependentTag>().Any(t => t.GetTaggedLocalElementIds().Contains(f.Id));
                                if (jaExiste) continue;
                            }
                            bool isColSegundoLado = i >= colunaSegundoLado;
                            // Second-column positions restart at zero; for example i=4 with
                            // colunaSegundoLado=3 gives one step.
                            double offsetPasso = isColSegundoLado ? (i - colunaSegundoLado) : i;
                            // Tag point is device point plus offset plus the step times the
                            // position, so i=2 sits two steps outward from the first tag.
                            XYZ pontoTag = pontoInterruptor + vOffset + (vStep * offsetPasso);
                            if (isColSegundoLado) pontoTag += extraAdjValue;
                            pontoTag += extraWidthValue;
                            try
                            {
                                IndependentTag newTag = IndependentTag.Create(doc, TagGeralId, view.Id, new Reference(f), false, TagOrientation.Horizontal, pontoTag);
                                newTag.TagHeadPosition = pontoTag;
                                tagsCriadas++;
                            }
                            catch (Exception ex)
                            {
                                // A failing device is logged and skipped, so tagsCriadas counts
                                // only tags that were created.
                                Logger.Info("Erro no elemento " + f.Id + ": " + ex.Message);
                            }
                        }
                    }
                    trans.Commit();
                    UpdateStatusAction?.Invoke("Sucesso! Tags geradas: " + tagsCriadas, "verde");
                }
                catch (Exception ex) { trans.RollBack(); Logger.Error("Erro CS0246", ex); UpdateStatusAction?.Invoke("Erro: " + ex.Message, "vermelho"); }
            }
        }
        public override string GetName() { return "Executar Tag Automatica"; }
    }
}
