/*
 * Describes which fields a product shows in four places: standard, measurement, history columns
 * and report. Each field carries its key, labels, unit, role, order and flags, plus optional
 * format, grouping, visibility, tolerance, cloud key and sort settings with defaults.
 */
namespace 光泽度Pro.Core.Products
{
    public sealed class ProductFieldSchema
    {
        /// <summary>
        /// A shared instance whose four lists are all empty. The properties are init-only, so it
        /// cannot be changed after creation.
        /// </summary>
        public static ProductFieldSchema Empty { get; } = new();

        public IReadOnlyList<MeasurementFieldDefinition> StandardFields { get; init; } = Array.Empty<MeasurementFieldDefinition>();

        public IReadOnlyList<MeasurementFieldDefinition> MeasurementFields { get; init; } = Array.Empty<MeasurementFieldDefinition>();

        public IReadOnlyList<MeasurementFieldDefinition> HistoryColumns { get; init; } = Array.Empty<MeasurementFieldDefinition>();

        public IReadOnlyList<MeasurementFieldDefinition> ReportFields { get; init; } = Array.Empty<MeasurementFieldDefinition>();
    }

    public sealed record MeasurementFieldDefinition(
        string Key,
        string LabelZh,
        string LabelEn,
        string Unit,
        string Role,
        int DisplayOrder,
        bool IsPrimary,
        bool IsExported)
    {
        /// <summary>
        /// Format, Group and CloudKey default to an empty string rather than null.
        /// </summary>
        public string Format { get; init; } = string.Empty;

        public string Group { get; init; } = string.Empty;

        public string DisplayKind { get; init; } = "number";

        public bool IsSearchable { get; init; } = true;

        public bool DefaultVisible { get; init; } = true;

        public string ToleranceKind { get; init; } = "absolute";

        /// <summary>
        /// A null value means no default tolerance is set. It is read according to ToleranceKind,
        /// which defaults to "absolute".
        /// </summary>
        public double? DefaultTolerance { get; init; }

        public string CloudKey { get; init; } = string.Empty;

        public string SortMode { get; init; } = "number";
    }
}
