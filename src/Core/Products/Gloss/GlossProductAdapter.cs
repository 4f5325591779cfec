/*
 * Turns a parsed gloss frame into a measurement record and grades each angle against a standard
 * sample. The adapter combines the registry definition, a protocol adapter built for the gloss
 * kind, and the evaluator. Evaluate reads each angle reading from the frame's text properties and
 * compares it with the matching standard value. The tolerance comes from the standard, then from
 * settings, then from a 2.0 default. The per-angle statuses are then rolled into one overall
 * status, and angles that are absent or unparsable in the frame are skipped entirely.
 */
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Core.Products.Gloss;

public sealed class GlossProductAdapter : IProductAdapter
{
    public ProductKind Kind => ProductKind.Gloss;

    /// <summary>
    /// Definition is looked up on every access rather than cached, so FieldSchema reflects whatever
    /// the registry returns for Gloss.
    /// </summary>
    public ProductDefinition Definition => ProductRegistry.Get(Kind);

    public ProductFieldSchema FieldSchema => Definition.FieldSchema;

    public IProductProtocol Protocol { get; } = new GlossProtocolAdapter(ProductKind.Gloss);

    public IProductMeasurementEvaluator Evaluator { get; } = new GlossMeasurementEvaluator();
}

public sealed class GlossMeasurementEvaluator : IProductMeasurementEvaluator
{
    /// <summary>
    /// Fixed angle keys read from the frame, each with its display label and sort order; evaluation
    /// walks them in this order, so field results come out as 20°, 60°, 85°.
    /// </summary>
    private static readonly (string Key, string Label, int DisplayOrder)[] AngleFields =
    [
        ("angle20", "20°", 10),
        ("angle60", "60°", 20),
        ("angle85", "85°", 30)
    ];

    /// <summary>
    /// A value is added for each parsed angle, but a field result only when the standard holds a
    /// value for that key; with a null standard, values carry an empty status and the overall
    /// status is empty.
    /// </summary>
    public MeasurementRecordData Evaluate(ProductFrameData frame, StandardSampleData? standard, ProductSettingsData settings)
    {
        var record = new MeasurementRecordData
        {
            ProductKind = ProductRegistry.ToKey(ProductKind.Gloss),
            RecordType = GetText(frame, "recordType", "sample"),
            Name = GetText(frame, "name", ""),
            MeasuredAt = DateTime.Now
        };

        foreach (var (key, label, order) in AngleFields)
        {
            if (!TryGetNumber(frame, key, out var number))
            {
                continue;
            }

            var fieldResult = EvaluateField(key, number, standard, settings);
            record.Values.Add(new MeasurementValueData
            {
                Key = key,
                Label = label,
                NumberValue = number,
                Unit = "GU",
                Role = "measurement",
                Status = fieldResult?.Status ?? "",
                DisplayOrder = order
            });
            if (fieldResult != null)
            {
                record.Result.FieldResults.Add(fieldResult);
            }
        }

        // Summary simply mirrors the overall status.
        record.Result.OverallStatus = BuildOverallStatus(record.Result.FieldResults);
        record.Result.Summary = record.Result.OverallStatus;
        return record;
    }

    private static FieldResultData? EvaluateField(
        string key,
        double sampleValue,
        StandardSampleData? standard,
        ProductSettingsData settings)
    {
        // If the standard lists a key more than once, the first match wins.
        var standardValue = standard?.Values.FirstOrDefault(item => item.Key == key)?.NumberValue;
        if (standardValue == null)
        {
            return null;
        }

        var tolerance = GetTolerance(key, standard, settings);
        var difference = sampleValue - standardValue.Value;
        // The bound is inclusive: standard 50, tolerance 2 and sample 52 give difference 2 and
        // pass, while 52.1 fails.
        var status = Math.Abs(difference) <= tolerance ? "pass" : "fail";
        return new FieldResultData
        {
            FieldKey = key,
            Difference = difference,
            Tolerance = tolerance,
            Status = status,
            Message = difference.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " GU"
        };
    }

    private static double GetTolerance(string key, StandardSampleData? standard, ProductSettingsData settings)
    {
        var configuredTolerance = standard?.Tolerances.FirstOrDefault(item => item.FieldKey == key)?.AbsoluteTolerance;
        if (configuredTolerance != null)
        {
            return configuredTolerance.Value;
        }

        // Each angle has its own setting key; any other key falls back to the generic "tolerance"
        // setting.
        var settingKey = key switch
        {
            "angle20" => "tolerance20",
            "angle60" => "tolerance60",
            "angle85" => "tolerance85",
            _ => "tolerance"
        };

        // If the setting is absent, the tolerance is 2.0 GU.
        return settings.NumberValues.TryGetValue(settingKey, out var tolerance)
            ? tolerance
            : 2.0;
    }

    private static string BuildOverallStatus(IReadOnlyCollection<FieldResultData> fieldResults)
    {
        // Any fail makes the record fail; a pass needs at least one pass and no fail, and no
        // results gives an empty status.
        if (fieldResults.Any(item => item.Status == "fail"))
        {
            return "fail";
        }

        return fieldResults.Any(item => item.Status == "pass") ? "pass" : "";
    }

    private static string GetText(ProductFrameData frame, string key, string fallback)
    {
        // Whitespace-only values count as missing, so a blank record type becomes "sample".
        return frame.Properties.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
    }

    private static bool TryGetNumber(ProductFrameData frame, string key, out double value)
    {
        value = 0;
        // Parsing uses the invariant culture, so "52.5" parses but "52,5" does not and that angle
        // is skipped; value stays 0 on failure.
        return frame.Properties.TryGetValue(key, out var text) &&
               double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
