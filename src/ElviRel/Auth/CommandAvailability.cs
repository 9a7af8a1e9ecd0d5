/*
 * Makes the add-in's commands available in Revit only while AuthService reports a cached license,
 * whatever the selection.
 */
using Autodesk.Revit.UI;

namespace ElviRel.Auth
{
    public class CommandAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData,
            Autodesk.Revit.DB.CategorySet selectedCategories)
        {
            return AuthService.IsLicenseCached;
        }
    }
}
