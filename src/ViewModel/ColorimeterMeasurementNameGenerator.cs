/*
 * Generates the next unused name for a standard or sample measurement, and checks whether a name
 * has the default prefix-plus-number form. GenerateName builds a pattern from a seed: the given
 * seed, else the first same-type item's name, else the default prefix. FindNextNumber then finds
 * the highest number already used under that pattern, and GenerateName counts up from one past it,
 * skipping any name already taken. All name comparisons ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace 光泽度Pro.ViewModel;

public static class ColorimeterMeasurementNameGenerator
{
    private const int DefaultWidth = 3;

    /// <summary>
    /// Splits a name into a shortest prefix and its final run of digits, so "Batch12" gives "Batch"
    /// and "12"; a name without trailing digits does not match.
    /// </summary>
    private static readonly Regex TrailingNumberRegex = new(
        "^(.*?)(\\d+)$",
        RegexOptions.Compiled);

    public static string GenerateName(IEnumerable<ColorimeterMeasurementItem> measurements, string type, string? seedName = null)
    {
        // Any type other than "standard", ignoring case, is treated as "sample", including null.
        string normalizedType = string.Equals(type, "standard", StringComparison.OrdinalIgnoreCase) ? "standard" : "sample";
        List<ColorimeterMeasurementItem> itemsOfType = measurements
            .Where(item => string.Equals(item.Type, normalizedType, StringComparison.OrdinalIgnoreCase))
            .ToList();

        string defaultPrefix = normalizedType == "standard" ? "STD_" : "SMP_";
        // With no seed and no existing items of this type, the seed becomes the default prefix,
        // e.g. "SMP_".
        string namingSeed = FirstNonEmpty(seedName, itemsOfType.FirstOrDefault()?.Name, defaultPrefix);
        NamePattern pattern = CreatePattern(namingSeed, defaultPrefix);
        HashSet<string> existingNames = itemsOfType
            .Select(item => item.Name)
            .Where(name => !string.IsNullOrWhiteSpace(name))!
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Example: seed "Batch7" gives prefix "Batch" with width 3; existing "Batch7" and
        // "Batch010" give max 10, so the result is "Batch011".
        int nextNumber = FindNextNumber(itemsOfType, pattern);
        string generatedName;
        // The loop keeps the result different from every non-blank name of this type, including
        // names FindNextNumber did not count.
        do
        {
            generatedName = pattern.Prefix + nextNumber.ToString($"D{pattern.Width}", System.Globalization.CultureInfo.InvariantCulture);
            nextNumber++;
        }
        while (existingNames.Contains(generatedName));

        return generatedName;
    }

    /// <summary>
    /// True only when the trimmed name is the type's prefix followed by digits that fit in an int,
    /// so "smp_7" is true for a sample but "SMP_" alone is false.
    /// </summary>
    public static bool IsDefaultName(string? name, string type)
    {
        string normalizedType = string.Equals(type, "standard", StringComparison.OrdinalIgnoreCase) ? "standard" : "sample";
        string prefix = normalizedType == "standard" ? "STD_" : "SMP_";
        string normalizedName = (name ?? string.Empty).Trim();
        Match match = TrailingNumberRegex.Match(normalizedName);
        return match.Success
            && string.Equals(match.Groups[1].Value, prefix, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    private static int FindNextNumber(IEnumerable<ColorimeterMeasurementItem> items, NamePattern pattern)
    {
        // Starting at 0 makes the first number 1 when no name matches the pattern.
        int maxNumber = 0;
        foreach (ColorimeterMeasurementItem item in items)
        {
            string name = item.Name?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // A name equal to a digitless seed counts as number 1, so seed "Lab" with an item
            // "Lab" yields "Lab_002".
            if (!string.IsNullOrWhiteSpace(pattern.ExactBaseName)
                && string.Equals(name, pattern.ExactBaseName, StringComparison.OrdinalIgnoreCase))
            {
                maxNumber = Math.Max(maxNumber, 1);
                continue;
            }

            Match match = TrailingNumberRegex.Match(name);
            if (!match.Success
                || !string.Equals(match.Groups[1].Value, pattern.Prefix, StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int number))
            {
                continue;
            }

            maxNumber = Math.Max(maxNumber, number);
        }

        return maxNumber + 1;
    }

    private static NamePattern CreatePattern(string value, string fallbackPrefix)
    {
        string trimmed = string.IsNullOrWhiteSpace(value) ? fallbackPrefix : value.Trim();
        Match match = TrailingNumberRegex.Match(trimmed);
        if (match.Success)
        {
            // A seed made only of digits, e.g. "42", has an empty prefix and so uses the default
            // prefix.
            string prefix = string.IsNullOrWhiteSpace(match.Groups[1].Value) ? fallbackPrefix : match.Groups[1].Value;
            // Width is at least 3 but follows a longer digit run, so "Run0005" pads to four
            // digits.
            int width = Math.Max(DefaultWidth, match.Groups[2].Value.Length);
            return new NamePattern(prefix, width, null);
        }

        // The default prefix itself is kept as is, rather than becoming "STD__" by the next rule.
        if (string.Equals(trimmed, fallbackPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return new NamePattern(fallbackPrefix, DefaultWidth, null);
        }

        // Any other text gets "_" appended as the prefix and is kept as the exact base name.
        return new NamePattern(trimmed + "_", DefaultWidth, trimmed);
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        // Returns an empty string only when every value is blank.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// ExactBaseName is set only for seeds that have no trailing digits.
    /// </summary>
    private sealed record NamePattern(string Prefix, int Width, string? ExactBaseName);
}
