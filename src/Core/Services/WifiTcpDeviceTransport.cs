/*
 * Connects to a device over TCP and exposes it as a device transport. The endpoint string is
 * parsed once at construction, ConnectAsync opens the socket with a three-second limit and starts
 * a background read loop, and SendAsync writes and flushes whole buffers to the current stream.
 * Client, stream and read cancellation are swapped in and out together under one lock, and
 * teardown disposes them outside it. Both an explicit Disconnect and a read loop that ends on its
 * own go through DisconnectCore, which raises the disconnected event only when there was something
 * to close.
 */
using System.IO;
using System.Net.Sockets;

namespace 光泽度Pro.Core.Services;

public sealed class WifiTcpDeviceTransport : IDeviceTransport
{
    private const int DefaultPort = 3333;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    private readonly string _host;
    private readonly int _port;
    private readonly string _displayName;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private CancellationTokenSource? _readCts;
    private Task? _readTask;
    private readonly object _lockObject = new();

    public WifiTcpDeviceTransport(string endpoint, string? displayName)
    {
        (_host, _port) = ParseEndpoint(endpoint);
        _displayName = string.IsNullOrWhiteSpace(displayName) ? $"WiFi {_host}:{_port}" : displayName;
    }

    public event Action<byte[]>? DataReceived;
    public event Action<bool>? ConnectionStatusChanged;
    public event Action<string>? ErrorOccurred;

    public DeviceTransportKind Kind => DeviceTransportKind.Wifi;
    public string Id => $"{_host}:{_port}";
    public string DisplayName => _displayName;
    public bool IsConnected => _client?.Connected == true && _stream != null;

    public async Task<bool> ConnectAsync()
    {
        try
        {
            DisconnectCore(raiseEvent: false);
            var client = new TcpClient { NoDelay = true };
            // When the limit passes, WaitAsync throws an OperationCanceledException, which the
            // catch below reports as a timeout. The client is disposed here before rethrowing
            // because it was never stored.
            using var timeoutCts = new CancellationTokenSource(ConnectTimeout);
            try
            {
                await client.ConnectAsync(_host, _port).WaitAsync(timeoutCts.Token);
            }
            catch
            {
                client.Dispose();
                throw;
            }
            var stream = client.GetStream();
            var readCts = new CancellationTokenSource();

            lock (_lockObject)
            {
                _client = client;
                _stream = stream;
                _readCts = readCts;
                _readTask = Task.Run(() => ReadLoopAsync(stream, readCts.Token));
            }

            ConnectionStatusChanged?.Invoke(true);
            return true;
        }
        catch (OperationCanceledException)
        {
            ErrorOccurred?.Invoke($"WiFi connection timed out: {_host}:{_port}");
            ConnectionStatusChanged?.Invoke(false);
            return false;
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke("WiFi connection failed: " + ex.Message);
            ConnectionStatusChanged?.Invoke(false);
            return false;
        }
    }

    public async Task<bool> SendAsync(byte[] data)
    {
        if (data.Length == 0)
        {
            return false;
        }

        NetworkStream? stream;
        // Only the stream reference is read under the lock; the write runs outside it, so a
        // disconnect at the same moment can dispose the stream mid-write and land in the catch.
        lock (_lockObject)
        {
            stream = _stream;
        }

        if (stream == null)
        {
            return false;
        }

        try
        {
            await stream.WriteAsync(data.AsMemory(0, data.Length));
            await stream.FlushAsync();
            return true;
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke("WiFi send failed: " + ex.Message);
            return false;
        }
    }

    public void Disconnect()
    {
        DisconnectCore(raiseEvent: true);
    }

    private async Task ReadLoopAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        // One buffer is reused for every read, so each chunk is copied into a fresh array before
        // DataReceived runs on this loop's thread.
        var buffer = new byte[4096];
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var length = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                // A zero-byte read means the remote side closed the connection, which ends the
                // loop and triggers the teardown in finally.
                if (length <= 0)
                {
                    break;
                }

                var data = new byte[length];
                Array.Copy(buffer, data, length);
                DataReceived?.Invoke(data);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException ex) when (!cancellationToken.IsCancellationRequested)
        {
            ErrorOccurred?.Invoke("WiFi receive failed: " + ex.Message);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            ErrorOccurred?.Invoke("WiFi receive failed: " + ex.Message);
        }
        finally
        {
            bool isCurrent;
            lock (_lockObject)
            {
                // Only a loop whose stream is still current tears down. After Disconnect or a
                // reconnect the field has already been cleared or replaced, so a stale loop
                // neither closes the new connection nor raises a second event.
                isCurrent = ReferenceEquals(_stream, stream);
            }

            if (isCurrent)
            {
                DisconnectCore(raiseEvent: true);
            }
        }
    }

    private void DisconnectCore(bool raiseEvent)
    {
        TcpClient? client;
        NetworkStream? stream;
        CancellationTokenSource? readCts;
        bool wasConnected;

        lock (_lockObject)
        {
            // Fields are cleared under the lock so later callers see no connection at once, and
            // wasConnected keeps a repeated DisconnectCore from raising another disconnected
            // event.
            wasConnected = _client != null || _stream != null;
            client = _client;
            stream = _stream;
            readCts = _readCts;
            _client = null;
            _stream = null;
            _readCts = null;
            _readTask = null;
        }

        try
        {
            readCts?.Cancel();
            stream?.Dispose();
            client?.Close();
            client?.Dispose();
            readCts?.Dispose();
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke("WiFi disconnect failed: " + ex.Message);
        }

        if (raiseEvent && wasConnected)
        {
            ConnectionStatusChanged?.Invoke(false);
        }
    }

    private static (string host, int port) ParseEndpoint(string endpoint)
    {
        var value = endpoint.Trim();
        if (value.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
        {
            value = value["tcp://".Length..];
        }

        int port = DefaultPort;
        var colonIndex = value.LastIndexOf(':');
        if (colonIndex > 0 && int.TryParse(value[(colonIndex + 1)..], out var parsedPort))
        {
            port = parsedPort;
            value = value[..colonIndex];
        }

        // An empty host falls back to a fixed address.
        if (string.IsNullOrWhiteSpace(value))
        {
            value = "192.168.3.188";
        }

        return (value, port);
    }

    public void Dispose()
    {
        Disconnect();
    }
}
