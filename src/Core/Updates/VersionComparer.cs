namespace 光泽度Pro.Core.Updates;

public static class VersionComparer
{
    public static int Compare(string? left, string? right)
    {
        var leftVersion = ParsedVersion.Parse(left);
        var rightVersion = ParsedVersion.Parse(right);
        return leftVersion.CompareTo(rightVersion);
    }

    public static bool IsNewer(string? candidate, string? current)
    {
        return Compare(candidate, current) > 0;
    }

    private readonly struct ParsedVersion : IComparable<ParsedVersion>
    {
        private readonly int[] _numbers;
        private readonly string _preRelease;

        private ParsedVersion(int[] numbers, string preRelease)
        {
            _numbers = numbers;
            _preRelease = preRelease;
        }

        public static ParsedVersion Parse(string? value)
        {
            var raw = (value ?? "").Trim();
            if (raw.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                raw = raw[1..];
            }

            var preReleaseParts = raw.Split('-', 2, StringSplitOptions.TrimEntries);
            var versionPart = preReleaseParts.Length > 0 ? preReleaseParts[0] : "";
            var preRelease = preReleaseParts.Length > 1 ? preReleaseParts[1] : "";

            var numbers = versionPart
                .Split('.', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(ParseNumber)
                .ToArray();

            return new ParsedVersion(numbers, preRelease);
        }

        public int CompareTo(ParsedVersion other)
        {
            var max = Math.Max(_numbers.Length, other._numbers.Length);
            for (var i = 0; i < max; i++)
            {
                var left = i < _numbers.Length ? _numbers[i] : 0;
                var right = i < other._numbers.Length ? other._numbers[i] : 0;
                var compare = left.CompareTo(right);
                if (compare != 0)
                {
                    return compare;
                }
            }

            var leftHasPreRelease = !string.IsNullOrWhiteSpace(_preRelease);
            var rightHasPreRelease = !string.IsNullOrWhiteSpace(other._preRelease);
            if (!leftHasPreRelease && rightHasPreRelease)
            {
                return 1;
            }

            if (leftHasPreRelease && !rightHasPreRelease)
            {
                return -1;
            }

            return string.Compare(_preRelease, other._preRelease, StringComparison.OrdinalIgnoreCase);
        }

        private static int ParseNumber(string value)
        {
            return int.TryParse(value, out var number) ? number : 0;
        }
    }
}
