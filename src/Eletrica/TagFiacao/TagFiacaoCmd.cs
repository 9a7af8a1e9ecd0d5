/*
 * Places, moves, re-centres and deletes generic-annotation wiring tags beside conduits in the
 * active Revit view. Each tag's parameters are filled from per-conduit circuit data read from a
 * JSON file in the temp folder. Execute runs the license, token and view checks, loads TagSettings
 * and the JSON into instance fields, then hands control to a menu loop that repeats until the
 * picker dialog is dismissed. Each menu action picks elements where needed, opens its own
 * transaction, deletes the tags already tied to the conduit and builds new ones through the shared
 * creation, parameter and lookup helpers. A tag is tied to its conduit by writing the conduit's id
 * into a configured parameter and a fixed parameter, which the delete helpers later match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.UI;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElviRel.Utils;

#nullable disable
namespace ElviRel.Comandos.Eletrica.TagFiacao
{
    [Transaction(TransactionMode.Manual)]
    public partial class TagFiacaoCmd : IExternalCommand
    {
        /// <summary>
        /// Limits PickObject to conduit elements; AllowReference returns false, so faces, edges and
        /// points inside an element cannot be picked.
        /// </summary>
        public class ConduitSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element e) => e is Conduit;
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        // ---- Data Contract Classes ----
        public class ConduitCircuitGroup
        {
            /// <summary>
            /// Matched against conduit.Id.Value, so it must hold the numeric element id of a
            /// conduit in this document for the group to be used.
            /// </summary>
            public long ConduiteId { get; set; }
            public List<Circuit> Circuitos { get; set; }
        }

        /// <summary>
        /// One circuit row from the JSON; SetParametros copies its values into tag parameters, and
        /// BitolaFase also decides whether a circuit without a number is still tagged.
        /// </summary>
        public class Circuit
        {
             public string NumeroCircuito { get; set; }
             public double BitolaFase { get; set; }
             public int QtdFases { get; set; }
             public int QtdNeutros { get; set; }
             public int QtdTerras { get; set; }
             public int QtdRetornos { get; set; }
        }


        /// <summary>
        /// Per-run state shared by every action; the settings are reloaded after the settings
        /// window saves.
        /// </summary>
        private TagSettings _configuracao;
        private UIDocument _uiDoc;
        private Document _doc;
        /// <summary>
        /// Keyed by conduit element id value and loaded once per run, so edits to the JSON file are
        /// seen only when the command is started again.
        /// </summary>
        private Dictionary<long, List<Circuit>> _dadosJson;

        /// <summary>
        /// The gates run in order: license, token, view type, data. Each failure shows a dialog and
        /// ends the command before any window opens; a missing license returns Cancelled, while a
        /// missing token or empty data returns Failed.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Verificar autenticação ANTES de qualquer outra operação
            if (Security.LicenseChecker.ObterLicenca() == null)
            {
                TaskDialog.Show(Strings.semLicenca_title, Strings.semLicenca_msg);
                return Result.Cancelled;
            }
            if (Auth.AuthService.ObterToken() == null)
            {
                TaskDialog.Show(Strings.authTitle, Strings.authMessage);
                return Result.Failed;
            }
            _uiDoc = commandData.Application.ActiveUIDocument;
            _doc = _uiDoc.Document;

            // 3D views and schedules are refused because the tags are view-specific annotations
            // laid out with the active view's right direction and scale.
            if (_doc.ActiveView is View3D || _doc.ActiveView is ViewSchedule)
            {
                TaskDialog.Show(Strings.viewType_title, Strings.taggingViewType_msg);
                return Result.Cancelled;
            }

            _configuracao = TagSettings.Load();
            _dadosJson = CarregarDadosTemporarios();
            // CarregarDadosTemporarios returns an empty map for a missing file, unreadable JSON or
            // duplicate ids alike, so all three end here.
            if (_dadosJson.Count == 0)
            {
                TaskDialog.Show(Strings.jsonMissing_title, Strings.jsonMissing_msg);
                return Result.Failed;
            }
            return ExecutarMenu();
        }

        // The menu loop names the WPF windows; kept apart from Execute so the gates above run
        // without loading WPF.
        private Result ExecutarMenu()
        {
            // The loop ends only when the picker returns something other than true; errors are
            // caught inside it, so the command always reports Succeeded.
            bool continuarLoop = true;
            while (continuarLoop)
            {
                var form = new ActionPickerWindow();
                if (form.ShowDialog() != true) break; // Exit loop if dialog cancelled

                try
                {
                    // Cancelled picks surface as OperationCanceledException and just return to the
                    // menu.
                    switch (form.AcaoEscolhida)
                    {
                        case ActionPickerWindow.TagAction.ColocarTudo:
                            ColocarTudo();
                            break;
                        case ActionPickerWindow.TagAction.MoverManual:
                            MoverManual();
                            break;
                        case ActionPickerWindow.TagAction.AlinharCentro:
                            AlinharCentro();
                            break;
                        case ActionPickerWindow.TagAction.Apagar:
                            ApagarTags();
                            break;
                        case ActionPickerWindow.TagAction.Configuracao:
                            var configForm = new TagSettingsWindow(_doc);
                            if(configForm.ShowDialog() == true) // Check result
                            {
                               // Reloads after a save so later actions use the new parameter
                               // names, family and minimum length.
                               _configuracao = TagSettings.Load(); // Reload if saved
                            }
                            break;
                    }
                }
                 catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                     // User cancelled selection, just continue loop
                }
                catch (Exception ex)
                {
                    // Other errors are logged and shown, then the picker reopens; a transaction
                    // left uncommitted by the throw is rolled back when its using block disposes
                    // it.
                    Utils.Logger.Error("Erro na operação de tag", ex);
                    TaskDialog.Show(Strings.runtimeError_title, ex.Message);
                }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Writes the six circuit values into the parameter names from the settings. customNumero
        /// overrides only the number, and SetValor skips any parameter the tag lacks or that is
        /// read-only.
        /// </summary>
        private void SetParametros(FamilyInstance tag, Circuit circuito, string customNumero = null)
        {
            string numero = customNumero ?? circuito.NumeroCircuito;
            SetValor(tag, _configuracao.Param_Numero, numero);
            SetValor(tag, _configuracao.Param_Bitola, circuito.BitolaFase);
            SetValor(tag, _configuracao.Param_Fase, circuito.QtdFases);
            SetValor(tag, _configuracao.Param_Neutro, circuito.QtdNeutros);
            SetValor(tag, _configuracao.Param_Terra, circuito.QtdTerras);
            SetValor(tag, _configuracao.Param_Retorno, circuito.QtdRetornos);
        }

        private void ColocarTudo()
        {
            // Deleting the old tags and creating the new ones share one transaction, so the view
            // never commits with the old tags gone and no new ones.
            using (Transaction t = new Transaction(_doc, Strings.tagCreate_transName))
            {
                t.Start();
                // The collector is scoped to the active view, so only conduits in that view are
                // tagged.
                var conduits = new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType().Cast<Conduit>().ToList();

                // The tag type is checked before DeleteTags runs, so a missing family rolls back
                // with the existing tags untouched.
                var tagType = GetTagType();
                if (tagType == null)
                {
                    TaskDialog.Show(Strings.tagFamilyMissing_title, Strings.tagFamilyMissing_msg + _configuracao.NomeFamiliaTag + Strings.tagFamilyMissing_msg2);
                    t.RollBack();
                    return;
                }
                // Removes every tag in the view that IsManagedTag accepts, not only the tags of
                // the conduits about to be tagged.
                DeleteTags();
                foreach (var conduit in conduits)
                {
                    // GetComprimento gives centimetres: a 1.2 m conduit gives 120 and is skipped
                    // when ComprimentoMinimoCm is 150. Any conduit for which GetParamNaoCriar
                    // returns a parameter is skipped regardless of length.
                    if (GetParamNaoCriar(conduit) != null || GetComprimento(conduit) < _configuracao.ComprimentoMinimoCm)
                        continue;

                    if (_dadosJson.ContainsKey(conduit.Id.Value))
                    {
                        var circuitosConduite = _dadosJson[conduit.Id.Value];
                        // Each row is centred on the conduit midpoint with no leader; conduits
                        // with no JSON entry get no tags.
                        CriarTagsHorizontal(_doc, conduit, circuitosConduite, GetMidPoint(conduit), tagType);
                    }
                }
                t.Commit();
            }
        }

        private void MoverManual()
        {
            // Both picks happen before the transaction starts, so pressing Esc throws
            // OperationCanceledException with nothing changed.
            var refC = _uiDoc.Selection.PickObject(ObjectType.Element, new ConduitSelectionFilter(), Strings.selectConduit_prompt);
            var conduit = _doc.GetElement(refC) as Conduit;
            // The filter admits only conduits, so the cast succeeds. A conduit with no JSON entry
            // gets a message and nothing is deleted.
            if (!_dadosJson.ContainsKey(conduit.Id.Value)) { TaskDialog.Show(Strings.noJsonForConduit_title, Strings.noJsonForConduit_msg); return; }

            var pt = _uiDoc.Selection.PickPoint(Strings.pickNewPosition_prompt);
            using (Transaction t = new Transaction(_doc, Strings.manualTag_transName))
            {
                t.Start();
                // Old tags and the conduit's leader lines are removed before the new row is built
                // at the picked point. If GetTagType finds no type, CriarTags returns at once and
                // only the deletions are committed.
                DeleteParticularTags(conduit.Id);
                RemoverAmarracaoParticular(conduit.Id);
                
                CriarTags(_doc, conduit, _dadosJson[conduit.Id.Value], pt, GetTagType());
                t.Commit();
            }
        }

        private void AlinharCentro()
        {
            var refC = _uiDoc.Selection.PickObject(ObjectType.Element, new ConduitSelectionFilter(), Strings.selectConduitAlign_prompt);
            var conduit = _doc.GetElement(refC) as Conduit;
            // A conduit with no JSON entry is left as it is, with no message.
            if (_dadosJson.ContainsKey(conduit.Id.Value))
            {
                using (Transaction t = new Transaction(_doc, Strings.centerTag_transName))
                {
                    t.Start();
                    DeleteParticularTags(conduit.Id);
                    // Only tags are deleted here; lines matched by RemoverAmarracaoParticular stay
                    // in place.
                    CriarTagsHorizontalAlinhadasCentro(_doc, conduit, _dadosJson[conduit.Id.Value], GetTagType());
                    t.Commit();
                }
            }
        }

        private void ApagarTags()
        {
             var refC = _uiDoc.Selection.PickObject(ObjectType.Element, new ConduitSelectionFilter(), Strings.selectConduitDeleteTag_prompt);
             using (Transaction t = new Transaction(_doc, Strings.deleteTag_transName))
             {
                 t.Start();
                 // Uses the picked id directly, so it also works for conduits that have no JSON
                 // entry.
                 DeleteParticularTags(refC.ElementId);
                 t.Commit();
             }
        }

        /// <summary>
        /// Lays out one tag per valid circuit in a row along the view's right direction, centres
        /// the row on pontoInicial, and adds a leader from one end tag to the conduit midpoint.
        /// </summary>
        private void CriarTags(Document doc, Conduit conduit, List<Circuit> circuitosConduite, XYZ pontoInicial, FamilySymbol tagType)
        {
            if (tagType == null) return;
            // An inactive symbol must be activated and the document regenerated before
            // NewFamilyInstance can use it.
            if (!tagType.IsActive) { tagType.Activate(); doc.Regenerate(); }

            // A circuit is dropped when its number contains TAG_REPASSE, or when it has no number
            // and BitolaFase is not positive. A null number passes the first test because null !=
            // true. The rest are ordered by number with ElementNameComparer.
            var circuitosValidos = circuitosConduite.Where(c => c.NumeroCircuito?.Contains("TAG_REPASSE") != true && (!string.IsNullOrEmpty(c.NumeroCircuito) || c.BitolaFase > 0))
                                 .OrderBy(c => c.NumeroCircuito, new ElementNameComparer()).ToList();
            if (circuitosValidos.Count == 0) return;

            int escala = doc.ActiveView.Scale;
            // Fallback tag width in model units: 2.5 mm on paper times the view scale, so at 1:50
            // it is 125 mm.
            double tagLength = UnitUtils.ConvertToInternalUnits(2.5, UnitTypeId.Millimeters) * escala;
            XYZ dirH = doc.ActiveView.RightDirection;
            XYZ midPoint = GetMidPoint(conduit);
            var createdTags = new List<FamilyInstance>();
            double shift = 0;

            foreach (var circuito in circuitosValidos)
            {
                XYZ ponto = pontoInicial + dirH * shift;
                FamilyInstance tag = doc.Create.NewFamilyInstance(ponto, tagType, doc.ActiveView);

                SetValor(tag, _configuracao.NomeParametroIdConduite, conduit.Id.ToString());
                SetValor(tag, "DF_Amarrado_Particular_Tag", "Amarrado_" + conduit.Id.ToString());
                SetParametros(tag, circuito, circuito.NumeroCircuito);
                createdTags.Add(tag);
                // Regeneration is needed before DF_Comprimento is read, so that the new instance
                // reports its size.
                doc.Regenerate();

                double w = GetValor(tag, "DF_Comprimento");
                // Each tag pushes the next one along by twice its width scaled to the model. At
                // 1:50 with no DF_Comprimento, three tags land at offsets 0, 250 and 500 mm, and
                // shift ends at 750 mm.
                shift += w > 0 ? w * escala * 2 : tagLength * 2;
            }
            // Moving every tag back by half the total centres the row: in the 750 mm example the
            // offsets become -375, -125 and 125 mm.
            XYZ centerAdjust = dirH * (-shift / 2);
            foreach (var tag in createdTags)
            {
                ElementTransformUtils.MoveElement(doc, tag.Id, centerAdjust);
            }

            doc.Regenerate();
            if (createdTags.Count > 0)
            {
                // When the picked point lies to the right of the midpoint along the view, the
                // first (leftmost) tag gets the leader; otherwise the last one does.
                FamilyInstance tagParaLider = (pontoInicial - midPoint).DotProduct(doc.ActiveView.RightDirection) > 0 ? createdTags[0] : createdTags[createdTags.Count - 1];
                var tagsList = new List<FamilyInstance>() { tagParaLider };
                CriarAnotacoesLider(doc, tagsList, midPoint);
            }
        }

        /// <summary>
        /// Adds one leader per tag and moves its end to target; instances that are not
        /// AnnotationSymbol are skipped.
        /// </summary>
        private void CriarAnotacoesLider(Document doc, List<FamilyInstance> tags, XYZ target)
        {
             foreach (var tag in tags)
             {
                 try 
                 {
                     // Safely cast to AnnotationSymbol
                     var annotationSymbol = tag as AnnotationSymbol;
                     if (annotationSymbol == null) continue; // Skip if not an AnnotationSymbol

                     annotationSymbol.addLeader();
                     // Regenerate so that GetLeaders includes the leader just added, which is
                     // taken as the last one in the list.
                     doc.Regenerate(); 
                     
                     var leaders = annotationSymbol.GetLeaders(); 
                     if (leaders != null && leaders.Count > 0)
                     {
                        leaders[leaders.Count - 1].End = target; 
                     }
                 }
                 catch(Exception ex)
                 {
                     // A leader failure is only logged, so the tag stays without a leader and the
                     // remaining tags are still processed.
                     Logger.Info($"Warning: Failed to add/move leader for tag {tag?.Id} - {ex.Message}");
                 }
             }
        }

        /// <summary>
        /// Uses the same filter and row layout as CriarTags but adds no leader; ColocarTudo calls
        /// it for every conduit inside one transaction.
        /// </summary>
        private void CriarTagsHorizontal(Document doc, Conduit conduit, List<Circuit> circuitosConduite, XYZ pontoInicial, FamilySymbol tagType)
        {
            if (tagType == null) return;
            if (!tagType.IsActive) { tagType.Activate(); doc.Regenerate(); }

            var circuitosValidos = circuitosConduite.Where(c => c.NumeroCircuito?.Contains("TAG_REPASSE") != true && (!string.IsNullOrEmpty(c.NumeroCircuito) || c.BitolaFase > 0))
                                 .OrderBy(c => c.NumeroCircuito, new ElementNameComparer()).ToList();
             if (circuitosValidos.Count == 0) return;

             int escala = doc.ActiveView.Scale;
             double tamTag = UnitUtils.ConvertToInternalUnits(2.5, UnitTypeId.Millimeters) * escala;
             XYZ dirH = doc.ActiveView.RightDirection;
             double shift = 0;
             var createdTags = new List<FamilyInstance>();

            foreach (var circuito in circuitosValidos)
            {
                XYZ pos = pontoInicial + dirH * shift;
                FamilyInstance tag = doc.Create.NewFamilyInstance(pos, tagType, doc.ActiveView);

                SetValor(tag, _configuracao.NomeParametroIdConduite, conduit.Id.ToString());
                 SetValor(tag, "DF_Amarrado_Particular_Tag", "Amarrado_" + conduit.Id.ToString()); 

                SetParametros(tag, circuito);
                createdTags.Add(tag);
                doc.Regenerate();
                double w = GetValor(tag, "DF_Comprimento");
                shift += w > 0 ? w * escala * 2 : tamTag * 2;
            }
             // Centres the row on pontoInicial, which ColocarTudo passes as the conduit midpoint.
             XYZ ajuste = dirH * (-shift / 2);
             foreach (var tag in createdTags)
             {
                 ElementTransformUtils.MoveElement(doc, tag.Id, ajuste);
             }
        }


        /// <summary>
        /// Builds the row on the conduit midpoint and, for conduits that are not horizontal, turns
        /// it to read along the conduit.
        /// </summary>
        private void CriarTagsHorizontalAlinhadasCentro(Document doc, Conduit conduit, List<Circuit> circuitosConduite, FamilySymbol tagType)
        {
             if (tagType == null) return;
             if (!tagType.IsActive) { tagType.Activate(); doc.Regenerate(); }

             var circuitosValidos = circuitosConduite.Where(c => c.NumeroCircuito?.Contains("TAG_REPASSE") != true && (!string.IsNullOrEmpty(c.NumeroCircuito) || c.BitolaFase > 0))
                                 .OrderBy(c => c.NumeroCircuito, new ElementNameComparer()).ToList();
             if (circuitosValidos.Count == 0) return;

             var locationCurve = conduit.Location as LocationCurve;
             if (locationCurve == null) return;
             Curve currentCurve = locationCurve.Curve;

             // With normalized set to true, 0.5 gives the point halfway along the curve; the
             // direction comes from the end points flattened to plan by dropping Z.
             XYZ pontoMedio = currentCurve.Evaluate(0.5, true);
             XYZ startPoint = currentCurve.GetEndPoint(0);
             XYZ directionVector = (currentCurve.GetEndPoint(1) - startPoint).Normalize();
             XYZ flatDirection = new XYZ(directionVector.X, directionVector.Y, 0).Normalize();

             // Calculate conduit angle relative to plan view Right direction
             double angle = Math.Atan2(flatDirection.Y, flatDirection.X);
             double angleDegrees = angle * 180 / Math.PI;
             while(angleDegrees > 180) angleDegrees -= 360;
             while(angleDegrees < -180) angleDegrees += 360;

             // Tolerance for considering conduit horizontal (within 15 degrees)
             bool conduitIsHorizontal = Math.Abs(angleDegrees) < 15 || Math.Abs(Math.Abs(angleDegrees) - 180) < 15;

             XYZ tagReadingDirection;
             double tagRotationAngle = 0; // Angle for the tag family instance

             if (conduitIsHorizontal)
             {
                 // Tag reads along View Right, no rotation needed.
                 tagReadingDirection = doc.ActiveView.RightDirection;
                 tagRotationAngle = 0;
             }
             else
             {
                 tagReadingDirection = flatDirection; // Tag reads along conduit direction

                 tagRotationAngle = Math.Atan2(tagReadingDirection.Y, tagReadingDirection.X);

                 // Conduits pointing into the left half-plane are flipped so the text is not
                 // upside down. At 100 degrees the rotation becomes 280 degrees and the reading
                 // direction is reversed.
                 if (angleDegrees > 90 || angleDegrees < -90)
                 {
                     tagRotationAngle += Math.PI; // Add 180 degrees rotation
                     tagReadingDirection = tagReadingDirection.Negate();
                 }
             }

             int escala = doc.ActiveView.Scale;
             double tamTagNom = UnitUtils.ConvertToInternalUnits(2.5, UnitTypeId.Millimeters) * escala;
             XYZ viewNormal = doc.ActiveView.ViewDirection;

             double totalOffsetLength = 0;
             var createdTags = new List<FamilyInstance>();

             for (int i = 0; i < circuitosValidos.Count; i++)
             {
                 // Each tag starts at the midpoint, so rotating about an axis through the midpoint
                 // turns it in place before it slides along the reading direction.
                 FamilyInstance tag = doc.Create.NewFamilyInstance(pontoMedio, tagType, doc.ActiveView);
                 SetValor(tag, _configuracao.NomeParametroIdConduite, conduit.Id.ToString());
                 SetValor(tag, "DF_Amarrado_Particular_Tag", "Amarrado_" + conduit.Id.ToString());
                 SetParametros(tag, circuitosValidos[i]);
                 doc.Regenerate(); // Regenerate needed before transformations

                 if (!conduitIsHorizontal)
                 {
                     // Rotate about the view normal through the conduit midpoint
                     Line axis = Line.CreateBound(pontoMedio, pontoMedio + viewNormal);
                      ElementTransformUtils.RotateElement(doc, tag.Id, axis , tagRotationAngle);
                      doc.Regenerate(); // Regenerate needed after rotation
                 }

                 // Slides this tag past the earlier ones; totalOffsetLength grows by twice each
                 // tag's scaled width, as in CriarTags.
                 XYZ moveVec = tagReadingDirection * totalOffsetLength;
                 ElementTransformUtils.MoveElement(doc, tag.Id, moveVec);

                 createdTags.Add(tag);
                 doc.Regenerate();

                 double w = GetValor(tag, "DF_Comprimento");
                 totalOffsetLength += w > 0 ? w * escala * 2 : tamTagNom * 2;
             }

             // Pulling every tag back by half the total run centres the row about the midpoint
             // along the reading direction.
             XYZ finalAdjust = tagReadingDirection * (-totalOffsetLength / 2);
             foreach (var tag in createdTags)
             {
                 ElementTransformUtils.MoveElement(doc, tag.Id, finalAdjust);
             }
        }


        /// <summary>
        /// Deletes the tags in the active view that IsWiringTag accepts and that point to the
        /// conduit through either the configured id parameter or the Comments parameter.
        /// </summary>
        private void DeleteParticularTags(ElementId conduitId)
        {
            var tags = new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                                    .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                                    .WhereElementIsNotElementType() // Important to only get instances
                                    .Cast<FamilyInstance>() // Cast explicitly
                                    .Where(IsWiringTag)
                                    .ToList();

            var tagsParaDeletar = new List<ElementId>();
            string idTexto = conduitId.ToString();
            foreach (var tag in tags)
            {
                var paramId = tag.LookupParameter(_configuracao.NomeParametroIdConduite);
                var paramComentario = tag.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                bool porId = paramId != null && paramId.AsString() == idTexto;
                // The digit lookarounds stop partial matches: for id 123, "x 123;" matches, but
                // "1234" and "5123" do not.
                bool porComentario = paramComentario != null && paramComentario.AsString() != null && Regex.IsMatch(paramComentario.AsString(), @"(?<!\d)" + idTexto + @"(?!\d)");
                if (porId || porComentario)
                    tagsParaDeletar.Add(tag.Id);
            }

             if (tagsParaDeletar.Any()) _doc.Delete(tagsParaDeletar);
        }

        /// <summary>
        /// Deletes curve elements in the active view whose Comments contain DF_Tag_Leader_ followed
        /// by the conduit id.
        /// </summary>
        private void RemoverAmarracaoParticular(ElementId conduitId)
        {
            var linhas = new FilteredElementCollector(_doc, _doc.ActiveView.Id).OfClass(typeof(CurveElement)).Cast<CurveElement>().ToList();
            var linhasParaDeletar = new List<ElementId>();
            string comentarioLider = "DF_Tag_Leader_" + conduitId.ToString();
            foreach (var linha in linhas)
            {
                var paramComentario = linha.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                // The prefix is escaped and (?!\d) forbids a following digit, so for id 12 the
                // pattern skips a comment holding DF_Tag_Leader_123.
                if (paramComentario != null && paramComentario.AsString() != null && Regex.IsMatch(paramComentario.AsString(), Regex.Escape(comentarioLider) + @"(?!\d)"))
                    linhasParaDeletar.Add(linha.Id);
            }

            if (linhasParaDeletar.Any()) _doc.Delete(linhasParaDeletar);
        }

        private void DeleteTags() 
        {
             var annTagsParaDeletar = new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                                        .OfCategory(BuiltInCategory.OST_GenericAnnotation) 
                                        .WhereElementIsNotElementType()
                                        .Cast<FamilyInstance>()
                                        .Where(IsManagedTag)
                                        .Select(tag=> tag.Id).ToList();
             if (annTagsParaDeletar.Any()) _doc.Delete(annTagsParaDeletar);
        }


        /// <summary>
        /// Searches the whole document, not just the view, and returns the first generic-annotation
        /// symbol that IsConfiguredTagType accepts, or null.
        /// </summary>
        private FamilySymbol GetTagType() => new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                                             .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                                             .Cast<FamilySymbol>().FirstOrDefault(IsConfiguredTagType);

        private Dictionary<long, List<Circuit>> CarregarDadosTemporarios()
        {
             string tempJsonPath = Path.Combine(Path.GetTempPath(), "ElviRel_Circuitos.json");
             if (!File.Exists(tempJsonPath))
             {
                 return new Dictionary<long, List<Circuit>>(); // Return empty dict
             }
             try
             {
                 var json = File.ReadAllText(tempJsonPath);
                 // Property names match without regard to case.
                 var root = JsonSerializer.Deserialize<List<ConduitCircuitGroup>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                 // Return dictionary mapping ConduiteId to the list of circuits
                 return root?.ToDictionary(e => e.ConduiteId, e => e.Circuitos) ?? new Dictionary<long, List<Circuit>>();
             }
             catch (Exception ex)
             {
                  Utils.Logger.Error("Erro ao carregar dados JSON de tags", ex);
                 return new Dictionary<long, List<Circuit>>(); // Return empty dict on error
             }
        }


        /// <summary>
        /// Converts v to the parameter's storage type, and leaves ElementId and other storage types
        /// unset. A non-numeric string sent to a Double or Integer parameter makes Convert throw,
        /// and the error reaches the menu loop.
        /// </summary>
        private void SetValor(Element e, string n, object v)
        {
             var p = e.LookupParameter(n);
             if (p == null || p.IsReadOnly) return;

             if (p.StorageType == StorageType.String) p.Set(v?.ToString());
             else if (p.StorageType == StorageType.Double) p.Set(Convert.ToDouble(v));
             else if (p.StorageType == StorageType.Integer) p.Set(Convert.ToInt32(v));
        }

        /// <summary>
        /// Returns 0 when the parameter is missing or is not a Double, which makes the layout code
        /// fall back to its nominal width.
        /// </summary>
        private double GetValor(Element e, string n)
        {
            var p = e.LookupParameter(n);
            return p != null && p.StorageType == StorageType.Double ? p.AsDouble() : 0.0;
        }

         /// <summary>
         /// CURVE_ELEM_LENGTH is in internal units; converting to metres and multiplying by 100
         /// gives centimetres. A missing parameter counts as 0, which is below any positive
         /// minimum.
         /// </summary>
         private double GetComprimento(Conduit c) => UnitUtils.ConvertFromInternalUnits(
                                         c.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? 0, UnitTypeId.Meters) * 100;
        /// <summary>
        /// A conduit without a LocationCurve yields the origin.
        /// </summary>
        private XYZ GetMidPoint(Conduit c) => (c.Location as LocationCurve)?.Curve.Evaluate(0.5, true) ?? XYZ.Zero;
    }
}
