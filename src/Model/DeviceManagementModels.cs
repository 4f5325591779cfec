/*
 * Data shapes for device binding and remote gateway traffic. A binding request describes a device
 * to bind, and BoundDevice is the bound record with its role and online state. RemoteGatewayDevice
 * describes what a gateway announces, and remote commands travel in as RemoteDeviceCommand and
 * come back as RemoteDeviceCommandResult. Only BoundDevice adds display logic, through computed
 * properties marked JsonIgnore so that they stay out of serialized JSON.
 */
using System;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace 光泽度Pro.Model
{
    public sealed class DeviceBindingRequest
    {
        public string DeviceId { get; set; } = "";
        public string ProductKind { get; set; } = "";
        public string ModelName { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string StableIdentifier { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        public string Alias { get; set; } = "";
        public string TransportKind { get; set; } = "";
        public string TransportId { get; set; } = "";
    }

    public sealed class BoundDevice
    {
        public string DeviceId { get; set; } = "";
        public string Alias { get; set; } = "";
        public string ProductKind { get; set; } = "";
        public string ModelName { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        public string GatewayType { get; set; } = "";
        public string GatewayId { get; set; } = "";
        public string TransportKind { get; set; } = "";
        public string TransportId { get; set; } = "";
        public DeviceBindingRole Role { get; set; }
        public BoundDeviceOnlineStatus OnlineStatus { get; set; }
        /// <summary>
        /// Null means no last-seen time is known, and StatusText then shows the plain offline text.
        /// </summary>
        public DateTime? LastSeenAt { get; set; }

        /// <summary>
        /// JsonIgnore here and on the properties below keeps derived values out of JSON; they are
        /// recomputed from the stored fields on each read.
        /// </summary>
        [JsonIgnore]
        public bool IsOnline => OnlineStatus == BoundDeviceOnlineStatus.Online;

        [JsonIgnore]
        public string DisplayName =>
            !string.IsNullOrWhiteSpace(Alias) ? Alias :
            !string.IsNullOrWhiteSpace(ModelName) && !string.IsNullOrWhiteSpace(SerialNumber) ? $"{ModelName} / {SerialNumber}" :
            !string.IsNullOrWhiteSpace(ModelName) ? ModelName :
            DeviceId;

        [JsonIgnore]
        public string StatusText => OnlineStatus switch
        {
            BoundDeviceOnlineStatus.Online => "在线",
            BoundDeviceOnlineStatus.Offline => LastSeenAt.HasValue ? $"离线，最后在线 {LastSeenAt.Value:yyyy-MM-dd HH:mm}" : "离线",
            _ => "状态未知",
        };

        [JsonIgnore]
        public string RoleText => Role switch
        {
            DeviceBindingRole.Owner => "owner",
            DeviceBindingRole.Operator => "operator",
            DeviceBindingRole.Viewer => "viewer",
            _ => "none",
        };
    }

    /// <summary>
    /// 远程网关上线时公布的本机设备。
    /// </summary>
    public sealed class RemoteGatewayDevice
    {
        public string DeviceId { get; set; } = "";
        public string ProductKind { get; set; } = "";
        public string ModelName { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string TransportKind { get; set; } = "";
        public string TransportId { get; set; } = "";
    }

    /// <summary>
    /// 远程客户端经云端转发给网关的命令（ping、read_device_info、measure_standard、measure_sample 等）。
    /// </summary>
    public sealed class RemoteDeviceCommand
    {
        public string RequestId { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string Command { get; set; } = "";
    }

    public sealed class RemoteDeviceCommandResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// RequestId and DeviceId are set from the factory arguments, so a reply names the command
        /// and the device it answers.
        /// </summary>
        public string RequestId { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string Message { get; set; } = "";
        /// <summary>
        /// Initialized to an empty object, so a result built without a factory still has a non-null
        /// Payload.
        /// </summary>
        public JsonObject Payload { get; set; } = new JsonObject();

        /// <summary>
        /// A null payload becomes a fresh empty JsonObject, so receivers can read Payload without a
        /// null check.
        /// </summary>
        public static RemoteDeviceCommandResult Ok(string requestId, string deviceId, JsonObject? payload = null, string message = "")
            => new()
            {
                RequestId = requestId,
                DeviceId = deviceId,
                Success = true,
                Message = message,
                Payload = payload ?? new JsonObject(),
            };

        /// <summary>
        /// Pairs Success false with an empty payload; the reason travels only in Message.
        /// </summary>
        public static RemoteDeviceCommandResult Fail(string requestId, string deviceId, string message)
            => new()
            {
                RequestId = requestId,
                DeviceId = deviceId,
                Success = false,
                Message = message,
                Payload = new JsonObject(),
            };
    }
}
