/*
 * Immutable record pairing a standard gloss value with a serial number and model.
 */
namespace 光泽度Pro.Core.Products.Gloss
{
    public sealed record GlossStandardValueInfo(double StandardValue, string SerialNumber, string Model);
}
