// Stand-in for Revit's API (Revit is not on this machine): enumerations, members by name only.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Values count from zero here; in Revit INVALID is -1 and categories negative.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID,
        OST_Columns, OST_Conduit, OST_DetailComponents, OST_Doors, OST_ElectricalEquipment,
        OST_ElectricalFixtureTags, OST_ElectricalFixtures, OST_GenericAnnotation, OST_GenericModel,
        OST_LightingDeviceTags, OST_LightingDevices, OST_LightingFixtureTags, OST_LightingFixtures,
        OST_Lines, OST_Walls, OST_Windows,
        OST_ConduitFitting,
    }

    public enum BuiltInParameter
    {
        INVALID,
        ALL_MODEL_INSTANCE_COMMENTS, CURVE_ELEM_LENGTH, ELEC_PHASE_CONFIGURATION_PARAM,
        RBS_CONDUIT_DIAMETER_PARAM, RBS_ELEC_NUMBER_OF_PHASES, RBS_ELEC_PANEL_NAME, ROOM_ELEMENT_ID,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }
}
