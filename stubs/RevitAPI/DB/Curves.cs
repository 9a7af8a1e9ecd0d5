// Stand-in for Revit's API (Revit is not on this machine): curves with real arithmetic, and the
// colour Revit uses for graphic overrides.
using System;

namespace Autodesk.Revit.DB
{
    public abstract partial class Curve
    {
        public abstract XYZ GetEndPoint(int index);
    }

    public partial class Line : Curve
    {
        private readonly XYZ _start, _end;

        private Line(XYZ start, XYZ end) { _start = start; _end = end; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // This stub rejects only points closer than 1e-6, whereas Revit rejects any line
            // shorter than the application's short curve tolerance, which is far larger.
            if (endpoint1.DistanceTo(endpoint2) < 1e-6)
                throw new ArgumentException("Os pontos estão próximos demais para formar uma linha.");
            return new Line(endpoint1, endpoint2);
        }

        public XYZ Origin => _start;
        public XYZ Direction => (_end - _start).Normalize();
        public double Length => _start.DistanceTo(_end);
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
    }

    public partial class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; set; }
    }

    public partial class View3D : View { }

    public partial class ViewDrafting : View { }

    public partial class MEPModel { }

    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class Conduit : Element { }

    public partial class ElectricalSystem : Element { }

    public partial class ElectricalEquipment : MEPModel { }
}
