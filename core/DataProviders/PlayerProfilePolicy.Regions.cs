using System.Globalization;

namespace ALDENO.DataProviders;

public static partial class PlayerProfilePolicy
{
    /// <summary>Whether the uppercase ISO 3166-1 alpha-2 code names a region the platform's culture data knows.</summary>
    public static bool IsKnownRegion(string isoAlpha2)
    {
        try
        {
            return new RegionInfo(isoAlpha2).TwoLetterISORegionName == isoAlpha2;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
