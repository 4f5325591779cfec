/*
 * Immutable report shapes: columns hold a key, header, unit, role, display order and primary flag
 * plus init-only presentation defaults, while rows hold a record's id, type, status and a
 * string-to-string cell map.
 */
using System.Text.Json.Nodes;
using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Service;

public sealed record CommonQcReportColumn(
    string Key,
    string Header,
    string Unit,
    string Role,
    int DisplayOrder,
    bool IsPrimary)
{
    public string Format { get; init; } = "";
    public string Group { get; init; } = "";
    public string DisplayKind { get; init; } = "number";
    public bool DefaultVisible { get; init; } = true;
}

public sealed record CommonQcReportRow(
    string RecordId,
    string RecordType,
    string Status,
    IReadOnlyDictionary<string, string> Cells);
