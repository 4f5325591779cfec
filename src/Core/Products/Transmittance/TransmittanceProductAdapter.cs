/*
 * Builds a transmittance record from a frame, holding the graded reading, its raw counterpart, an
 * optional change value and the channel. The adapter pairs TglProtocol with the evaluator below.
 * Evaluate requires a parsable "transmittance" property, while the other properties are optional
 * and fall back to defaults. Grading uses the standard's value, with tolerance taken from the
 * standard, then the "transmittanceTolerance" setting, then 2. The figures are written both as
 * display values and into the raw payload dictionaries, which are tagged with protocol
 * "TglBinaryV1".
 */
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Core.Products.Transmittance;

public sealed class TransmittanceProductAdapter : IProductAdapter
{
    public ProductKind Kind => ProductKind.Transmittance;

    public ProductDefinition Definition => ProductRegistry.Get(Kind);

    public ProductFieldSchema FieldSchema => Definition.FieldSchema;

    public IProductProtocol Protocol { get; } = new TglProtocol();

    public IProductMeasurementEvaluator Evaluator { get; } = new TransmittanceMeasurementEvaluator();
}

public sealed class TransmittanceMeasurementEvaluator : IProductMeasurementEvaluator
{
    public MeasurementRecordData Evaluate(ProductFrameData frame, StandardSampleData? standard, ProductSettingsData settings)
    {
        var record = new MeasurementRecordData
        {
            ProductKind = ProductRegistry.ToKey(ProductKind.Transmittance),
            RecordType = GetText(frame, "recordType", "sample"),
            Name = GetText(frame, "name", ""),
            MeasuredAt = DateTime.Now
        };

        // A missing or unparsable transmittance returns the bare record; no other property is
        // read.
        if (!TryGetNumber(frame, "transmittance", out var transmittance))
        {
            return record;
        }

        // The return value is ignored, so raw stays 0 when absent or unparsable, and that 0 is
        // still recorded below.
        TryGetNumber(frame, "rawTransmittance", out var raw);
        var channel = GetText(frame, "channel", "visible");
        // A channel name from the frame wins; otherwise it is derived from the channel key, which
        // itself defaults to "visible".
        var channelName = GetText(frame, "channelName", TglChannels.ToDisplayName(channel));
        var fieldResult = EvaluateTransmittance(transmittance, standard, settings);

        record.Values.Add(new MeasurementValueData
        {
            Key = "transmittance",
            Label = "透光率",
            NumberValue = transmittance,
            Unit = "%",
            Role = "measurement",
            Status = fieldResult?.Status ?? "",
            DisplayOrder = 10
        });
        record.Values.Add(new MeasurementValueData
        {
            Key = "rawTransmittance",
            Label = "原始透光率",
            NumberValue = raw,
            Unit = "%",
            Role = "raw",
            DisplayOrder = 20
        });
        // EvaluateTransmittance always sets Difference, so this change entry appears exactly when
        // the standard holds a transmittance value.
        if (fieldResult?.Difference != null)
        {
            record.Values.Add(new MeasurementValueData
            {
                Key = "deltaTransmittance",
                Label = "变化值",
                NumberValue = fieldResult.Difference,
                Unit = "%",
                Role = "difference",
                Status = fieldResult.Status,
                DisplayOrder = 30
            });
        }
        record.Values.Add(new MeasurementValueData
        {
            Key = "channel",
            Label = "通道",
            TextValue = channelName,
            Role = "channel",
            DisplayOrder = 40
        });

        // Indexer assignment overwrites any keys already present in the payload.
        record.RawPayload.TextValues["channel"] = channel;
        record.RawPayload.TextValues["channelName"] = channelName;
        record.RawPayload.TextValues["protocol"] = "TglBinaryV1";
        record.RawPayload.NumberValues["transmittance"] = transmittance;
        record.RawPayload.NumberValues["rawTransmittance"] = raw;
        if (fieldResult?.Difference != null)
        {
            record.RawPayload.NumberValues["deltaTransmittance"] = fieldResult.Difference.Value;
        }

        if (fieldResult != null)
        {
            record.Result.FieldResults.Add(fieldResult);
            record.Result.OverallStatus = fieldResult.Status;
            // The summary joins status and message, for example "fail -3.2 %".
            record.Result.Summary = (fieldResult.Status + " " + fieldResult.Message).Trim();
        }

        return record;
    }

    private static FieldResultData? EvaluateTransmittance(
        double sampleValue,
        StandardSampleData? standard,
        ProductSettingsData settings)
    {
        var standardValue = standard?.Values.FirstOrDefault(item => item.Key == "transmittance")?.NumberValue;
        if (standardValue == null)
        {
            return null;
        }

        // Tolerance is taken from the standard's entry first, then the setting, then 2; standard
        // 80, sample 76.8 and no tolerance configured give difference -3.2 and fail.
        var tolerance = standard?.Tolerances.FirstOrDefault(item => item.FieldKey == "transmittance")?.AbsoluteTolerance
            ?? (settings.NumberValues.TryGetValue("transmittanceTolerance", out var configured) ? configured : 2);
        var difference = sampleValue - standardValue.Value;
        // The bound is inclusive, so a difference of exactly the tolerance passes.
        var status = Math.Abs(difference) <= tolerance ? "pass" : "fail";
        return new FieldResultData
        {
            FieldKey = "transmittance",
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
        // Parsing uses the invariant culture; value is 0 whenever the key is absent or parsing
        // fails.
        return frame.Properties.TryGetValue(key, out var text) &&
               double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
