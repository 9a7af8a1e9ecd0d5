/*
 * Lets the user pick electrical devices (one, a pair, several, or every family instance inside
 * picked rooms or spaces) and then routes Revit conduits from their connectors. ConduitCommands
 * gathers and checks the elements. The connector pickers reject or drop instances that
 * FindFreeConnector finds nothing for. ConduitRoutingManager takes the chosen elements plus a
 * ConduitOptions. Per-device mode goes to ConduitBuilder; the grouped modes cluster connectors,
 * build vertical chains and risers, and then join them with ceiling runs. The ids of every conduit
 * created are kept in one static set bound to the document, so that DeleteTrackedConduits can
 * later remove exactly the last run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.CriarConduites
{
    public static partial class ConduitCommands
    {
        /// <summary>
        /// Returns without error on a null element. A non-FamilyInstance is logged with its id and
        /// raised as InvalidOperationException. PickConduitPair catches that exception and keeps
        /// going; PickSingleElement lets it reach its caller.
        /// </summary>
        public static void ValidateFamilyInstance(Element element)
        {
            if (element == null)
                return;
            FamilyInstance instance = element as FamilyInstance;
            if (instance == null)
            {
                Logger.Info(StringCipher.DecryptString(Module.blu.ild, Module.dh.dux, Module.dg.duv) + StringCipher.DecryptString(Module.blv.ilf, Module.dh.dux, Module.dg.duv) + ElementIdConverter.GetIdValue(element.Id));
                throw new InvalidOperationException(StringCipher.DecryptString(Module.blw.ilh, Module.dh.dux, Module.dg.duv));
            }

            // Any instance for which FindFreeConnector returns non-null is accepted. Everything else
            // is logged with its id, category and family, and then rejected.
            if (FindFreeConnector(instance) != null)
                return;
            long elementId = ElementIdConverter.GetIdValue(instance.Id);
            // Falls back to a fixed label when the instance has no category.
            string categoryName = instance.Category?.Name ?? StringCipher.DecryptString(Module.blx.ilj, Module.dh.dux, Module.dg.duv);
            // Family name comes from the symbol, else the instance name, else a fixed label. The
            // exception below always has a non-null name to embed.
            string familyName = instance.Symbol?.FamilyName ?? instance.Name ?? StringCipher.DecryptString(Module.bly.ill, Module.dh.dux, Module.dg.duv);
            Logger.Info(StringCipher.DecryptString(Module.blz.iln, Module.dh.dux, Module.dg.duv) + StringCipher.DecryptString(Module.bma.ilp, Module.dh.dux, Module.dg.duv) + elementId + StringCipher.DecryptString(Module.bmb.ilr, Module.dh.dux, Module.dg.duv) +
                StringCipher.DecryptString(Module.bmc.ilt, Module.dh.dux, Module.dg.duv) + categoryName + StringCipher.DecryptString(Module.bmd.ilv, Module.dh.dux, Module.dg.duv) + familyName + StringCipher.DecryptString(Module.bme.ilx, Module.dh.dux, Module.dg.duv));
            // The family name is part of the exception message, and PickConduitPair appends
            // ex.Message to its warning log.
            throw new InvalidOperationException(StringCipher.DecryptString(Module.bmf.ilz, Module.dh.dux, Module.dg.duv) + familyName + StringCipher.DecryptString(Module.bmg.imb, Module.dh.dux, Module.dg.duv));
        }

        /// <summary>
        /// Neither cancellation nor a failed validation is caught here, so both reach the caller.
        /// On success the list holds one element; it is empty only when GetElement returns null.
        /// </summary>
        public static IList<Element> PickSingleElement(UIDocument uiDocument)
        {
            Reference reference = uiDocument.Selection.PickObject(ObjectType.Element, new ElectricalConnectorFilter(), StringCipher.DecryptString(Module.PayloadBlock012.Data, Module.dh.dux, Module.dg.duv));
            Element element = uiDocument.Document.GetElement(reference);
            ValidateFamilyInstance(element);
            return element == null ? new List<Element>() : new List<Element>() { element };
        }

        /// <summary>
        /// Picks two elements in order. A cancel or a failed validation at either pick ends picking
        /// but keeps what was already added. For example, a valid first pick followed by Esc
        /// returns a list of one. Callers therefore get 0, 1 or 2 elements and must check the
        /// count.
        /// </summary>
        public static IList<Element> PickConduitPair(UIDocument uiDocument)
        {
            List<Element> selected = new List<Element>();
            try
            {
                Reference firstReference = uiDocument.Selection.PickObject(ObjectType.Element, new ElectricalConnectorFilter(), StringCipher.DecryptString(Module.PayloadBlock022.Data, Module.dh.dux, Module.dg.duv));
                Element first = uiDocument.Document.GetElement(firstReference);
                if (first != null)
                {
                    ValidateFamilyInstance(first);
                    selected.Add(first);
                }

                Reference secondReference = uiDocument.Selection.PickObject(ObjectType.Element, new ElectricalConnectorFilter(), StringCipher.DecryptString(Module.PayloadBlock032.Data, Module.dh.dux, Module.dg.duv));
                Element second = uiDocument.Document.GetElement(secondReference);
                if (second != null)
                {
                    ValidateFamilyInstance(second);
                    selected.Add(second);
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Logger.Info(StringCipher.DecryptString(Module.PayloadBlock042.Data, Module.dh.dux, Module.dg.duv));
            }
            catch (InvalidOperationException ex)
            {
                Logger.Warn(StringCipher.DecryptString(Module.PayloadBlock052.Data, Module.dh.dux, Module.dg.duv) + ex.Message);
            }

            Logger.Info(StringCipher.DecryptString(Module.PayloadBlock062.Data, Module.dh.dux, Module.dg.duv) + selected.Count + StringCipher.DecryptString(Module.PayloadBlock072.Data, Module.dh.dux, Module.dg.duv));
            return selected;
        }

        /// <summary>
        /// Uses ConnectorSelectionFilter rather than ElectricalConnectorFilter. Instead of
        /// throwing, it quietly leaves out any picked element for which FindFreeConnector returns
        /// null, so the result can be shorter than the selection.
        /// </summary>
        public static IList<Element> PickMultipleElements(UIDocument uiDocument) =>
            uiDocument.Selection.PickObjects(ObjectType.Element, new ConnectorSelectionFilter(), StringCipher.DecryptString(Module.PayloadBlock082.Data, Module.dh.dux, Module.dg.duv))
                .Select(reference => uiDocument.Document.GetElement(reference)).Where(element => FindFreeConnector(element) != null).ToList();

        /// <summary>
        /// This pick has no selection filter, so any element can be clicked. Anything that is not a
        /// SpatialElement gives an empty list rather than an error.
        /// </summary>
        public static IList<Element> GetElementsInPickedSpace(UIDocument uiDocument, Document document)
        {
            Reference reference = uiDocument.Selection.PickObject(ObjectType.Element, StringCipher.DecryptString(Module.PayloadBlock092.Data, Module.dh.dux, Module.dg.duv));
            SpatialElement space = document.GetElement(reference) as SpatialElement;
            if (space != null)
                return GetFamilyInstancesInSpace(document, space);
            return new List<Element>();
        }

        /// <summary>
        /// Picks that are not SpatialElements are skipped. The instances of all remaining spaces
        /// are merged into one list, with one full collector scan per space.
        /// </summary>
        public static IList<Element> GetElementsInPickedSpaces(UIDocument uiDocument, Document document) =>
            uiDocument.Selection.PickObjects(ObjectType.Element, StringCipher.DecryptString(Module.PayloadBlock102.Data, Module.dh.dux, Module.dg.duv))
            .Select(reference => document.GetElement(reference) as SpatialElement)
            .Where(space => space != null)
            .SelectMany(space => GetFamilyInstancesInSpace(document, space)).ToList();

        /// <summary>
        /// Matches an instance to the space by comparing its ROOM_ELEMENT_ID parameter with the
        /// space id. Instances without that parameter give null, which never equals the integer, so
        /// they are left out. No connector check is done here.
        /// </summary>
        public static IList<Element> GetFamilyInstancesInSpace(Document document, SpatialElement space) =>
            new FilteredElementCollector(document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(instance => instance.get_Parameter(BuiltInParameter.ROOM_ELEMENT_ID)?.AsInteger() == space.Id.IntegerValue).Cast<Element>().ToList();
    }

    /// <summary>
    /// Keeps per-instance state (document and a level list) but shares the tracked conduit set with
    /// every instance through static fields.
    /// </summary>
    public class ConduitRoutingManager
    {
        private readonly Document _document;

        /// <summary>
        /// Sorted by descending elevation so that GetLevelAtElevation's FirstOrDefault yields the
        /// highest level at or below a height. The list is read once in the constructor, so levels
        /// added later are not seen.
        /// </summary>
        private readonly List<Level> _levels;

        /// <summary>
        /// Static, so it outlives the manager and lets DeleteTrackedConduits remove the last run
        /// from a separate call.
        /// </summary>
        private static readonly HashSet<ElementId> _trackedConduits = new();

        /// <summary>
        /// The document the tracked ids belong to; ids mean nothing in another open project.
        /// </summary>
        private static Document _trackedDocument;

        /// <summary>
        /// 2 m converted to Revit internal feet (about 6.56 ft) and passed to
        /// SplitConnectorsByElevation.
        /// </summary>
        private static readonly double _elevationThreshold = UnitUtils.ConvertToInternalUnits(2.0, UnitTypeId.Meters);

        /// <summary>
        /// 0.1 m, about 0.33 ft, used by ClusterByAxisProximity when grouping connectors into
        /// vertical stacks.
        /// </summary>
        private static readonly double _axisTolerance = UnitUtils.ConvertToInternalUnits(0.1, UnitTypeId.Meters);

        /// <summary>
        /// Set only by the per-device mode; the grouped modes leave whatever value an earlier run
        /// on this instance left.
        /// </summary>
        public string LastRunStatusMessage { get; private set; }

        public ConduitRoutingManager(Document document)
        {
            _document = document;
            _levels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>().OrderByDescending((Level level) => level.Elevation)
                .ToList();
        }

        /// <summary>
        /// Clears the tracked set and binds it to this document before any creation, so a later
        /// delete removes only this run. An unknown mode only logs a warning and creates nothing.
        /// Both grouped modes share the same clustering path; they differ only in how the caller
        /// collected the elements.
        /// </summary>
        public void CreateConduits(IList<Element> elements, ConduitOptions options)
        {
            _trackedConduits.Clear();
            _trackedDocument = _document;
            Logger.Info($"[Builder.Run] Mode: {options.BuilderMode}, Selection Count: {elements?.Count ?? 0}");

            switch (options.BuilderMode)
            {
                case ConduitGroupingMode.IndividualDevices:
                    // The builder gets GetLevelAtElevation so it picks levels the same way as the
                    // grouped path. Its CreatedConduits are then merged into the static set.
                    ConduitBuilder builder = new ConduitBuilder(_document, options, GetLevelAtElevation);
                    builder.Run(elements);
                    LastRunStatusMessage = builder.LastRunStatusMessage;
                    _trackedConduits.UnionWith(builder.CreatedConduits);
                    break;

                case ConduitGroupingMode.MultipleDevices:
                case ConduitGroupingMode.DevicesInSpaces:
                    CreateTrayConduits(elements, options);
                    break;

                default:
                    Logger.Warn($"Modo desconhecido para Builder.Run: {options.BuilderMode}. Usando 'Straight' por padrão.");
                    break;
            }
        }

        private void CreateConduitFromElement(Element element, ConduitOptions options)
        {
            Connector connector = ConduitHelper.FindFirstConnector(element);
            if (connector == null)
                return;

            XYZ origin = connector.Origin;
            double targetHeight = options.IsOffsetPathToCeiling ? options.CeilingHeight : options.FloorHeight;

            // Eixo para definir a direção da rota por andares
            XYZ endPoint = ConduitGeometry.OffsetPoint(origin, new XYZ(origin.X, origin.Y, targetHeight), options.ConduitOrientation);
            // Eixo para definir a direção por parede
            endPoint = ConduitGeometry.ApplyRoutingAngle(origin, endPoint, options.WallAngle, dontChangeZ: true);

            Level level = GetLevelAtElevation(origin.Z);

            Conduit conduit = ConduitHelper.CreateConduit(_document, origin, endPoint, options.WallConduitTypeId, options.ConduitDiameter, level);
            if (conduit == null)
                return;

            TrackConduit(conduit.Id);
            ConduitHelper.SetConduitMark(conduit, options.ServiceTypeName);
            ConduitHelper.ConnectToNearestConnector(conduit, element);

            if (options.HasOffsetPath && options.ConduitOrientation != RouteOrientation.Horizontal)
            {
                XYZ planPoint = new XYZ(endPoint.X + UnitUtils.ConvertToInternalUnits(1.0, UnitTypeId.Meters), endPoint.Y, endPoint.Z);
                planPoint = ConduitGeometry.ApplyRoutingAngle(endPoint, planPoint, options.FloorPlanAngle, dontChangeZ: false);

                Conduit conduit2 = ConduitHelper.CreateConduit(_document, endPoint, planPoint, options.CeilingConduitTypeId, options.ConduitDiameter, level);
                if (conduit2 != null)
                {
                    TrackConduit(conduit2.Id);
                    ConduitHelper.SetConduitMark(conduit2, options.ServiceTypeName);
                    ConduitHelper.JoinWithElbow(_document, conduit, conduit2);
                }
            }
        }

        private void TrackConduit(ElementId conduitId)
        {
            _trackedConduits.Add(conduitId);
        }

        /// <summary>
        /// Returns null for a height below the lowest level. Example: levels at 0, 3 and 6 ft give
        /// the order 6, 3, 0; a height of 4.5 returns the 3 ft level, and -1 returns null, which is
        /// then passed on as the conduit level.
        /// </summary>
        private Level GetLevelAtElevation(double elevation)
        {
            return _levels.FirstOrDefault((Level l) => l.Elevation <= elevation);
        }

        /// <summary>
        /// Does nothing when nothing is tracked. It throws when the document differs from the one
        /// the run was made in. It opens its own transaction, so it must be called while no other
        /// transaction is open on the document.
        /// </summary>
        public static void DeleteTrackedConduits(Document document)
        {
            if (_trackedConduits.Count == 0)
                return;
            if (!document.Equals(_trackedDocument))
                throw new InvalidOperationException("A última rota foi criada em outro projeto; abra-o para excluí-la.");

            using Transaction transaction = new Transaction(document, StringCipher.DecryptString(Module.PayloadBlock152.Data, Module.dh.dux, Module.dg.duv));
            transaction.Start();
            document.Delete(_trackedConduits.ToList());
            transaction.Commit();
            // Cleared only after a successful commit. If Delete throws, the transaction is
            // disposed uncommitted and the ids stay tracked; a second successful call finds an
            // empty set and returns.
            _trackedConduits.Clear();
        }

        /// <summary>
        /// Connectors are first split by elevation into direct ones and tray candidates. Candidates
        /// are grouped into stacks sharing a vertical axis, then split by ClusterDistance. Each
        /// multi-member cluster is chained up to one representative connector. The representatives,
        /// singletons and direct connectors then each get a riser to the ceiling height. Those
        /// risers are joined by ceiling runs and finished with a tee or elbow.
        /// </summary>
        private void CreateTrayConduits(IList<Element> elements, ConduitOptions options)
        {
            var (directConnectors, trayData) = ConnectorClustering.SplitConnectorsByElevation(elements, GetLevelAtElevation, _elevationThreshold);
            var verticalClusters = ConnectorClustering.ClusterByAxisProximity(trayData, _axisTolerance);

            var allTrayCables = new List<(Element element, Connector connector)>();
            var planTrayConduits = new List<Conduit>();

            // Direct connectors skip clustering and only receive the ceiling riser made below.
            allTrayCables.AddRange(directConnectors);

            foreach (var verticalCluster in verticalClusters)
            {
                foreach (var cluster in ConnectorClustering.ClusterByDistance(verticalCluster, options.ClusterDistance))
                {
                    // A lone connector needs no vertical chain; it is treated like a direct
                    // connector.
                    if (cluster.Count == 1)
                    {
                        allTrayCables.Add(cluster[0]);
                        continue;
                    }

                    var cableTrayCable = ConnectorClustering.SelectRepresentativeConnector(cluster, _document);
                    allTrayCables.Add(cableTrayCable);

                    // The other members are sorted by rising Z and the representative is appended
                    // last, removed from the rest by tuple comparison. Example: A at z=1, B at z=3
                    // and representative R at z=2 give the path A, B, R and the segments A→B and
                    // B→R.
                    var verticalPath = new List<(Element element, Connector connector)>(cluster.Where(c => c != cableTrayCable).OrderBy(c => c.conn.Origin.Z)) { cableTrayCable };

                    for (int i = 0; i < verticalPath.Count - 1; i++)
                    {
                        var start = verticalPath[i];
                        var end = verticalPath[i + 1];
                        var startPt = start.connector.Origin;
                        var endPt = end.connector.Origin;
                        // The level is taken from the lower end of each segment.
                        var level = GetLevelAtElevation(startPt.Z);

                        // With a 90° wall limit each segment becomes two conduits joined by an
                        // elbow. The first runs vertically from the start to the end's height at
                        // the start's XY, and the second runs horizontally from there toward the
                        // end. Otherwise one straight conduit joins the two connectors.
                        if (options.WallAngle == BendLimit._90Degrees)
                        {
                            var midPt = new XYZ(startPt.X, startPt.Y, endPt.Z);
                            var firstConduit = ConduitHelper.CreateConduit(_document, startPt, midPt, options.WallConduitTypeId, options.ConduitDiameter, level);
                            if (firstConduit != null)
                            {
                                TrackConduit(firstConduit.Id);
                                ConduitHelper.SetConduitMark(firstConduit, options.ServiceTypeName);
                                // Only the first segment is connected to its device's connector;
                                // later segments are not connected to their start element here.
                                if (i == 0) ConduitHelper.ConnectToNearestConnector(firstConduit, start.element);

                                // The horizontal leg's end can be moved off the actual end
                                // connector by the floor-plan angle rule.
                                var secondPoint = ConduitGeometry.ApplyRoutingAngle(midPt, endPt, options.FloorPlanAngle, false);
                                var secondConduit = ConduitHelper.CreateConduit(_document, midPt, secondPoint, options.WallConduitTypeId, options.ConduitDiameter, level);
                                if (secondConduit != null)
                                {
                                    TrackConduit(secondConduit.Id);
                                    ConduitHelper.SetConduitMark(secondConduit, options.ServiceTypeName);
                                    ConduitHelper.JoinWithElbow(_document, firstConduit, secondConduit);
                                }
                            }
                        }
                        else
                        {
                            var conduit = ConduitHelper.CreateConduit(_document, startPt, endPt, options.WallConduitTypeId, options.ConduitDiameter, level);
                            if (conduit != null)
                            {
                                TrackConduit(conduit.Id);
                                ConduitHelper.SetConduitMark(conduit, options.ServiceTypeName);
                                if (i == 0) ConduitHelper.ConnectToNearestConnector(conduit, start.element);
                            }
                        }
                    }
                }
            }

            // CeilingHeight is used as an absolute Z. Each riser keeps its connector's XY and
            // takes its level from the connector's own height.
            double ceilingHeight = options.CeilingHeight;
            var allTrayCeilingPoints = new List<XYZ>();

            foreach (var cable in allTrayCables)
            {
                var (element, connector) = cable;
                var origin = connector.Origin;
                var trayConduiteCeilingPoint = new XYZ(origin.X, origin.Y, ceilingHeight);
                var level = GetLevelAtElevation(origin.Z);
                var conduit = ConduitHelper.CreateConduit(_document, origin, trayConduiteCeilingPoint, options.WallConduitTypeId, options.ConduitDiameter, level);
                if (conduit != null)
                {
                    TrackConduit(conduit.Id);
                    ConduitHelper.SetConduitMark(conduit, options.ServiceTypeName);
                    ConduitHelper.ConnectToNearestConnector(conduit, element);
                    planTrayConduits.Add(conduit);
                    allTrayCeilingPoints.Add(trayConduiteCeilingPoint);
                }
            }

            // Ceiling runs and fittings are made only when at least two risers succeeded; a single
            // riser is left with no fitting. Points are ordered along the plan direction, and each
            // consecutive pair is joined after the floor-plan angle is applied to its end.
            if (allTrayCeilingPoints.Count > 1)
            {
                var orderedCeilingPoints = ConduitGeometry.OrderPointsAlongPath(allTrayCeilingPoints, options.FloorPlanAngle);
                for (int k = 0; k < orderedCeilingPoints.Count - 1; k++)
                {
                    var startPt = orderedCeilingPoints[k];
                    var endPt = orderedCeilingPoints[k + 1];
                    endPt = ConduitGeometry.ApplyRoutingAngle(startPt, endPt, options.FloorPlanAngle, false);
                    var level = GetLevelAtElevation(startPt.Z);

                    var conduit = ConduitHelper.CreateConduit(_document, startPt, endPt, options.CeilingConduitTypeId, options.ConduitDiameter, level);
                    if (conduit != null)
                    {
                        TrackConduit(conduit.Id);
                        ConduitHelper.SetConduitMark(conduit, options.ServiceTypeName);
                    }
                }

                // The ceiling runs are not connected to the risers directly. Each riser instead
                // gets a tee or an elbow, as chosen by CreateMultiDerivationsFromTray.
                foreach (var lowerLevelConduit in planTrayConduits)
                {
                    if (options.CreateMultiDerivationsFromTray)
                    {
                        ConduitHelper.AddTeeFitting(_document, lowerLevelConduit);
                    }
                    else
                    {
                        ConduitHelper.ExtendWithElbow(_document, lowerLevelConduit);
                    }
                }
            }

            // Both counts come from list sizes (input elements against tray connectors), not from
            // how many CreateConduit calls returned a conduit.
            Logger.Info($"Criados {allTrayCables.Count} conduítes para as bandejas e {elements.Count - allTrayCables.Count} conduítes para os demais cabos.");
        }
    }

    /// <summary>
    /// Route settings read by ConduitRoutingManager. The wall type is used for vertical chains and
    /// risers in the grouped modes, the ceiling type for the ceiling runs, and CeilingHeight as an
    /// absolute Z for riser tops.
    /// </summary>
    public class ConduitOptions
    {
        public ElementId WallConduitTypeId { get; set; }

        public ElementId CeilingConduitTypeId { get; set; }

        public double ConduitDiameter { get; set; }

        public BendLimit FloorPlanAngle { get; set; }

        public BendLimit WallAngle { get; set; }

        public RouteOrientation ConduitOrientation { get; set; }

        public string ServiceTypeName { get; set; }

        public double CeilingHeight { get; set; }

        public double FloorHeight { get; set; }

        public bool HasOffsetPath { get; set; }

        public bool IsOffsetPathToCeiling { get; set; }

        /// <summary>
        /// Passed to ConnectorClustering.ClusterByDistance to split each vertical stack into
        /// chains.
        /// </summary>
        public double ClusterDistance { get; set; }

        /// <summary>
        /// True adds a tee to each riser after the ceiling runs; false extends it with an elbow.
        /// </summary>
        public bool CreateMultiDerivationsFromTray { get; set; }

        public ConduitGroupingMode BuilderMode { get; set; }

        public AllowedBends MostRestrictiveAngle { get; set; }
    }

    /// <summary>
    /// Keeps the mode and the conduit types as strings, unlike ConduitOptions, which holds enum and
    /// ElementId values.
    /// </summary>
    public class SavedConduitOptions
    {
        public string BuilderMode { get; set; }

        public string CeilingTypeName { get; set; }

        public string WallTypeName { get; set; }

        public double Diameter { get; set; }

        public bool CreateMultiTray { get; set; }

        /// <summary>
        /// Defaults to 1.0 whenever the object is created without this property being set.
        /// </summary>
        public double ClusterDistance { get; set; } = 1.0;

        public bool HasOffsetPath { get; set; }
    }
}
