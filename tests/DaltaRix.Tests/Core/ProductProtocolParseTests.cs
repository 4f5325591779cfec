/*
 * Feeds hex frames to each product kind's protocol from the registry and checks the output. It
 * covers gloss identity and angle readings, colorimeter measurement frames and stray-byte
 * skipping, and transmittance readings. It also covers dropping frames whose checksum or CRC does
 * not match.
 */
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Core.Products.Gloss;
using 光泽度Pro.Core.Products.Transmittance;
using static 光泽度Pro.Tests.TestBytes;

namespace 光泽度Pro.Tests.Core;

// 与设备测试共用注册表里的协议实例，不并行
[Collection("设备协议")]
public class ProductProtocolParseTests
{
    /// <summary>
    /// Reset clears anything an earlier case left in the shared protocol, so only these bytes are
    /// parsed.
    /// </summary>
    private static ProductParseResult Parse(ProductKind kind, string hex)
    {
        var protocol = ProductAdapterRegistry.Get(kind).Protocol;
        protocol.Reset();
        return protocol.Parse(Hex(hex));
    }

    [Fact]
    public void Gloss_V3_identity_and_reading_per_angle()
    {
        var identity = Parse(ProductKind.Gloss,
            "AA 55 31 1F 00 00 00 00 00 1F 53 4E 31 32 33 34 35 36 37 38 53 4D 4E 32 30 2F 36 30 2F 38 35 00 00 00 00 34");
        // The identity frame yields model and serial; the display name joins them with a hyphen.
        Assert.NotNull(identity.DeviceIdentity);
        Assert.Equal(ProductKind.Gloss, identity.DeviceIdentity!.ProductKind);
        Assert.Equal("SMN20/60/85", identity.DeviceIdentity.ModelName);
        Assert.Equal("SN12345678", identity.DeviceIdentity.SerialNumber);
        Assert.Equal("SMN20/60/85-SN12345678", identity.DeviceIdentity.ToDeviceIdentifiedMessage().DisplayName);

        // Reading frame: the 60° value is published under "gloss60" as a string.
        var reading = Parse(ProductKind.Gloss, "AA 55 01 07 01 23 03 E8 00 00 01 17");
        var frame = Assert.Single(reading.Frames);
        Assert.Equal("100", frame.Properties["gloss60"]);
        Assert.Equal("60", frame.Properties["angleDegrees"]);
    }

    [Fact]
    public void Gloss_frame_with_bad_checksum_is_not_accepted()
    {
        // Same bytes as the valid reading except the final checksum byte, so no frame is produced.
        var result = Parse(ProductKind.Gloss, "AA 55 01 07 01 23 03 E8 00 00 01 18");
        Assert.Empty(result.Frames);
    }

    [Fact]
    public void Gloss_QT_reply_with_bad_crc_is_skipped_for_the_next_frame()
    {
        // Byte 3 is changed after the frame is built, so its CRC no longer matches.
        var corrupted = GlossQtStandardValueProtocol.BuildFrame(0xD1, 0x01, totalLength: 0x0B);
        corrupted[3] = 0x06;
        var valid = GlossQtStandardValueProtocol.BuildFrame(0xD0, 0x01, [0, 1]);

        // The corrupted frame is dropped and the parser still finds the valid frame that follows
        // it in the same buffer.
        var frame = Assert.Single(new GlossQtFrameStreamParser().Feed([.. corrupted, .. valid]));
        Assert.Equal(0xD0, frame.Command);
        Assert.True(frame.CrcValid);
    }

    [Fact]
    public void Colorimeter_C4_sample_gives_xyz_and_sample_kind()
    {
        // Same reply as SampleC4 in the colorimeter measurement cases.
        var result = Parse(ProductKind.Colorimeter,
            "C4 02 00 29 00 00 00 00 20 42 00 00 34 42 00 00 48 42 00 00 5C 42 00 00 70 42 00 00 78 42 00 00 80 42 00 00 84 42 C3 F5 24 42 7B 14 AA 41 3D 0A F7 3F FF 00");
        var frame = Assert.IsType<ColorimeterMeasureFrame>(Assert.Single(result.Frames).NativeFrame);
        Assert.Equal(ColorimeterSampleKind.Sample, frame.SampleKind);
        Assert.Equal(41.24, frame.Xyz.X, 2);
        Assert.Equal(21.26, frame.Xyz.Y, 2);
        Assert.Equal(1.93, frame.Xyz.Z, 2);
        Assert.Equal(1, frame.Light.ObserverCode);
    }

    [Fact]
    public void Colorimeter_stray_command_byte_before_a_frame_is_skipped()
    {
        // A lone C0 byte precedes a full C4 frame; the parser skips it and still decodes the
        // frame.
        var result = Parse(ProductKind.Colorimeter,
            "C0 C4 02 00 29 00 00 00 00 20 42 00 00 34 42 00 00 48 42 00 00 5C 42 00 00 70 42 00 00 78 42 00 00 80 42 00 00 84 42 C3 F5 24 42 7B 14 AA 41 3D 0A F7 3F FF 00");
        var frame = Assert.IsType<ColorimeterMeasureFrame>(Assert.Single(result.Frames).NativeFrame);
        Assert.Equal(41.24, frame.Xyz.X, 2);
    }

    [Fact]
    public void Transmittance_legacy_statistics_reply_in_two_reads_gives_one_reading()
    {
        // No Reset between the two reads, so the bytes held from the first Parse are completed by
        // the second.
        var protocol = ProductAdapterRegistry.Get(ProductKind.Transmittance).Protocol;
        protocol.Reset();
        Assert.Empty(protocol.Parse(Hex("D3 91 01 03 03 00 00 00 03 84 00 00")).Frames);
        var measurement = Assert.IsType<TglMeasurement>(Assert.Single(protocol.Parse(Hex("C4")).Frames).NativeFrame);
        Assert.Equal(90.0, measurement.Transmittance, 3);
    }

    [Fact]
    public void Transmittance_sample_gives_channel_and_percentage()
    {
        var result = Parse(ProductKind.Transmittance, "55 02 0A 10 00 01 FA 3E B0 42 00 00 B5 42 7B B1");
        var measurement = Assert.IsType<TglMeasurement>(Assert.Single(result.Frames).NativeFrame);
        Assert.Equal("infrared", measurement.Channel);
        Assert.Equal(90.5, measurement.Transmittance, 3);
        Assert.Equal(TglFrameStatus.Ok, measurement.Status);
    }

    [Fact]
    public void Transmittance_frame_with_bad_crc_is_not_accepted()
    {
        // The valid frame above with only the last CRC byte changed.
        var result = Parse(ProductKind.Transmittance, "55 02 0A 10 00 01 FA 3E B0 42 00 00 B5 42 7B B2");
        Assert.Empty(result.Frames);
    }
}
