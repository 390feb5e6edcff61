// Stand-in for Windows.System.UserProfile.GlobalizationPreferences, which needs Windows: the home
// region is .NET's current region.
using System.Globalization;

namespace Windows.System.UserProfile;

public static class GlobalizationPreferences
{
    public static string HomeGeographicRegion => RegionInfo.CurrentRegion.TwoLetterISORegionName;
}
