/*
 * Result of a standard-value write: a success flag, the verified value and optional error text.
 */
namespace 光泽度Pro.Core.Products.Gloss;

public sealed record GlossStandardValueWriteResult(
    bool Success,
    double? VerifiedValue,
    string? ErrorMessage = null);
