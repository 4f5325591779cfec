/*
 * Converts transmittance channels between free-text names, one-byte codes, bit masks and Chinese
 * display labels. Normalize is the common step for ToCode and ToDisplayName, and every conversion
 * here defaults to visible when its input is unrecognized.
 */
namespace 光泽度Pro.Core.Products.Transmittance;

public static class TglChannels
{
    public const string Visible = "visible";
    public const string Infrared = "infrared";
    public const string Ultraviolet = "ultraviolet";

    public static byte ToCode(string? channel)
    {
        // For example, "红外" normalizes to infrared and gives 1, while "green" normalizes to
        // visible and gives 0.
        return Normalize(channel) switch
        {
            Infrared => 1,
            Ultraviolet => 2,
            _ => 0
        };
    }

    public static string FromCode(byte code)
    {
        // Any code other than 1 or 2 reads as visible, so code 7 round-trips to 0.
        return code switch
        {
            1 => Infrared,
            2 => Ultraviolet,
            _ => Visible
        };
    }

    public static string Normalize(string? channel)
    {
        // Null becomes empty before trimming and lowercasing, which lets "IR", " ir " and "红外" all
        // match the same alias.
        string value = (channel ?? "").Trim().ToLowerInvariant();
        return value switch
        {
            "ir" or Infrared or "hongwai" or "红外" => Infrared,
            "uv" or Ultraviolet or "ziwai" or "紫外" => Ultraviolet,
            _ => Visible
        };
    }

    public static string ToDisplayName(string? channel)
    {
        return Normalize(channel) switch
        {
            Infrared => "红外",
            Ultraviolet => "紫外",
            _ => "可见光"
        };
    }

    /// <summary>
    /// Bit 0x01 is visible, 0x02 is infrared and 0x04 is ultraviolet, and higher bits are ignored.
    /// For example, 0x06 gives [infrared, ultraviolet], and 0 gives [visible].
    /// </summary>
    public static IReadOnlyList<string> FromMask(byte mask)
    {
        List<string> values = new(3);
        if ((mask & 0x01) != 0)
        {
            values.Add(Visible);
        }

        if ((mask & 0x02) != 0)
        {
            values.Add(Infrared);
        }

        if ((mask & 0x04) != 0)
        {
            values.Add(Ultraviolet);
        }

        if (values.Count == 0)
        {
            values.Add(Visible);
        }

        return values;
    }

    public static byte InferMaskFromModel(string? model)
    {
        string value = (model ?? "").Trim().ToUpperInvariant();
        // Checks run in priority order: all-channel markers first, then ultraviolet, then
        // infrared. A model containing both "UV" and "IR" therefore gets 0x04. Matching is by
        // substring, so "365" anywhere in the model selects ultraviolet.
        if (value.Contains("VIU", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("ALL", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("VISIRUV", StringComparison.OrdinalIgnoreCase))
        {
            return 0x07;
        }

        if (value.Contains("UV", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("UVA", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("365", StringComparison.OrdinalIgnoreCase))
        {
            return 0x04;
        }

        if (value.Contains("IR", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("NIR", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("850", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("940", StringComparison.OrdinalIgnoreCase))
        {
            return 0x02;
        }

        return 0x01;
    }
}
