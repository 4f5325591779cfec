using System.Collections.Concurrent;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using DeviceStandIn;
using 光泽度Pro.Core.Messages;
using 光泽度Pro.Core.Products;
using 光泽度Pro.Core.Products.Colorimeter;
using 光泽度Pro.Core.Services;
using 光泽度Pro.ViewModel;

namespace 光泽度Pro.Tests.Devices;

/// <summary>
/// 经程序自己的设备层（探测 / 连接协调器 → 通信服务 → 串口传输 → 协议 → 帧处理 → 消息）对 socat 伪终端上的设备替身
/// 搜索、连接、测量和标准板定标。
/// </summary>
[Collection("设备协议")]
public class SerialDeviceTests
{
    /// <summary>
    /// One baud rate for every probe and connection.
    /// </summary>
    private const int BaudRate = 115200;

    [Theory]
    [InlineData("gloss", "SMN20/60/85", "SN12345678", ProductKind.Gloss)]
    [InlineData("reflectance", "SMN_R", "RF00000001", ProductKind.Reflectance)]
    [InlineData("colorimeter", "BSL-20", "CS00000001", ProductKind.Colorimeter)]
    [InlineData("transmittance", "TGL-VIU", "TG00000001", ProductKind.Transmittance)]
    public async Task Probe_identifies_product_with_model_and_serial(string product, string model, string serial, ProductKind kind)
    {
        await using var link = await DeviceLink.StartAsync(product, "--model", model, "--serial", serial);

        var result = await DeviceConnectionCoordinator.TryIdentifyAnyUsbDeviceAsync(link.ProgramPort, BaudRate, 800);

        Assert.NotNull(result);
        Assert.Equal((kind, model, serial), (result!.ProductKind, result.ModelName, result.SerialNumber));
    }

    [Fact]
    public async Task Probe_of_an_unanswered_port_yields_no_identity()
    {
        // No product, so nothing answers on the port.
        await using var link = await DeviceLink.StartAsync(null);

        // An unanswered probe yields null rather than throwing.
        Assert.Null(await DeviceConnectionCoordinator.TryIdentifyAnyUsbDeviceAsync(link.ProgramPort, BaudRate, 800));
    }

    [Theory]
    [InlineData("gloss", ProductKind.Gloss, "SMN20/60/85-SN12345678", "--model", "SMN20/60/85", "20=12.5", "60=93.5", "85=101.2")]
    [InlineData("reflectance", ProductKind.Reflectance, "SMN_R-SN12345678", "--model", "SMN_R", "R=93.5")]
    public async Task Gloss_family_connects_measures_at_60_and_disconnects(string product, ProductKind kind, string displayName, params string[] options)
    {
        // The serial is appended to each product's options, giving the display names listed above.
        await using var link = await DeviceLink.StartAsync(product, [.. options, "--serial", "SN12345678"]);
        using var inbox = new Inbox();
        using var coordinator = await ConnectAsync(link, kind, inbox, displayName);

        await coordinator.SendRawDataAsync(coordinator.BuildTriggerMeasurementCommand());
        var reading = await inbox.WaitFor<GlossDataMessage>(m => m.AngleDegrees == 60);
        Assert.Equal(93.5, reading.Gloss60);

        coordinator.Disconnect();
        Assert.False(coordinator.IsConnected);
        // After Disconnect, sending reports false instead of throwing.
        Assert.False(await coordinator.SendRawDataAsync(coordinator.BuildTriggerMeasurementCommand()));
    }

    [Fact]
    public async Task Transmittance_connect_reports_channels_and_measures_chosen_channel()
    {
        await using var link = await DeviceLink.StartAsync("transmittance", "--model", "TGL-VIU", "--serial", "TG00000001", "visible=92", "infrared=90.5");
        using var inbox = new Inbox();
        using var coordinator = await ConnectAsync(link, ProductKind.Transmittance, inbox, "TGL-VIU-TG00000001");

        // Channel info arrives after connecting, without any command.
        var info = await inbox.WaitFor<TransmittanceDeviceInfoMessage>(_ => true);
        Assert.Equal(new[] { "visible", "infrared" }, info.SupportedChannels);

        // The channel option selects which channel the trigger command measures.
        await coordinator.SendRawDataAsync(coordinator.BuildTriggerMeasurementCommand(new MeasureRequest { Options = { ["channel"] = "infrared" } }));
        var reading = await inbox.WaitFor<TransmittanceDataMessage>(_ => true);
        Assert.Equal(("infrared", 90.5, "Ok"), (reading.Channel, reading.Transmittance, reading.Status));
    }

    [Fact]
    public async Task Colorimeter_connect_then_standard_and_sample_measures_give_model_xyz_and_records()
    {
        await using var link = await DeviceLink.StartAsync("colorimeter", "--model", "BSL-20", "--serial", "CS00000001", "X=41.24", "Y=21.26", "Z=1.93");
        using var inbox = new Inbox();
        using var coordinator = await ConnectAsync(link, ProductKind.Colorimeter, inbox, "BSL-20");

        // The coordinator's colorimeter command is wrapped for the USB transport before sending.
        await coordinator.SendRawDataAsync(ColorimeterProtocol.WrapUsbCommand(coordinator.BuildColorimeterStandardMeasureCommand()));
        // Colorimeter frames reach the inbox through the ColorimeterFrameReceived event, not the
        // messenger.
        var standard = await inbox.WaitFor<ColorimeterMeasureFrame>(f => f.SampleKind == ColorimeterSampleKind.Standard);
        await coordinator.SendRawDataAsync(ColorimeterProtocol.WrapUsbCommand(coordinator.BuildColorimeterSampleMeasureCommand()));
        var frame = await inbox.WaitFor<ColorimeterMeasureFrame>(f => f.SampleKind == ColorimeterSampleKind.Sample);
        Assert.Equal((41.24, 21.26, 1.93), (Math.Round(frame.Xyz.X, 2), Math.Round(frame.Xyz.Y, 2), Math.Round(frame.Xyz.Z, 2)));

        // 记录：同一颜色对标准样 ΔE = 0，按容差判合格，名称接着标准样
        var records = new List<ColorimeterMeasurementItem>();
        // The standard is recorded first so the sample's name starts at SMP_001.
        Colorimeter.ColorimeterMeasurementTests.Record(records, standard, null);
        // Standard and sample come from the same configured XYZ, so ΔE00 is 0 and passes the 1.0
        // tolerance.
        var difference = ColorimetryCalculator.Compare(
            ColorimeterMeasurementRecordFactory.ComputeColor(standard), ColorimeterMeasurementRecordFactory.ComputeColor(frame), 1.0, "dE*00");
        var sample = Colorimeter.ColorimeterMeasurementTests.Record(records, frame, difference);
        Assert.Equal(("SMP_001", "PASS", 0.0), (sample.Name, sample.Status, sample.DeltaE00));
        Assert.Equal(53.233, sample.L, 3);
    }

    [Fact]
    public async Task Gloss_standard_tile_write_reads_back_and_calibrates()
    {
        await using var link = await DeviceLink.StartAsync("gloss", "--model", "SMN60", "--serial", "GL00000001", "--standard", "93.5", "60=93.5");
        using var inbox = new Inbox();
        using var coordinator = await ConnectAsync(link, ProductKind.Gloss, inbox, "SMN60-GL00000001");

        Assert.Equal(93.5, await coordinator.ReadGlossStandardValueAsync());
        var write = await coordinator.WriteGlossStandardValueAsync(88.8);
        Assert.True(write!.Success, write.ErrorMessage);
        // Reading back after the write confirms the device stored 88.8.
        Assert.Equal(88.8, await coordinator.ReadGlossStandardValueAsync());
        Assert.True(await coordinator.TriggerGlossStandardCalibrationAsync());
    }

    [Fact]
    public async Task Gloss_standard_tile_write_to_a_silent_device_times_out()
    {
        await using var link = await DeviceLink.StartAsync(null);
        using var coordinator = new DeviceConnectionCoordinator();
        // Connecting succeeds even though nothing answers, because only the port is opened.
        Assert.True(await coordinator.ConnectAsync(Usb(link), BaudRate, ProductKind.Gloss));

        var write = await coordinator.WriteGlossStandardValueAsync(50);

        // The write reads device parameters first; with no reply it returns the read-timeout
        // error.
        Assert.Equal((false, "读取设备参数超时"), (write!.Success, write.ErrorMessage));
    }

    /// <summary>
    /// The port path serves as both the transport id and its address.
    /// </summary>
    private static DeviceTransportDescriptor Usb(DeviceLink link)
        => new(DeviceTransportKind.UsbSerial, link.ProgramPort, link.ProgramPort, "USB 串口设备");

    private static async Task<DeviceConnectionCoordinator> ConnectAsync(DeviceLink link, ProductKind kind, Inbox inbox, string displayName)
    {
        var coordinator = new DeviceConnectionCoordinator();
        // Subscribed before connecting so frames sent during connection are not missed.
        coordinator.ColorimeterFrameReceived += inbox.Add;
        Assert.True(await coordinator.ConnectAsync(Usb(link), BaudRate, kind));
        // Waiting for identification ensures later commands go to an identified device.
        await inbox.WaitFor<DeviceIdentifiedMessage>(m => m.DisplayName == displayName);
        return coordinator;
    }

    /// <summary>
    /// 收下程序经 WeakReferenceMessenger 发布的设备消息和协调器事件。
    /// </summary>
    private sealed class Inbox : IDisposable
    {
        /// <summary>
        /// Messenger callbacks and frame events can arrive on other threads while WaitFor
        /// enumerates, hence a concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<object> _items = new();

        public Inbox()
        {
            // Registered with this instance as recipient; Dispose removes all of them.
            WeakReferenceMessenger.Default.Register<DeviceIdentifiedMessage>(this, (_, m) => Add(m));
            WeakReferenceMessenger.Default.Register<GlossDataMessage>(this, (_, m) => Add(m));
            WeakReferenceMessenger.Default.Register<TransmittanceDataMessage>(this, (_, m) => Add(m));
            WeakReferenceMessenger.Default.Register<TransmittanceDeviceInfoMessage>(this, (_, m) => Add(m));
        }

        public void Add(object item) => _items.Enqueue(item);

        public async Task<T> WaitFor<T>(Func<T, bool> match)
        {
            // Polls every 20 ms, about 250 checks over five seconds.
            for (var waited = 0; waited < 5000; waited += 20)
            {
                // Items are never removed, so the earliest match is returned and a repeated wait
                // can return the same item.
                var found = _items.OfType<T>().Where(match).ToArray();
                if (found.Length > 0)
                {
                    return found[0];
                }

                await Task.Delay(20);
            }

            // The timeout lists everything that did arrive, with display names for identification
            // messages.
            throw new TimeoutException($"未收到 {typeof(T).Name}；收到：{string.Join(", ", _items.Select(DescribeItem))}");
        }

        private static string DescribeItem(object item)
            => item is DeviceIdentifiedMessage identified ? $"DeviceIdentified({identified.DisplayName})" : item.GetType().Name;

        public void Dispose() => WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    /// <summary>
    /// socat 伪终端对：程序用 ProgramPort，另一端跑设备替身（product 为 null 时无人作答）。
    /// </summary>
    private sealed class DeviceLink : IAsyncDisposable
    {
        private readonly Process _socat;
        private readonly string _devicePort;
        private readonly CancellationTokenSource _stop = new();
        private Task _standIn = Task.CompletedTask;

        private DeviceLink(string basePath)
        {
            ProgramPort = basePath + "-pc";
            _devicePort = basePath + "-dev";
            // socat joins two raw, non-echoing pseudo-terminals and links them at these two paths.
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={ProgramPort} pty,raw,echo=0,link={_devicePort}");
        }

        public string ProgramPort { get; }

        public static async Task<DeviceLink> StartAsync(string? product, params string[] options)
        {
            // A short random suffix keeps concurrent links apart in the temp folder.
            var link = new DeviceLink(Path.Combine(Path.GetTempPath(), "daltarix-" + Guid.NewGuid().ToString("N")[..8]));
            // Waits up to five seconds for both links to exist before anything opens them.
            for (var waited = 0; !File.Exists(link.ProgramPort) || !File.Exists(link._devicePort); waited += 20)
            {
                Assert.True(waited < 5000, "socat 未建立伪终端对");
                await Task.Delay(20);
            }

            if (product != null)
            {
                link._standIn = StandInDevice.RunAsync([link._devicePort, product, .. options], link._stop.Token);
            }

            return link;
        }

        public async ValueTask DisposeAsync()
        {
            _stop.Cancel();
            await _standIn;
            _socat.Kill();
            await _socat.WaitForExitAsync();
            // File.Delete does nothing if a link is already gone.
            File.Delete(ProgramPort);
            File.Delete(_devicePort);
        }
    }
}
