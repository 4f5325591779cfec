/*
 * Holds one shared instance each of the gloss, colorimeter and transmittance USB probes. Get
 * returns the first probe whose Kind matches, or null.
 */
using 光泽度Pro.Core.Products;

namespace 光泽度Pro.Core.Services;

public static class ProductUsbDiscoveryProbeRegistry
{
    private static readonly IProductUsbDiscoveryProbe[] Probes =
    {
        new GlossUsbDiscoveryProbe(),
        new ColorimeterUsbDiscoveryProbe(),
        new TransmittanceUsbDiscoveryProbe()
    };

    public static IReadOnlyList<IProductUsbDiscoveryProbe> All => Probes;

    public static IProductUsbDiscoveryProbe? Get(ProductKind kind)
    {
        return Probes.FirstOrDefault(item => item.Kind == kind);
    }
}
