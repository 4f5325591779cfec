/*
 * Exercises InputBridgeViewModel over a real InputBridgeService and a history store in a
 * per-instance temp folder, with the foreground window fixed. Each case applies enabled settings,
 * sends a context with fixed measurement data, and checks the output through a CSV file, an
 * HttpListener or a TcpListener, along with the recorded history. Other cases check the blocking
 * of duplicates, failed results and unknown channels, and the round trip of settings and profiles
 * through product settings.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using 光泽度Pro.Core.InputBridge.Models;
using 光泽度Pro.Core.InputBridge.Services;
using 光泽度Pro.Core.Qc;
using 光泽度Pro.ViewModel.InputBridge;

namespace 光泽度Pro.Tests.InputBridge;

public sealed class InputBridgeServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per case, so each gets its own folder, deleted recursively in
    /// Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("input-bridge-").FullName;
    private readonly InputBridgeViewModel _viewModel;

    public InputBridgeServiceTests()
    {
        var store = new InputBridgeHistoryStore(Path.Combine(_folder, "history.json"));
        // A fixed window so results do not depend on what is in the foreground.
        var foreground = new FixedForegroundWindow();
        _viewModel = new InputBridgeViewModel(new InputBridgeService(store, foreground), store, foreground);
    }

    public void Dispose() => Directory.Delete(_folder, true);

    private sealed class FixedForegroundWindow : IForegroundWindowService
    {
        public ForegroundWindowInfo GetForegroundWindowInfo() => new("记事本", "notepad");
    }

    private static InputBridgeContext Context(string id = "m1", string result = "OK")
    {
        var context = new InputBridgeContext { MeasurementId = id, SampleId = "SMP_01", TargetValue = "12.3", Unit = "GU", Result = result };
        context.Variables["sample_id"] = "SMP_01";
        // FormatNumber(12.345, 1) gives "12.3", the value expected in every output below.
        context.Variables["value"] = InputBridgeContext.FormatNumber(12.345, 1);
        context.Variables["unit"] = "GU";
        return context;
    }

    private void Apply(Action<InputBridgeSettingsData> change)
    {
        // Starts from enabled settings; the change may override any field.
        var settings = new InputBridgeSettingsData { Enabled = true };
        change(settings);
        _viewModel.ApplySettings(settings);
    }

    [Fact]
    public void Preview_expands_variables_and_keys()
    {
        Apply(s => s.OutputTemplate = "{sample_id}{TAB}{value}{unit}{TAB}{remark}{ENTER}");
        _viewModel.RefreshPreview(Context());
        // {TAB} becomes a tab and {ENTER} becomes CRLF; {remark}, having no variable, stays
        // literal.
        Assert.Equal("SMP_01\t12.3GU\t{remark}\r\n", _viewModel.PreviewText);
    }

    [Fact]
    public async Task Csv_channel_writes_the_row_and_history_records_it()
    {
        var file = Path.Combine(_folder, "out.csv");
        Apply(s => { s.OutputChannel = "csv"; s.CsvFilePath = file; s.OutputTemplate = "{sample_id}{TAB}{value}"; });

        var result = await _viewModel.SendAsync(Context());

        Assert.True(result.Success, result.Message);
        var lines = File.ReadAllLines(file);
        // The header row may start with a byte-order mark, so it is trimmed before comparing.
        Assert.Equal("时间,输出内容", lines[0].TrimStart('\uFEFF'));
        // Each row is a timestamp, a comma, then the rendered content.
        Assert.EndsWith(",SMP_01\t12.3", lines[1]);
        var record = Assert.Single(_viewModel.LoadHistory());
        Assert.True(record.Success);
        Assert.Equal("m1", record.MeasurementId);
        Assert.Equal("SMP_01\t12.3", record.Content);
    }

    [Fact]
    public void Unreadable_history_file_is_not_overwritten_by_the_next_record()
    {
        var path = Path.Combine(_folder, "broken-history.json");
        // Truncated JSON the store cannot parse.
        File.WriteAllText(path, "[ { \"Channel\": ");

        new InputBridgeHistoryStore(path).Append(new InputBridgeOutputRecord { Channel = "csv" });

        // The append leaves the unreadable file as it was.
        Assert.Equal("[ { \"Channel\": ", File.ReadAllText(path));
    }

    [Fact]
    public async Task Http_channel_sends_body_template_with_method_headers_and_content_type()
    {
        // HttpListener needs a concrete port, so one is found by briefly binding port 0.
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/qc/");
        listener.Start();
        Apply(s =>
        {
            s.OutputChannel = "http-api";
            s.HttpUrl = $"http://127.0.0.1:{port}/qc/";
            s.HttpMethod = "PUT";
            // The line without a colon is dropped, while X-Line is still sent.
            s.HttpHeaders = "X-Line: A1\nbad line";
            s.HttpBodyTemplate = "{\"value\":\"{value}\"}";
        });

        // The send is started before accepting, since it only completes after the listener
        // answers.
        var sending = _viewModel.SendAsync(Context());
        var exchange = await listener.GetContextAsync();
        var request = exchange.Request;
        var body = await new StreamReader(request.InputStream).ReadToEndAsync();
        var method = request.HttpMethod;
        var header = request.Headers["X-Line"];
        var contentType = request.ContentType;
        // Closing the response lets the pending send finish.
        exchange.Response.Close();
        var result = await sending;

        Assert.Equal("{\"value\":\"12.3\"}", body);
        Assert.Equal("PUT", method);
        Assert.Equal("A1", header);
        Assert.StartsWith("application/json", contentType);
        Assert.True(result.Success, result.Message);
        Assert.Equal("http-api", Assert.Single(_viewModel.LoadHistory()).Channel);
    }

    [Fact]
    public async Task Tcp_channel_sends_payload_with_newline()
    {
        // Port 0 lets the OS pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Apply(s =>
        {
            s.OutputChannel = "tcp";
            s.TcpHost = "127.0.0.1";
            s.TcpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            s.TcpPayloadTemplate = "{sample_id},{value}";
        });

        var sending = _viewModel.SendAsync(Context());
        using var client = await listener.AcceptTcpClientAsync();
        // Reading to end returns once the client closes the connection after sending.
        var received = await new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEndAsync();
        var result = await sending;
        listener.Stop();

        Assert.Equal("SMP_01,12.3\r\n", received);
        Assert.True(result.Success, result.Message);
        Assert.True(Assert.Single(_viewModel.LoadHistory()).Success);
    }

    [Fact]
    public async Task Duplicates_failed_results_and_unknown_channels_are_not_sent()
    {
        Apply(s => { s.OutputChannel = "csv"; s.CsvFilePath = Path.Combine(_folder, "out.csv"); s.OnlyPass = true; });
        Assert.True((await _viewModel.SendAsync(Context())).Success);
        // Same measurement id m1 as the last send, so it is blocked as a duplicate.
        var duplicate = await _viewModel.SendAsync(Context());
        Assert.True(duplicate.Blocked);
        // allowDuplicate bypasses the check and writes a second row.
        Assert.True((await _viewModel.SendAsync(Context(), allowDuplicate: true)).Success);

        // OnlyPass blocks a result other than OK.
        var failed = await _viewModel.SendAsync(Context("m2", "NG"));
        Assert.True(failed.Blocked);

        _viewModel.OutputChannel = "fax";
        var unknown = await _viewModel.SendAsync(Context("m3"));
        // An unknown channel fails without being marked blocked.
        Assert.False(unknown.Success || unknown.Blocked);
        Assert.Equal("不支持的输出方式：fax", unknown.Message);
        // Two rows were written (the first send and the allowed duplicate), not counting the
        // header.
        Assert.Equal(2, File.ReadAllLines(Path.Combine(_folder, "out.csv")).Length - 1);
    }

    [Fact]
    public void Settings_and_profiles_survive_the_project_settings()
    {
        Apply(s => { s.OutputChannel = "tcp"; s.TcpPort = 9200; s.OnlyPass = true; s.CsvFilePath = "a.csv"; });
        _viewModel.ProfileName = "产线A";
        _viewModel.SaveCurrentAsProfile();
        var project = new ProductSettingsData();

        InputBridgeSettingsMapper.ApplyToProductSettings(_viewModel.CreateSettingsSnapshot(), project);
        var restored = InputBridgeSettingsMapper.FromProductSettings(project);

        // SendHotkey was never set, so F8 comes back through the mapping.
        Assert.Equal(("tcp", 9200, true, "a.csv", "F8"), (restored.OutputChannel, restored.TcpPort, restored.OnlyPass, restored.CsvFilePath, restored.SendHotkey));
        Assert.Equal("tcp", restored.Profiles.Single(p => p.Name == "产线A").OutputChannel);
    }

    private static int FreePort()
    {
        // Port 0 is bound only to read the assigned number, then released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
