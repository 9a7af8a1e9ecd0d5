/*
 * Wraps Revit electrical API calls used when building conduit runs: listing conduit types with
 * their diameters and allowed bends, creating straight conduit segments, and linking segments to
 * equipment or to each other. A caller creates segments with CreateConduit, then links their free
 * connectors with ConnectToNearestConnector, JoinWithElbow, ExtendWithElbow or AddTeeFitting.
 * ExtendWithElbow and AddTeeFitting use FindConduitAt to find the neighbouring conduit.
 * DescribeConnector builds a text key that breaks distance ties, so connector ordering repeats
 * from run to run. Most failures are logged through Logger and end in a null result or an early
 * return, not an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ElviRel.Comandos.Eletrica.CriarConduites.Routing;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.CriarConduites;

public static class ConduitHelper
{
    /// <summary>
    /// Builds the bend map once and hands it to every ConduitTypeInfo, together with that type's
    /// available diameters, then sorts the result by TypeName.
    /// </summary>
    public static IList<ConduitTypeInfo> GetConduitTypes(Document doc)
    {
        var bendsByType=BuildBendMap(doc);
        return [.. new FilteredElementCollector(doc).OfClass(typeof(ConduitType)).Cast<ConduitType>().Select(x=>new ConduitTypeInfo(x,ConduitTypeInfo.GetAvailableDiameters(doc,x),bendsByType)).OrderBy(x=>x.TypeName)];
    }
    /// <summary>
    /// Walks the same collector as GetConduitTypes, so each type passed to ConduitTypeInfo has an
    /// entry keyed by its id.
    /// </summary>
    private static Dictionary<ElementId,AllowedBends> BuildBendMap(Document doc)
    {
        var map=new Dictionary<ElementId,AllowedBends>();
        foreach(var tipo in new FilteredElementCollector(doc).OfClass(typeof(ConduitType)).Cast<ConduitType>())
            map[tipo.Id]=GetAllowedBends(doc,tipo);
        return map;
    }
    /// <summary>
    /// Reads the allowed bends from the elbow routing rules. If any rule's part element has a name
    /// containing "45", both 90 and 45 degree bends are allowed. Otherwise only 90 degrees is
    /// allowed, and the same applies when there is no routing manager or reading the rules throws.
    /// Example: rules whose parts are named "Curva 90" and "Curva 45" return _90And45Degrees at the
    /// second rule.
    /// </summary>
    private static AllowedBends GetAllowedBends(Document doc,ConduitType tipo)
    {
        try
        {
            RoutingPreferenceManager prefManager=tipo.RoutingPreferenceManager;if(prefManager==null)return AllowedBends._90Degrees;
            int numRules=prefManager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Elbows);
            for(int i=0;i<numRules;i++) {
                var rule=prefManager.GetRule(RoutingPreferenceRuleGroupType.Elbows,i);var partId=rule?.MEPPartId;
                // A missing element or name is treated as an empty string, so it never matches.
                if(partId is not null&&partId!=ElementId.InvalidElementId&&(doc.GetElement(partId)?.Name??string.Empty).Contains("45"))return AllowedBends._90And45Degrees;
            }
        }
        catch(Exception) {
        }

        return AllowedBends._90Degrees;
    }
    /// <summary>
    /// Returns null for a zero-length segment, a missing level, or when Conduit.Create throws, so
    /// callers must check the result.
    /// </summary>
    public static Conduit CreateConduit(Document doc,XYZ start,XYZ end,ElementId conduitTypeId,double diameter,Level? level)
    {
        if(start.IsAlmostEqualTo(end))return null!;if(level is null)return null!;
        try
        {
            // The diameter is set after creation; if the conduit has no diameter parameter, the
            // null-conditional skips the Set and the conduit keeps whatever diameter creation gave
            // it.
            var conduit=Conduit.Create(doc,conduitTypeId,start,end,level.Id);conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.Set(diameter);return conduit;
        }
        catch(Exception ex) {
            Logger.Error("Erro ao criar trecho: "+ex.Message);return null!;
        }
    }
    /// <summary>
    /// Only logical connectors in the conduit/cable tray domain count; an element that is not a
    /// FamilyInstance gives null.
    /// </summary>
    public static Autodesk.Revit.DB.Connector? FindFirstConnector(Element? element)=>element is FamilyInstance fi?fi.MEPModel?.ConnectorManager?.Connectors.Cast<Autodesk.Revit.DB.Connector>().FirstOrDefault(c=>c.Domain==Domain.DomainCableTrayConduit&&c.ConnectorType==ConnectorType.Logical):null;
    /// <summary>
    /// Keeps End and Logical connectors of the conduit/cable tray domain; a null element, a
    /// non-FamilyInstance or a missing MEP model gives an empty list.
    /// </summary>
    public static IReadOnlyList<Autodesk.Revit.DB.Connector> GetConnectors(Element? element)=>element is FamilyInstance fi?fi.MEPModel?.ConnectorManager?.Connectors.Cast<Autodesk.Revit.DB.Connector>().Where(c=>c.Domain==Domain.DomainCableTrayConduit&&(c.ConnectorType==ConnectorType.End||c.ConnectorType==ConnectorType.Logical)).ToList()??[]:[];
    public static Autodesk.Revit.DB.Connector? GetFirstUnusedConnector(Conduit conduit)
    {
        var cm=conduit.ConnectorManager;if(cm is null)return null;var unused=cm.UnusedConnectors;if(unused is null)return null;
        return unused.Cast<Autodesk.Revit.DB.Connector>().FirstOrDefault();
    }
    /// <summary>
    /// Connects one free end of the source conduit to a logical connector on the destination
    /// element. Free ends are sorted by distance to the centroid of the destination's logical
    /// connectors, with DescribeConnector text breaking ties. The first successful ConnectTo ends
    /// the method; if none succeeds, one summary error is logged.
    /// </summary>
    public static void ConnectToNearestConnector(Conduit source,Element? destinationElement)
    {
        var cmSource=source.ConnectorManager;if(cmSource is null)return;
        var unused=cmSource.UnusedConnectors;if(unused is null)return;
        var unusedConns=unused.Cast<Autodesk.Revit.DB.Connector>().ToList();if(unusedConns.Count==0)return;
        // long.MinValue marks a missing id; it is used only in log messages.
        long destId=destinationElement?.Id is not null?ElementIdConverter.GetIdValue(destinationElement.Id):long.MinValue;
        long sourceElementId=source?.Id is not null?ElementIdConverter.GetIdValue(source.Id):long.MinValue;
        var destConns=GetConnectors(destinationElement).Where(c=>c.ConnectorType==ConnectorType.Logical).ToList();if(destConns.Count==0)return;
        // Averages the logical connector origins, e.g. origins (0,0,0) and (2,0,0) give destCenter
        // (1,0,0).
        XYZ destCenter=destConns.Aggregate(XYZ.Zero,(acc,c)=>new XYZ(acc.X+c.Origin.X,acc.Y+c.Origin.Y,acc.Z+c.Origin.Z));
        destCenter=new XYZ(destCenter.X/destConns.Count,destCenter.Y/destConns.Count,destCenter.Z/destConns.Count);
        var orderedUnused=unusedConns.OrderBy(c=>c.Origin.DistanceTo(destCenter));
        var sortedUnused=orderedUnused.ThenBy(DescribeConnector,StringComparer.Ordinal).ToList();
        (double Tol,bool RequireAlignment)[] attempts=[(0.0164,false),(0.16404,true)];
        foreach(var (Tol,RequireAlignment) in attempts)
        {
            foreach(var fromConn in sortedUnused)
            {
                XYZ? fromDir=null;
                // If the coordinate system cannot be read, fromDir stays null and the alignment
                // filter is skipped for this connector even in the second pass.
                try { fromDir=fromConn.CoordinateSystem?.BasisZ; }
                catch {}
                var candidates=destConns.Where(b=>fromConn.Origin.DistanceTo(b.Origin)<=Tol);
                if(RequireAlignment&&fromDir is not null&&!fromDir.IsZeroLength())
                    candidates=candidates.Where(b=>
                    {
                        try
                        {
                            var toDir=b.CoordinateSystem?.BasisZ;
                            if(toDir is null||toDir.IsZeroLength())return false;
                            // The absolute dot product lets connectors that face opposite ways
                            // count as aligned, as long as they are parallel enough to meet the
                            // RoutingThresholds value.
                            double dot=Math.Abs(fromDir.Normalize().DotProduct(toDir.Normalize()));
                            return dot>=RoutingThresholds.DestinationAxisAlignmentDotThreshold;
                        }
                        catch { return false; }
                    });
                var orderedCandidates=candidates.OrderBy(b=>fromConn.Origin.DistanceTo(b.Origin));
                // The nearest candidate wins, with the same text tie-break used for the free ends.
                var target=orderedCandidates.ThenBy(DescribeConnector,StringComparer.Ordinal).FirstOrDefault();
                if(target is not null)
                {
                    try 
                    { 
                        fromConn.ConnectTo(target); 
                        Logger.Info(string.Format(CultureInfo.InvariantCulture,"Conduit {0} (E) ligado ao elemento {1} (Distância: {2:F4} ft, Alinhado: {3})",
                            sourceElementId,destId,fromConn.Origin.DistanceTo(target.Origin),RequireAlignment?"Sim":"Não"));
                        return; 
                    }
                    catch(Exception ex) 
                    { 
                        Logger.Error(string.Format(CultureInfo.InvariantCulture,"Falha ao conectar conduite {0} (E) no elemento {1}: {2}",sourceElementId,destId,ex.Message));
                        // A failed ConnectTo is logged and the loop tries the next free end
                        // instead of stopping.
                        continue;
                    }
                }
            }
        }
        Logger.Error(string.Format(CultureInfo.InvariantCulture,
            "Falha ao conectar conduite {0} (E) no elemento {1}: sem conectores compatíveis (Livres Total: {2}, Alvo Candidatos Totais: {3})",
            sourceElementId,destId,unusedConns.Count,destConns.Count));
    }
    /// <summary>
    /// Builds a pipe-separated key from owner id, origin, domain, connector type and Z axis.
    /// Missing parts become N/A or int.MinValue, so a null connector still gives a valid key. In
    /// this class it serves as a secondary sort key, so connectors at equal distances order the
    /// same way every time.
    /// </summary>
    internal static string DescribeConnector(Autodesk.Revit.DB.Connector? c)
    {
        long ownerId=long.MinValue;
        var ownerIdRevit=c?.Owner?.Id;
        if(ownerIdRevit!=ElementId.InvalidElementId&&ownerIdRevit is not null)
            ownerId=ElementIdConverter.GetIdValue(ownerIdRevit);
        
        var origin=c?.Origin;
        var basisZ=c?.CoordinateSystem?.BasisZ;
        int domain=c!=null?(int)c.Domain:int.MinValue;
        int ctype=c!=null?(int)c.ConnectorType:int.MinValue;
        return string.Format(CultureInfo.InvariantCulture,"{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}",
            ownerId,
            Sig(origin?.X??double.NaN),Sig(origin?.Y??double.NaN),Sig(origin?.Z??double.NaN),
            domain,ctype,
            Sig(basisZ?.X??double.NaN),Sig(basisZ?.Y??double.NaN),Sig(basisZ?.Z??double.NaN));
    }
    /// <summary>
    /// Rounds to three decimals in scientific form, e.g. 1.23456 becomes 1.235E+000, so tiny
    /// coordinate noise does not change the key.
    /// </summary>
    private static string Sig(double v)=>double.IsNaN(v)||double.IsInfinity(v)?"N/A":v.ToString("E3",CultureInfo.InvariantCulture);
    /// <summary>
    /// Finds the closest pair of free End connectors between the two conduits and adds an elbow
    /// only if they are less than 1.0 apart in internal units; otherwise nothing is created. Errors
    /// from fitting creation are logged, not thrown.
    /// </summary>
    public static void JoinWithElbow(Document doc,Conduit c1,Conduit c2)
    {
        try
        {
            Autodesk.Revit.DB.Connector? bestLocal=null,bestRemote=null;
            double minDist=double.MaxValue;
            var unused1=c1.ConnectorManager?.UnusedConnectors?.Cast<Autodesk.Revit.DB.Connector>().ToList();
            var unused2=c2.ConnectorManager?.UnusedConnectors?.Cast<Autodesk.Revit.DB.Connector>().ToList();
            if(unused1 is null||unused2 is null)return;
            foreach(var conn1 in unused1)
                foreach(var conn2 in unused2)
                    if(conn1.ConnectorType==ConnectorType.End&&conn2.ConnectorType==ConnectorType.End)
                    {
                        double dist=conn1.Origin.DistanceTo(conn2.Origin);
                        if(dist<minDist) {minDist=dist;bestLocal=conn1;bestRemote=conn2;}
                    }
            if(bestLocal is not null&&bestRemote is not null&&minDist<1.0) doc.Create.NewElbowFitting(bestLocal,bestRemote);
        }
        catch(Exception ex){Logger.Error("Erro ao criar curva conduite: "+ex.Message);}
    }
    /// <summary>
    /// Takes the conduit's connector with the highest Z, whether used or not, finds the other
    /// conduit whose midpoint is nearest that point, and joins the two with JoinWithElbow.
    /// </summary>
    public static void ExtendWithElbow(Document doc,Conduit conduit)
    {
        var cm=conduit.ConnectorManager;if(cm is null)return;
        var closest=cm.Connectors.Cast<Autodesk.Revit.DB.Connector>().OrderByDescending(c=>c.Origin.Z).FirstOrDefault();if(closest is null)return;
        var other=FindConduitAt(doc,closest.Origin,conduit.Id);if(other is null)return;
        JoinWithElbow(doc,conduit,other);
    }
    /// <summary>
    /// Uses the same neighbour lookup as ExtendWithElbow, but builds a tee from the neighbour's
    /// first two free connectors and this conduit's highest connector. If the neighbour has fewer
    /// than two free connectors, nothing is created. If creation throws, it falls back to
    /// ExtendWithElbow.
    /// </summary>
    public static void AddTeeFitting(Document doc,Conduit conduit)
    {
        try
        {
            var cm=conduit.ConnectorManager;if(cm is null)return;
            var closest=cm.Connectors.Cast<Autodesk.Revit.DB.Connector>().OrderByDescending(c=>c.Origin.Z).FirstOrDefault();if(closest is null)return;
            var other=FindConduitAt(doc,closest.Origin,conduit.Id);if(other is null)return;
            var unusedOther=GetFirstUnusedConnector(other);
            var unusedCm=other.ConnectorManager;
            var secondPort=unusedCm?.UnusedConnectors?.Cast<Autodesk.Revit.DB.Connector>().Skip(1).FirstOrDefault();
            if(unusedOther is not null&&closest is not null&&secondPort is not null) doc.Create.NewTeeFitting(unusedOther,closest,secondPort);
        }
        catch(Exception ex){Logger.Error("Erro ao criar tes na conduite: "+ex.Message);ExtendWithElbow(doc,conduit);}
    }
    /// <summary>
    /// Ranks every other conduit in the document by the distance from origin to its curve midpoint
    /// (normalized parameter 0.5). Conduits without a LocationCurve sort last, and the result is
    /// null when no other conduit exists.
    /// </summary>
    public static Conduit FindConduitAt(Document doc,XYZ origin,ElementId excludeId)=>new FilteredElementCollector(doc).OfClass(typeof(Conduit)).Cast<Conduit>().Where(c=>c.Id!=excludeId).OrderBy(c=>c.Location is LocationCurve lc?origin.DistanceTo(lc.Curve.Evaluate(0.5,true)):double.MaxValue).FirstOrDefault();
    /// <summary>
    /// Writes model to the first parameter found among MODELO, Modelo and Model, in that order; a
    /// blank model or a missing parameter leaves the conduit unchanged.
    /// </summary>
    public static void SetConduitMark(Autodesk.Revit.DB.Electrical.Conduit conduit,string? model)
    {
        if(string.IsNullOrWhiteSpace(model))return;
        var p=conduit.LookupParameter("MODELO")??conduit.LookupParameter("Modelo")??conduit.LookupParameter("Model");if(p is null)return;
        p.Set(model);
    }
}
