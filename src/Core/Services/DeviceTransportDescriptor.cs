/*
 * Immutable description of a device endpoint; model, serial number and product kind are optional.
 */
using 光泽度Pro.Core.Products;

namespace 光泽度Pro.Core.Services;

public sealed record DeviceTransportDescriptor(
    DeviceTransportKind Kind,
    string Id,
    string DisplayName,
    string Description,
    string ModelName = "",
    string SerialNumber = "",
    ProductKind ProductKind = ProductKind.Unknown);
