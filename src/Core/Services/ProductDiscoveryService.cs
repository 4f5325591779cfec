/*
 * Finds which product type answers on a serial port by trying per-product probe functions in turn.
 * Probes come from the registry by default, from probe objects keyed by their Kind, or from a
 * ready-made map. TryProbeUsbDeviceAsync follows GetUsbProbeOrder and skips kinds that have no
 * probe. It awaits each probe one after another and returns the first non-null result, or null if
 * no probe answers.
 */
using 光泽度Pro.Core.Products;

namespace 光泽度Pro.Core.Services;

public sealed class ProductDiscoveryService
{
    public delegate Task<ProductProbeResult?> UsbProductProbeAsync(string portName, int baudRate, int timeoutMs);

    private readonly IReadOnlyDictionary<ProductKind, UsbProductProbeAsync> _usbProbes;

    public ProductDiscoveryService()
        : this(ProductUsbDiscoveryProbeRegistry.All)
    {
    }

    public ProductDiscoveryService(IEnumerable<IProductUsbDiscoveryProbe> usbProbeHandlers)
        : this(ToProbeMap(usbProbeHandlers))
    {
    }

    public ProductDiscoveryService(IReadOnlyDictionary<ProductKind, UsbProductProbeAsync> usbProbes)
    {
        _usbProbes = usbProbes;
    }

    /// <summary>
    /// The preferred kind moves to the front and the rest keep their default order. For example,
    /// Reflectance gives Reflectance, Gloss, Colorimeter, Transmittance. A preferred kind that is
    /// not in the default list leaves the order unchanged.
    /// </summary>
    public IReadOnlyList<ProductKind> GetUsbProbeOrder(ProductKind preferredProductKind)
    {
        var defaultOrder = new[]
        {
            ProductKind.Gloss,
            ProductKind.Colorimeter,
            ProductKind.Reflectance,
            ProductKind.Transmittance
        };

        if (preferredProductKind == ProductKind.Unknown)
        {
            return defaultOrder;
        }

        return defaultOrder
            .OrderBy(kind => kind == preferredProductKind ? 0 : 1)
            .ThenBy(kind => Array.IndexOf(defaultOrder, kind))
            .ToArray();
    }

    public async Task<ProductProbeResult?> TryProbeUsbDeviceAsync(string portName, int baudRate, int timeoutMs, ProductKind preferredProductKind = ProductKind.Unknown)
    {
        foreach (var productKind in GetUsbProbeOrder(preferredProductKind))
        {
            if (!_usbProbes.TryGetValue(productKind, out var probe))
            {
                continue;
            }

            var result = await probe(portName, baudRate, timeoutMs);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    private static IReadOnlyDictionary<ProductKind, UsbProductProbeAsync> ToProbeMap(IEnumerable<IProductUsbDiscoveryProbe> usbProbeHandlers)
    {
        var probeMap = new Dictionary<ProductKind, UsbProductProbeAsync>();
        foreach (var probe in usbProbeHandlers)
        {
            // A later probe with the same Kind replaces an earlier one.
            probeMap[probe.Kind] = new UsbProductProbeAsync(probe.TryProbeAsync);
        }

        return probeMap;
    }
}
