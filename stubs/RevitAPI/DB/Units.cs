// Stand-in for Revit's API (Revit is not on this machine): unit ids and conversion from and to
// the feet-based internal units, with real factors.
using System;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }

        /// <summary>Stand-in: how many internal units (feet, kilograms, seconds) one of this unit is.</summary>
        internal double InternalPerUnit { get; init; } = 1;

        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId?.GetHashCode() ?? 0;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("meters") { InternalPerUnit = 1 / 0.3048 };
        public static ForgeTypeId Centimeters { get; } = new ForgeTypeId("centimeters") { InternalPerUnit = 1 / 30.48 };
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("millimeters") { InternalPerUnit = 1 / 304.8 };

        // A volt (per ampere) and a volt-ampere are kg·m²/s³; in the feet-based internal units that is 1/0.3048² of one.
        public static ForgeTypeId Volts { get; } = new ForgeTypeId("Volts") { InternalPerUnit = 1 / (0.3048 * 0.3048) };
        public static ForgeTypeId VoltAmperes { get; } = new ForgeTypeId("VoltAmperes") { InternalPerUnit = 1 / (0.3048 * 0.3048) };
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("length");
    }

    public static partial class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * unitTypeId.InternalPerUnit;
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / unitTypeId.InternalPerUnit;
    }
}
