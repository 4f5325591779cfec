/*
 * Immutable record carrying factory parameter values as one snapshot, compared by value.
 */
namespace 光泽度Pro.Core.Products.Colorimeter;

public sealed record ColorimeterFactoryParametersSnapshot(bool LogoEnabled, int ShutdownMinutes, int ProductType, uint ManufactureDate, string SerialNumber, string ProductName);
