/*
 * Feeds two canned colorimeter measurement replies through a protocol adapter and the runtime
 * frame handler, then builds measurement records from the frames and checks their Lab values, ΔE,
 * pass/fail status and generated names. Receiver collects the frames and model names that the
 * handler emits. Record builds an item with the record factory and inserts it at the head of a
 * shared list. Each later name is generated from the records already in that list. A second case
 * checks that a C0 reply yields one device-info frame and one model name.
 */
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Core.Services;
using 光泽度Pro.ViewModel;
using static 光泽度Pro.Tests.TestBytes;

namespace 光泽度Pro.Tests.Colorimeter;

public class ColorimeterMeasurementTests
{
    // C4 标准样 / 样品（D65/10°，光字节 0x29）；样品：XYZ 41.24/21.26/1.93，通道 40…66
    private const string StandardC4 = "C4 01 00 29 00 00 00 00 28 42 00 00 38 42 00 00 48 42 00 00 58 42 00 00 68 42 00 00 70 42 00 00 78 42 00 00 80 42 00 00 20 42 00 00 A8 41 00 00 00 40 FF 00";
    private const string SampleC4 = "C4 02 00 29 00 00 00 00 20 42 00 00 34 42 00 00 48 42 00 00 5C 42 00 00 70 42 00 00 78 42 00 00 80 42 00 00 84 42 C3 F5 24 42 7B 14 AA 41 3D 0A F7 3F FF 00";

    // 帧来源：设备对 C4 测量指令的回复
    private static byte[] MeasureReply(ColorimeterSampleKind kind) => Hex(kind == ColorimeterSampleKind.Standard ? StandardC4 : SampleC4);

    /// <summary>
    /// 设备回复按 DeviceCommunicationService.OnDataReceived 的路径处理：色差仪协议解析，
    /// 运行时帧处理器发出帧（即 ColorimeterFrameReceived）与型号。
    /// </summary>
    private sealed class Receiver
    {
        /// <summary>
        /// Each Receiver owns its adapter instance rather than using the registry's protocol.
        /// </summary>
        private readonly ColorimeterProtocolAdapter _protocol = new();
        private readonly ColorimeterRuntimeFrameHandler _handler;

        /// <summary>
        /// Frames and model names are collected as emitted; the model callback's second argument
        /// and the third callback are ignored here.
        /// </summary>
        public Receiver() => _handler = new ColorimeterRuntimeFrameHandler(Frames.Add, (model, _) => Models.Add(model), _ => { });

        public List<ColorimeterParsedFrame> Frames { get; } = new();
        public List<string> Models { get; } = new();

        /// <summary>
        /// Parse first, then hand both the parsed result and the raw reply to the handler.
        /// </summary>
        public void Receive(byte[] reply) => _handler.Handle(_protocol.Parse(reply), reply);
    }

    /// <summary>
    /// Builds one record as the view model would: color computed from the frame, the given
    /// comparison, fixed illuminant/observer and labels, and a name generated from the records so
    /// far.
    /// </summary>
    internal static ColorimeterMeasurementItem Record(
        List<ColorimeterMeasurementItem> records,
        ColorimeterMeasureFrame frame,
        ColorimeterColorDifference? difference)
    {
        var type = frame.SampleKind == ColorimeterSampleKind.Standard ? "standard" : "sample";
        var item = ColorimeterMeasurementRecordFactory.Build(
            frame,
            ColorimeterMeasurementRecordFactory.ComputeColor(frame),
            difference!,
            "dE*ab",
            "D65",
            "10°",
            "标准样",
            "未判定",
            "标准样",
            "样品",
            displayName: ColorimeterMeasurementNameGenerator.GenerateName(records, type)).Item;
        // Newest first; GenerateName sees the list in this order on its next call.
        records.Insert(0, item);
        return item;
    }

    [Fact]
    public void Standard_then_sample_give_records_with_lab_delta_e_verdict_and_next_names()
    {
        var receiver = new Receiver();
        receiver.Receive(MeasureReply(ColorimeterSampleKind.Standard));
        receiver.Receive(MeasureReply(ColorimeterSampleKind.Sample));
        // Cast throws if the handler emitted any other frame type.
        var frames = receiver.Frames.Cast<ColorimeterMeasureFrame>().ToList();
        Assert.Equal(2, frames.Count);
        var (standard, sample) = (frames[0], frames[1]);
        Assert.Equal(ColorimeterSampleKind.Standard, standard.SampleKind);
        var records = new List<ColorimeterMeasurementItem>();

        var standardItem = Record(records, standard, null);
        Assert.Equal(("STD_001", "standard", "标准样"), (standardItem.Name, standardItem.Type, standardItem.Status));
        Assert.Equal(52.949, standardItem.L, 3);
        Assert.Equal(77.809, standardItem.A, 3);
        Assert.Equal(65.851, standardItem.B, 3);

        var standardColor = ColorimeterMeasurementRecordFactory.ComputeColor(standard);
        var sampleColor = ColorimeterMeasurementRecordFactory.ComputeColor(sample);
        // ΔE76 of this pair is 2.856, within the 3.0 tolerance, so the status is PASS and the name
        // is SMP_001.
        var pass = Record(records, sample, ColorimetryCalculator.Compare(standardColor, sampleColor, 3.0, "dE*ab"));
        Assert.Equal(("SMP_001", "PASS"), (pass.Name, pass.Status));
        Assert.Equal(53.233, pass.L, 3);
        Assert.Equal(80.423, pass.A, 3);
        Assert.Equal(66.966, pass.B, 3);
        Assert.Equal(2.856, pass.DeltaE76, 3);
        Assert.Equal(new double[] { 40, 45, 50, 55, 60, 62, 64, 66 }, pass.Spectrum);
        Assert.Equal(("D65", "10°"), (pass.Illuminant, pass.Observer));

        // The same pair at tolerance 2.5: 2.856 exceeds it, so FAIL, and the name advances to
        // SMP_002 because SMP_001 is already in the list.
        var fail = Record(records, sample, ColorimetryCalculator.Compare(standardColor, sampleColor, 2.5, "dE*ab"));
        Assert.Equal(("SMP_002", "FAIL"), (fail.Name, fail.Status));

        // 用户改过名的最新样品决定后续命名
        fail.Name = "Panel_7";
        // The renamed latest sample keeps its prefix, and its number 7 becomes 008; standards
        // still count on from STD_001.
        Assert.Equal("Panel_008", ColorimeterMeasurementNameGenerator.GenerateName(records, "sample"));
        Assert.Equal("STD_002", ColorimeterMeasurementNameGenerator.GenerateName(records, "standard"));
    }

    [Fact]
    public void Device_info_publishes_the_model_name_of_its_product_type()
    {
        var received = new Receiver();
        // Device-info (C0) reply; the model comes from its product-type field.
        received.Receive(Hex("C0 01 00 00 00 00 00 05 01 05 00 02 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 2A 00 00 00 00 00 00 00 00 FF 00"));
        Assert.IsType<ColorimeterDeviceInfoFrame>(Assert.Single(received.Frames));
        Assert.Equal("BSL-20", Assert.Single(received.Models));
    }
}
