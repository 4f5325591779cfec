/*
 * An immutable description of one product: its kind, key, Chinese and English names, capability
 * flags, field schema and the transport kinds it can use.
 */
using 光泽度Pro.Core.Services;

namespace 光泽度Pro.Core.Products;

public sealed record ProductDefinition
{
    public ProductDefinition(
        ProductKind kind,
        string key,
        string displayNameZh,
        string displayNameEn,
        string shortNameZh,
        string shortNameEn,
        ProductCapabilities capabilities,
        ProductFieldSchema fieldSchema,
        DeviceTransportKind defaultTransportKind = DeviceTransportKind.UsbSerial,
        IReadOnlyList<DeviceTransportKind>? supportedTransportKinds = null)
    {
        Kind = kind;
        Key = key;
        DisplayNameZh = displayNameZh;
        DisplayNameEn = displayNameEn;
        ShortNameZh = shortNameZh;
        ShortNameEn = shortNameEn;
        Capabilities = capabilities;
        FieldSchema = fieldSchema;
        DefaultTransportKind = defaultTransportKind;
        // With no supported list given, this becomes a one-element list that holds the default
        // transport, so it is never null. A supplied list is kept as given and is not checked to
        // contain the default.
        SupportedTransportKinds = supportedTransportKinds ?? [defaultTransportKind];
    }

    public ProductKind Kind { get; }
    public string Key { get; }
    public string DisplayNameZh { get; }
    public string DisplayNameEn { get; }
    public string ShortNameZh { get; }
    public string ShortNameEn { get; }
    public ProductCapabilities Capabilities { get; }
    public ProductFieldSchema FieldSchema { get; }
    public DeviceTransportKind DefaultTransportKind { get; }
    public IReadOnlyList<DeviceTransportKind> SupportedTransportKinds { get; }
    /// <summary>
    /// This is recomputed from Capabilities on every read, so each access builds a new list.
    /// </summary>
    public IReadOnlyList<string> CapabilityKeys => Capabilities.ToStableKeys();
}
