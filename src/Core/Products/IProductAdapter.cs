using 光泽度Pro.Core.Qc;

namespace 光泽度Pro.Core.Products;

/// <summary>
/// 产品适配器：定义、字段结构、协议与判定器。
/// </summary>
public interface IProductAdapter
{
    ProductKind Kind { get; }

    ProductDefinition Definition { get; }

    ProductFieldSchema FieldSchema { get; }

    IProductProtocol Protocol { get; }

    IProductMeasurementEvaluator Evaluator { get; }
}

/// <summary>
/// 产品通信协议：构建命令并解析设备回复。
/// </summary>
public interface IProductProtocol
{
    byte[] BuildHandshakeCommand();

    byte[] BuildMeasureCommand(MeasureRequest request);

    byte[] BuildCalibrationCommand(CalibrationRequest request);

    byte[] BuildSettingsCommand(SettingsRequest request);

    ProductParseResult Parse(ReadOnlySpan<byte> buffer);

    void Reset();
}

/// <summary>
/// 产品测量判定器。
/// </summary>
public interface IProductMeasurementEvaluator
{
    MeasurementRecordData Evaluate(ProductFrameData frame, StandardSampleData? standard, ProductSettingsData settings);
}
