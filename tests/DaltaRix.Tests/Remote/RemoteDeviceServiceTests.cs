/*
 * Checks the remote-device path end to end against the shared cloud fixture. A gateway service
 * registers a device and answers commands through the local Handle delegate. A client service
 * aimed at the same device sends commands over the device WebSocket URL, and the results travel
 * back from that handler. ConnectAsync signs in and connects the gateway before the client,
 * because a client targeting a device that no gateway holds is refused. The "Cloud" collection
 * makes these tests share the fixture and run one after another.
 */
using System.Text.Json.Nodes;
using 光泽度Pro.Model;
using 光泽度Pro.Service;
using 光泽度Pro.Tests.Cloud;

namespace 光泽度Pro.Tests.Remote;

[Collection("Cloud")]
public class RemoteDeviceServiceTests(CloudStandInFixture cloud)
{
    /// <summary>
    /// Reloaded on each access, so every gateway and client here resolves the same device WebSocket
    /// URL.
    /// </summary>
    private static string Url => LanritiaCloudEndpointConfig.Load().ResolveDeviceWebSocketUrl();

    // 与 MainViewModel.HandleRemoteGatewayCommandAsync 同形：认识的命令回测量结果，其余 Fail
    private static Task<RemoteDeviceCommandResult> Handle(RemoteDeviceCommand command) => Task.FromResult(command.Command == "measure_sample"
        ? RemoteDeviceCommandResult.Ok(command.RequestId, command.DeviceId, new JsonObject { ["measurementKind"] = "gloss", ["angle60"] = 88.5 })
        : RemoteDeviceCommandResult.Fail(command.RequestId, command.DeviceId, $"Unsupported command: {command.Command}"));

    /// <summary>
    /// Returns connected services for one user, with either ConnectAsync returning false failing
    /// the test here; callers disconnect what they need.
    /// </summary>
    private async Task<(UserSession Session, RemoteDeviceGatewayService Gateway, RemoteDeviceClientService Client, DeviceBindingRequest Device)> ConnectAsync(string email)
    {
        var session = await cloud.SignInAsync(email);
        // The DeviceId from this binding request ties the gateway's registered device to the
        // client's target.
        var device = DeviceBindingService.CreateBindingRequest("gloss", "GM-268", email, "UsbSerial", "COM3");
        var gateway = new RemoteDeviceGatewayService(Handle);
        Assert.True(await gateway.ConnectAsync(session, [new RemoteGatewayDevice { DeviceId = device.DeviceId, ProductKind = "gloss" }], Url));
        var client = new RemoteDeviceClientService();
        Assert.True(await client.ConnectAsync(session, new BoundDevice { DeviceId = device.DeviceId }, Url));
        return (session, gateway, client, device);
    }

    [Fact]
    public async Task Command_reaches_the_gateway_handler_and_its_answer_comes_back()
    {
        var (session, gateway, client, device) = await ConnectAsync("remote@lab.test");
        var devices = new DeviceBindingService(LanritiaCloudEndpointConfig.Load().ApiBaseUrl);
        // With the gateway already connected, binding makes the single listed device report as
        // online.
        await devices.BindDeviceAsync(session, device);
        Assert.True(Assert.Single((await devices.GetMyDevicesAsync(session)).Value!).IsOnline);

        var measured = await client.SendCommandAsync("measure_sample");
        // An unknown command still yields a result, carrying the Fail message built in Handle,
        // rather than throwing.
        var refused = await client.SendCommandAsync("self_destruct");

        Assert.True(measured.Success, measured.Message);
        // Payload is the JsonObject from Handle's Ok branch, so angle60 round-trips as 88.5.
        Assert.Equal(88.5, measured.Payload["angle60"]!.GetValue<double>());
        Assert.False(refused.Success);
        Assert.Equal("Unsupported command: self_destruct", refused.Message);
        await client.DisconnectAsync();
        await gateway.DisconnectAsync();
    }

    [Fact]
    public async Task Client_is_refused_a_device_no_gateway_holds()
    {
        // No gateway is connected for this user, so nothing holds the device below.
        var session = await cloud.SignInAsync("nobody@lab.test");
        var client = new RemoteDeviceClientService();
        string? error = null;
        // The refusal reason arrives only through ErrorOccurred, so it is captured here.
        client.ErrorOccurred += message => error = message;

        Assert.False(await client.ConnectAsync(session, new BoundDevice { DeviceId = "gloss:nobody" }, Url));
        Assert.False(client.IsConnected);
        // The error text reports the device as not online.
        Assert.Contains("不在线", error);
    }

    [Fact]
    public async Task Disconnecting_the_gateway_tells_the_client()
    {
        var (_, gateway, client, _) = await ConnectAsync("dropped@lab.test");
        // The gateway drop reaches the client asynchronously, so the test awaits the first
        // ErrorOccurred message; TrySetResult ignores any later ones.
        var told = new TaskCompletionSource<string>();
        client.ErrorOccurred += message => told.TrySetResult(message);

        await gateway.DisconnectAsync();

        // The five-second limit fails the test instead of hanging if the client is never told.
        Assert.Equal("远程网关已断开", await told.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.False(client.IsConnected);
        // Once disconnected, sending returns a failed result instead of throwing.
        Assert.False((await client.SendCommandAsync("measure_sample")).Success);
    }
}
