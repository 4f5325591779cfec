using 光泽度Pro.Model;
using 光泽度Pro.Service;

namespace 光泽度Pro.Tests.Cloud;

[Collection("Cloud")]
public class DeviceBindingServiceTests(CloudStandInFixture cloud)
{
    [Fact]
    public async Task Device_bound_twice_is_one_device_in_my_devices()
    {
        var session = await cloud.SignInAsync("devices@lab.test");
        var service = new DeviceBindingService(LanritiaCloudEndpointConfig.Load().ApiBaseUrl);

        for (var bind = 0; bind < 2; bind++)
        {
            var request = DeviceBindingService.CreateBindingRequest("gloss", "GM-268", "SN-0042", "UsbSerial", "COM3", "GM-268");
            var bound = await service.BindDeviceAsync(session, request);
            Assert.True(bound.IsSuccess, bound.Message);
        }

        var mine = await service.GetMyDevicesAsync(session);
        Assert.True(mine.IsSuccess, mine.Message);
        var device = Assert.Single(mine.Value!);
        // The expected DeviceId joins "gloss" and the serial "SN-0042" lower-cased. A second bind
        // with the same serial must therefore reuse that id rather than add a second row.
        Assert.Equal(("gloss:sn-0042", "GM-268", DeviceBindingRole.Owner), (device.DeviceId, device.ModelName, device.Role));
    }
}
