/*
 * Evaluates a single reflectance reading. The adapter reuses the gloss protocol adapter,
 * constructed with the reflectance kind, and pairs it with its own evaluator. Evaluate reads the
 * "reflectance" property and compares it with the standard's value. The status of that one field
 * is copied straight into the overall status and the summary.
 */
using 光泽度Pro.Core.Products.Gloss;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Core.Products.Reflectance;

public sealed class ReflectanceProductAdapter : IProductAdapter
{
    public ProductKind Kind => ProductKind.Reflectance;

    public ProductDefinition Definition => ProductRegistry.Get(Kind);

    public ProductFieldSchema FieldSchema => Definition.FieldSchema;

    /// <summary>
    /// This is the same protocol adapter type as gloss, distinguished only by the kind passed in.
    /// </summary>
    public IProductProtocol Protocol { get; } = new GlossProtocolAdapter(ProductKind.Reflectance);

    public IProductMeasurementEvaluator Evaluator { get; } = new ReflectanceMeasurementEvaluator();
}

public sealed class ReflectanceMeasurementEvaluator : IProductMeasurementEvaluator
{
    public MeasurementRecordData Evaluate(ProductFrameData frame, StandardSampleData? standard, ProductSettingsData settings)
    {
        var record = new MeasurementRecordData
        {
            ProductKind = ProductRegistry.ToKey(ProductKind.Reflectance),
            RecordType = GetText(frame, "recordType", "sample"),
            Name = GetText(frame, "name", ""),
            MeasuredAt = DateTime.Now
        };

        // Without a parsable reading, the record is returned with no values and no field results,
        // though name and record type are still filled.
        if (!TryGetNumber(frame, "reflectance", out var reflectance))
        {
            return record;
        }

        var fieldResult = EvaluateReflectance(reflectance, standard, settings);
        record.Values.Add(new MeasurementValueData
        {
            Key = "reflectance",
            Label = "0/45°",
            NumberValue = reflectance,
            Unit = "%",
            Role = "measurement",
            Status = fieldResult?.Status ?? "",
            DisplayOrder = 10
        });
        // When the standard has no reflectance value, the reading is kept with an empty status and
        // the result's status fields are not assigned.
        if (fieldResult != null)
        {
            record.Result.FieldResults.Add(fieldResult);
            record.Result.OverallStatus = fieldResult.Status;
            record.Result.Summary = fieldResult.Status;
        }

        return record;
    }

    private static FieldResultData? EvaluateReflectance(
        double sampleValue,
        StandardSampleData? standard,
        ProductSettingsData settings)
    {
        var standardValue = standard?.Values.FirstOrDefault(item => item.Key == "reflectance")?.NumberValue;
        if (standardValue == null)
        {
            return null;
        }

        // Tolerance is taken from the standard's own entry first, then the "reflectanceTolerance"
        // setting, then 2. For example, standard 40 and sample 41.5 with nothing configured give
        // difference 1.5, which passes.
        var tolerance = standard?.Tolerances.FirstOrDefault(item => item.FieldKey == "reflectance")?.AbsoluteTolerance
            ?? (settings.NumberValues.TryGetValue("reflectanceTolerance", out var configured) ? configured : 2);
        var difference = sampleValue - standardValue.Value;
        var status = Math.Abs(difference) <= tolerance ? "pass" : "fail";
        return new FieldResultData
        {
            FieldKey = "reflectance",
            Difference = difference,
            Tolerance = tolerance,
            Status = status,
            Message = difference.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " %"
        };
    }

    private static string GetText(ProductFrameData frame, string key, string fallback)
    {
        // Whitespace-only values count as missing and the fallback is used.
        return frame.Properties.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : fallback;
    }

    private static bool TryGetNumber(ProductFrameData frame, string key, out double value)
    {
        value = 0;
        // Parsing uses the invariant culture, so a comma decimal separator fails and the reading
        // is treated as absent.
        return frame.Properties.TryGetValue(key, out var text) &&
               double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
