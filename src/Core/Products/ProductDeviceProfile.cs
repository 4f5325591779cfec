/*
 * Holds a fixed table of known device profiles. Each profile maps a product type byte to a model
 * name, display names, product kind, protocol family, unit, channels, range, opacity support and
 * default transport. Profiles are looked up by type byte or by model name. The Resolve helpers
 * return the caller's fallback when no profile matches.
 */
using 光泽度Pro.Core.Services;

namespace 光泽度Pro.Core.Products
{
    public sealed record ProductDeviceProfile(
        byte ProductType,
        string ModelName,
        string DisplayNameZh,
        string DisplayNameEn,
        ProductKind ProductKind,
        string ProtocolFamily,
        string Unit,
        IReadOnlyList<string> Channels,
        string Range,
        bool SupportsOpacity = false,
        DeviceTransportKind DefaultTransportKind = DeviceTransportKind.UsbSerial);

    public static class ProductDeviceProfileRegistry
    {
        private static readonly ProductDeviceProfile[] Profiles =
        {
            new(
                ProductType: 0x1B,
                ModelName: "SMN_R",
                DisplayNameZh: "智能反射率仪",
                DisplayNameEn: "REFR. METER",
                ProductKind: ProductKind.Reflectance,
                ProtocolFamily: "GlossEsp32V3",
                Unit: "%",
                Channels: new[] { "0/45°" },
                Range: "0~499.9",
                SupportsOpacity: true,
                DefaultTransportKind: DeviceTransportKind.UsbSerial),
        };

        public static IReadOnlyList<ProductDeviceProfile> All => Profiles;

        public static ProductDeviceProfile? GetByProductType(byte productType)
        {
            // Returns the first profile with this type byte, or null when none matches. If two
            // profiles shared a type, the later one could never be found.
            return Profiles.FirstOrDefault(item => item.ProductType == productType);
        }

        public static ProductDeviceProfile? GetByModelName(string? modelName)
        {
            // Null, empty or whitespace-only names return null without scanning the table.
            if (string.IsNullOrWhiteSpace(modelName))
            {
                return null;
            }

            // Only the input is trimmed, and case is ignored, so " smn_r " matches "SMN_R".
            return Profiles.FirstOrDefault(item =>
                string.Equals(item.ModelName, modelName.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static ProductKind ResolveProductKind(byte productType, ProductKind fallback)
        {
            // An unknown type such as 0x1C yields the fallback kind unchanged.
            return GetByProductType(productType)?.ProductKind ?? fallback;
        }

        public static string ResolveModelName(byte productType, string fallback)
        {
            return GetByProductType(productType)?.ModelName ?? fallback;
        }
    }
}
