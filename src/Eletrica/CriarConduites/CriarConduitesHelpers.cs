/*
 * Geometry helpers turn a raw start and end point into a routed end point, either by an
 * orientation offset or by snapping to 90° or 45° bends, and order a set of points into a path.
 * Two selection filters limit interactive picking to family instances that carry certain
 * connectors. ApplyRoutingAngle dispatches to KeepTargetZ, RouteOrthogonal or RouteSnapped45
 * according to the bend limit and whether height must be kept.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace ElviRel.Comandos.Eletrica.CriarConduites
{
    public static class ConduitGeometry
    {
        /// <summary>
        /// For Horizontal the end argument is ignored and the result is one metre along +X from
        /// start, converted to Revit internal units (feet); Vertical and any other value return end
        /// unchanged.
        /// </summary>
        public static XYZ OffsetPoint(XYZ start, XYZ end, RouteOrientation direction)
        {
            XYZ endPoint;
            switch (direction)
            {
                case RouteOrientation.Horizontal:
                    endPoint = new XYZ(start.X + UnitUtils.ConvertToInternalUnits(1.0, UnitTypeId.Meters), start.Y, start.Z);
                    break;
                case RouteOrientation.Vertical:
                    endPoint = end;
                    break;
                default:
                    endPoint = end;
                    break;
            }
            return endPoint;
        }

        public static XYZ ApplyRoutingAngle(XYZ start, XYZ end, BendLimit angle, bool dontChangeZ)
        {
            // When Z must not change, a 90° limit yields a purely vertical point above or below
            // start at end's height, and any other limit returns end as given.
            if (dontChangeZ)
            {
                return angle == BendLimit._90Degrees ? KeepTargetZ(start, end) : end;
            }
            else
            {
                XYZ endPoint;
                switch (angle)
                {
                    case BendLimit._90Degrees:
                        endPoint = RouteOrthogonal(start, end);
                        break;
                    case BendLimit._45Degrees:
                        endPoint = RouteSnapped45(start, end);
                        break;
                    default:
                        endPoint = end;
                        break;
                }
                return endPoint;
            }
        }

        public static XYZ KeepTargetZ(XYZ start, XYZ end)
        {
            return new XYZ(start.X, start.Y, end.Z);
        }

        /// <summary>
        /// The longer horizontal leg wins and the other axis keeps start's value. For example,
        /// start (0,0,0) and end (5,2,3) give dx 5 ≥ dy 2, so the result is (5,0,3); equal legs go
        /// to X.
        /// </summary>
        public static XYZ RouteOrthogonal(XYZ start, XYZ end)
        {
            double dx = Math.Abs(end.X - start.X);
            double dy = Math.Abs(end.Y - start.Y);

            return dx >= dy
                ? new XYZ(end.X, start.Y, end.Z)
                : new XYZ(start.X, end.Y, end.Z);
        }

        /// <summary>
        /// Keeps the horizontal distance but turns its direction to the nearest multiple of 45°.
        /// For example, dx 3 and dy 1 give about 18.4°, which rounds to 0°, so the result is
        /// (start.X + 3.162, start.Y, end.Z); identical X and Y give start's X and Y.
        /// </summary>
        public static XYZ RouteSnapped45(XYZ start, XYZ end)
        {
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            double angle = Math.Atan2(dy, dx);
            // Math.Round rounds halves to even, so an exact 22.5° goes to 0° rather than 45°.
            double snapAngle = Math.Round(angle / (Math.PI / 4.0)) * (Math.PI / 4.0);
            double newX = start.X + distance * Math.Cos(snapAngle);
            double newY = start.Y + distance * Math.Sin(snapAngle);

            return new XYZ(newX, newY, end.Z);
        }

        public static IList<XYZ> OrderPointsAlongPath(IList<XYZ> points, BendLimit angle)
        {
            // Orthogonal paths are ordered by X and then by Y; an empty input gives an empty list
            // here.
            if (angle == BendLimit._90Degrees)
            {
                return points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            }
            else
            {
                // Greedy nearest neighbour from the first input point using 3D distance, which
                // takes quadratic time; an empty input throws at remaining[0].
                List<XYZ> remaining = points.ToList();
                List<XYZ> sortedPoints = new List<XYZ> { remaining[0] };
                remaining.RemoveAt(0);
                while (remaining.Count > 0)
                {
                    var last = sortedPoints.Last();
                    // On equal distances OrderBy is stable, so the point earlier in the remaining
                    // list is chosen.
                    var next = remaining.OrderBy(p => last.DistanceTo(p)).First();
                    sortedPoints.Add(next);
                    remaining.Remove(next);
                }

                return sortedPoints;
            }
        }
    }

    public class ConnectorSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            // Accepts only family instances with an HVAC-domain connector that already has at
            // least two MEP connections.
            if (element is FamilyInstance mepFitting)
            {
                var mepModel = mepFitting.MEPModel;
                var connections = mepModel?.ConnectorManager;
                if (connections == null) return false;

                return connections.Connectors.Cast<Connector>()
                    .Any(c => c.Domain == Domain.DomainHvac && c.GetMEPConnections().Count >= 2);
            }
            return false;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // Returning false blocks picking of faces, edges and other sub-element references, so
            // only whole elements pass.
            return false;
        }
    }

    public class ElectricalConnectorFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            if (element is FamilyInstance mepFitting)
            {
                var mepModel = mepFitting.MEPModel;
                // Any single connector in the cable tray/conduit domain is enough; the connection
                // count is not checked.
                var connections = mepModel?.ConnectorManager?.Connectors;
                if (connections == null) return false;

                foreach (Connector c in connections)
                {
                    if (c != null && c.Domain == Domain.DomainCableTrayConduit)
                        return true;
                }
            }
            return false;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }
}
