/*
 * Holds one shared adapter instance per product family in a fixed array and looks them up by
 * product kind.
 */
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Core.Products.Gloss;
using 光泽度Pro.Core.Products.Reflectance;
using 光泽度Pro.Core.Products.Transmittance;

namespace 光泽度Pro.Core.Products;

public static class ProductAdapterRegistry
{
    private static readonly IProductAdapter[] Adapters =
    [
        new GlossProductAdapter(),
        new ColorimeterProductAdapter(),
        new ReflectanceProductAdapter(),
        new TransmittanceProductAdapter()
    ];

    public static IReadOnlyList<IProductAdapter> All => Adapters;

    public static IProductAdapter Get(ProductKind kind)
    {
        var normalizedKind = kind == ProductKind.Unknown ? ProductKind.Gloss : kind;
        // Unknown is treated as Gloss, and a kind that no adapter reports falls back to
        // Adapters[0], the gloss adapter instance, so callers never get null.
        return Adapters.FirstOrDefault(item => item.Kind == normalizedKind) ?? Adapters[0];
    }
}
