using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ElviRel.Utils;

namespace ElviRel.Comandos.Geral.CameraFOV
{
    // O ExternalEvent permite acessar o Revit (Document) a partir da janela WPF sem travá-la
    public class CameraFovHandler : IExternalEventHandler
    {
        /// <summary>
        /// Set by the window that creates this handler; null means the pick and status updates run
        /// without any window to hide, show or report to.
        /// </summary>
        public CameraFovWindow? JanelaPrincipal { get; set; }
        /// <summary>
        /// Full cone opening in degrees; the window only passes values above 0 and up to 360.
        /// </summary>
        public double AnguloAbertura { get; set; } = 90.0;
        public double AlcanceMaximoMetros { get; set; } = 20.0;
        public Color CorEscolhida { get; set; } = new Color(0, 255, 0);
        
        public double DirecaoManualGraus { get; set; } = 0.0;
        public bool UsarDirecaoManual { get; set; } = false;
        /// <summary>
        /// Null when manual direction is on; Execute then skips the user name and tries only the
        /// three built-in parameter names.
        /// </summary>
        public string? NomeParametroAngulo { get; set; } = "Angle View";

        public void Execute(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                Reference r;
                try
                {
                    // 1. Pede ao usuário para selecionar a CÂMERA (sem janela em cima atrapalhando)
                    System.Windows.Application.Current?.Dispatcher.Invoke(() => JanelaPrincipal?.Hide());
                    r = uidoc.Selection.PickObject(ObjectType.Element, "Selecione a bolha/câmera do Autodesk UWB");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Selecao cancelada pelo usuario: traz a janela de volta e sai
                    System.Windows.Application.Current?.Dispatcher.Invoke(() => JanelaPrincipal?.Show());
                    return;
                }
                finally
                {
                    // Runs on success, cancel and failure alike, so the window always comes back
                    // after the pick.
                    System.Windows.Application.Current?.Dispatcher.Invoke(() => JanelaPrincipal?.Show());
                }

                Element? cameraBubble = doc.GetElement(r);

                if (cameraBubble == null)
                {
                    Logger.Warn("Nenhuma câmera selecionada.");
                    return;
                }

                // 2. Configuração do Campo de Visão (FOV)
                double maxDistanceFeet = UnitUtils.ConvertToInternalUnits(AlcanceMaximoMetros, UnitTypeId.Meters);
                
                // Setup do ReferenceIntersector (paredes, portas, janelas e pilares bloqueiam a visão)
                var filter = new ElementMulticategoryFilter(new List<BuiltInCategory> {
                    BuiltInCategory.OST_Walls,
                    BuiltInCategory.OST_Doors,
                    BuiltInCategory.OST_Windows,
                    BuiltInCategory.OST_Columns
                });

                // Ray-casting precisa de uma 3D View Ativa para funcionar (Limitação nativa do Revit)
                var view3d = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(x => !x.IsTemplate) 
                             ?? new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault();
                
                if (view3d == null || view3d.IsTemplate)
                {
                    TaskDialog.Show("Erro", "É necessário ter ao menos uma Vista 3D na sua lista de vistas do projeto para analisar as colisões.");
                    return;
                }

                var intersector = new ReferenceIntersector(filter, FindReferenceTarget.Element, view3d);
                // Links are searched too, so hits can come from linked models.
                intersector.FindReferencesInRevitLinks = true; // Muito útil para detectar arquitetura em links!

                // 3. Localiza o Ponto Origem e a Direção (3 Cenários de Câmera)
                LocationPoint? cameraLoc = cameraBubble.Location as LocationPoint;
                // Elements not placed by a single point have no origin to cast from, so the
                // command ends without a message.
                if (cameraLoc == null) return;
                
                XYZ origin = cameraLoc.Point;
                
                // Cenário A: Corpo de UWB ou Estacao Posicao Total (FacingOrientation = "front")
                FamilyInstance? cameraInstance = cameraBubble as FamilyInstance;
                // Elements that are not family instances are treated as facing the Y axis before
                // rotation.
                XYZ baseFacing = cameraInstance != null ? cameraInstance.FacingOrientation : XYZ.BasisY;
                
                double angleRadians = 0;

                if (UsarDirecaoManual)
                {
                    // Cenário C: rumo de bússola informado em graus, no sentido horário a partir do
                    // Norte (+Y): 0° = +Y, 90° = +X, 180° = -Y, 270° = -X, seja qual for a face da família
                    baseFacing = XYZ.BasisY;
                    angleRadians = -(DirecaoManualGraus * Math.PI / 180.0);
                }
                else
                {
                    Parameter? paramAngulo = null;
                    if (!string.IsNullOrWhiteSpace(NomeParametroAngulo))
                    {
                        paramAngulo = cameraBubble.LookupParameter(NomeParametroAngulo);
                    }

                    if (paramAngulo == null)
                    {
                        paramAngulo = cameraBubble.LookupParameter("Angle View") 
                                   ?? cameraBubble.LookupParameter("Angle Vision") 
                                   ?? cameraBubble.LookupParameter("Angulo View"); // Cenário B: Familia Autodesk UWB
                    }

                    if (paramAngulo != null)
                    {
                        // The parameter value is read as radians, less a 90° offset, turned from
                        // the family's own facing.
                        angleRadians = paramAngulo.AsDouble() - (Math.PI / 2.0);
                    }
                }

                Transform rotation = Transform.CreateRotation(XYZ.BasisZ, angleRadians);
                XYZ centerDirection = rotation.OfVector(baseFacing);

                // Calculamos uma borda interna segura (0.1m) na direção para origem não estar "dentro" do material se a câmera encostar na parede
                double safeStartDist = UnitUtils.ConvertToInternalUnits(0.1, UnitTypeId.Meters);
                // The rays start 0.1 m ahead along the centre direction, so a camera touching a
                // wall does not hit the wall at distance zero.
                XYZ trueOrigin = origin + (centerDirection * safeStartDist);

                // 4. Ray Casting (Disparo da "luz" e mapeamento da colisão)
                List<XYZ> hitPoints = CastRays(trueOrigin, centerDirection, intersector, maxDistanceFeet);

                // 5. Geração da Malha Sólida 3D (DirectShape com o Volume do Cone)
                Solid? fovSolid = CreateFoVSolid(hitPoints, origin, trueOrigin);
                if (fovSolid == null)
                {
                    return;
                }

                // 6. Apagar o desenho velho e pintar o novo na View
                RenderFoV(doc, fovSolid, cameraBubble.Id);

                // Atualiza janela
                if (JanelaPrincipal != null)
                {
                    JanelaPrincipal.Dispatcher.Invoke(() => { JanelaPrincipal.statusText.Text = "Visão renderizada com precisão absoluta!"; });
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Ocorreu um erro ao tentar renderizar o FoV: ", ex);
                if (JanelaPrincipal != null)
                {
                    JanelaPrincipal.Dispatcher.Invoke(() => { JanelaPrincipal.statusText.Text = "Erro: " + ex.Message; });
                }
            }
        }

        /// <summary>
        /// Lança raios horizontais a partir do ponto, varrendo a abertura do cone (2 raios por grau)
        /// </summary>
        internal List<XYZ> CastRays(XYZ origin, XYZ centerDir, ReferenceIntersector intersector, double maxDist)
        {
            List<XYZ> points = new List<XYZ>();
            double rays = 2; // raios por grau
            double halfFov = AnguloAbertura * (Math.PI / 180.0) / 2.0;
            // With 2 rays per degree the step is 0.5°; a 90° cone gives about 181 rays from -45°
            // to +45°.
            double step = (1.0 / rays) * (Math.PI / 180.0); 

            // Floating-point accumulation can make the last step overshoot, so the ray at exactly
            // +halfFov may be skipped.
            for (double theta = -halfFov; theta <= halfFov; theta += step)
            {
                XYZ rayDir = Transform.CreateRotation(XYZ.BasisZ, theta).OfVector(centerDir);

                var refWithContext = intersector.FindNearest(origin, rayDir);

                XYZ finalTarget;
                if (refWithContext != null)
                {
                    XYZ hitPoint = refWithContext.GetReference().GlobalPoint;
                    // Hits beyond the range are clipped to the range circle, so every point is at
                    // most maxDist from the origin.
                    finalTarget = origin.DistanceTo(hitPoint) < maxDist ? hitPoint : origin + (rayDir * maxDist);
                }
                else
                {
                    finalTarget = origin + (rayDir * maxDist);
                }

                points.Add(finalTarget);
            }
            return points;
        }

        /// <summary>
        /// Monta um contorno plano na cota da câmera a partir dos pontos de impacto
        /// e o extruda com espessura fixa para formar o sólido do campo de visão.
        /// </summary>
        internal Solid? CreateFoVSolid(List<XYZ> hitPoints, XYZ origin, XYZ originSegura)
        {
            // All hit points are flattened to the camera height so the loop is planar and can be
            // extruded along Z.
            List<XYZ> topPoints = hitPoints.Select(p => new XYZ(p.X, p.Y, origin.Z)).ToList();
            XYZ flatCenter = new XYZ(originSegura.X, originSegura.Y, origin.Z);

            List<XYZ> boundary = new List<XYZ> { flatCenter };

            foreach (var p in topPoints)
            {
                // Points within 0.01 ft of the previous one are dropped, so lines are not created
                // between near-identical points.
                if (p.DistanceTo(boundary.Last()) > 0.01)
                    boundary.Add(p);
            }

            // The loop must end where it starts; a last point already close to the centre is
            // replaced by it instead of adding a second, near-zero edge.
            if (boundary.Last().DistanceTo(flatCenter) > 0.01)
                boundary.Add(flatCenter);
            else
                boundary[boundary.Count - 1] = flatCenter;

            // Fewer than 3 vertices cannot enclose an area, so no solid is made.
            if (boundary.Count < 3) return null;

            // Cria as linhas uma a uma, ignorando segmentos degenerados
            List<Curve> safeCurves = new List<Curve>();
            for (int i = 0; i < boundary.Count - 1; i++)
            {
                try {
                    safeCurves.Add(Line.CreateBound(boundary[i], boundary[i+1]));
                } catch(Exception ex) {
                    Logger.Warn("Ignorando vértice colapsado simbólico: " + ex.Message);
                }
            }
            
            // CurveLoop.Create needs the lines to join end to end; a skipped line leaves a gap and
            // makes this throw, which is caught in Execute.
            CurveLoop curveLoop = CurveLoop.Create(safeCurves);
            var loops = new List<CurveLoop> { curveLoop };

            double thickness = UnitUtils.ConvertToInternalUnits(0.1, UnitTypeId.Meters);

            return GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, thickness);
        }

        /// <summary>
        /// Transferimos para uma DirectShape vinculada ao ID da Câmera, sobrescrevendo visibilidade local na View.
        /// </summary>
        internal void RenderFoV(Document doc, Solid solid, ElementId camId)
        {
            using (Transaction t = new Transaction(doc, "Atualizar Campo de Visão da Câmera"))
            {
                t.Start();

                // The name built from the camera id lets each rerun find and replace only this
                // camera's earlier shape.
                string dsName = "FoV_HW_" + ElementIdConverter.GetIdValue(camId).ToString();

                // 1. Apagar visualizacoes anteriores
                var existing = new FilteredElementCollector(doc)
                               .OfClass(typeof(DirectShape))
                               .Cast<DirectShape>()
                               .Where(x => x.Name == dsName)
                               .ToList();

                foreach (var ds in existing)
                {
                    doc.Delete(ds.Id);
                }

                // 2. Desenhar novo slido
                DirectShape ds_new = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                ds_new.SetShape(new List<GeometryObject> { solid });
                ds_new.Name = dsName;

                // 3. Overrides Gráficos (cor translúcida na View)
                OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                
                // Aplica cor exata escolhida no dropdown da interface.
                var solidPattern = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(x => x.GetFillPattern().IsSolidFill);
                
                // Without a solid fill pattern in the document, the colour and transparency are
                // not applied and the shape keeps its default look.
                if (solidPattern != null)
                {
                    ogs.SetSurfaceForegroundPatternId(solidPattern.Id);
                    ogs.SetSurfaceForegroundPatternColor(CorEscolhida);
                    ogs.SetSurfaceTransparency(60);
                }

                // The override applies only to the view active at commit time, not to other views.
                doc.ActiveView.SetElementOverrides(ds_new.Id, ogs);

                t.Commit();
            }
        }

        public string GetName() => "Renderizar Campo de Visão da Bolha";
    }
}
