/*
 * Maps device bytes to gloss angles and model names, consulting the device profile registry first
 * and falling back to fixed tables.
 */
namespace 光泽度Pro.Core.Products.Gloss;

public static class GlossProductMetadata
{
    /// <summary>
    /// Index 0 gives 20 and 2 gives 85; every other value, including 1 and out-of-range bytes,
    /// gives 60.
    /// </summary>
    public static int AngleIndexToDegree(byte angleIndex)
    {
        return angleIndex switch
        {
            0 => 20,
            2 => 85,
            _ => 60
        };
    }

    public static string GetModelName(byte productType)
    {
        // A registered profile's model name overrides the table; unknown types get a name built
        // from the number, so 40 becomes "SMN-PRO-40".
        var profile = ProductDeviceProfileRegistry.GetByProductType(productType);
        if (profile != null)
        {
            return profile.ModelName;
        }

        return productType switch
        {
            18 => "SMN20",
            20 => "SMN60",
            22 => "SMN85",
            28 => "SMN20/60",
            29 => "SMN20/85",
            30 => "SMN60/85",
            31 => "SMN20/60/85",
            _ => $"SMN-PRO-{productType}"
        };
    }

    public static IReadOnlyCollection<int> GetAnglesForProductType(byte productType)
    {
        var profileKind = ProductDeviceProfileRegistry.GetByProductType(productType)?.ProductKind;
        // A profile registered as reflectance yields no angles, even when its type byte appears in
        // the table below.
        if (profileKind == ProductKind.Reflectance)
        {
            return Array.Empty<int>();
        }

        return productType switch
        {
            18 => new[] { 20 },
            20 => new[] { 60 },
            22 => new[] { 85 },
            28 => new[] { 20, 60 },
            29 => new[] { 20, 85 },
            30 => new[] { 60, 85 },
            31 => new[] { 20, 60, 85 },
            _ => Array.Empty<int>()
        };
    }

    public static bool TryGetMarkedAngles(byte marker, out IReadOnlyCollection<int> angles)
    {
        // The marker may be a code or the degree itself, so 2 and 60 both give 60°; 0 and unlisted
        // values give an empty set and false.
        angles = marker switch
        {
            1 or 20 => new[] { 20 },
            2 or 60 => new[] { 60 },
            4 or 85 => new[] { 85 },
            3 => new[] { 20, 60 },
            5 => new[] { 20, 85 },
            6 => new[] { 60, 85 },
            7 => new[] { 20, 60, 85 },
            _ => Array.Empty<int>()
        };
        return angles.Count > 0;
    }
}
