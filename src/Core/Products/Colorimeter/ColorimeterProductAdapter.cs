/*
 * Exposes the colorimeter's definition, field schema, protocol and evaluator through
 * IProductAdapter.
 */
namespace 光泽度Pro.Core.Products.Colorimeter;

public sealed class ColorimeterProductAdapter : IProductAdapter
{
    public ProductKind Kind => ProductKind.Colorimeter;

    /// <summary>
    /// Resolved through ProductRegistry on each read, so FieldSchema also performs the lookup every
    /// time.
    /// </summary>
    public ProductDefinition Definition => ProductRegistry.Get(Kind);

    public ProductFieldSchema FieldSchema => Definition.FieldSchema;

    /// <summary>
    /// Created once per adapter instance and reused for every access.
    /// </summary>
    public IProductProtocol Protocol { get; } = new ColorimeterProtocolAdapter();

    public IProductMeasurementEvaluator Evaluator { get; } = new ColorimeterMeasurementEvaluator();
}
