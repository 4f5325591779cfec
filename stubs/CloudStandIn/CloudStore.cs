// 云端替身的内存数据：用户、待用验证码、访问令牌、微信绑定二维码、绑定设备、上传的质检记录和远程设备转发。
// 调用方先锁住 CloudStore 实例再读写。
using System.Text.Json.Nodes;

namespace CloudStandIn;

public sealed class CloudStore
{
    public Dictionary<string, CloudUser> Users { get; } = new();
    public Dictionary<string, string> Codes { get; } = new();
    public Dictionary<string, CloudUser> Tokens { get; } = new();
    public Dictionary<string, BindTicket> BindTickets { get; } = new();
    public DeviceRelay Relay { get; } = new();

    /// <summary>验证码正确则用掉它。</summary>
    public bool TakeCode(string? email, string? code)
    {
        var key = CloudServer.Key(email);
        if (string.IsNullOrWhiteSpace(code) || !Codes.TryGetValue(key, out var expected) || expected != code.Trim())
            return false;
        Codes.Remove(key);
        return true;
    }

    public CloudUser GetOrCreateUser(string email)
    {
        var key = CloudServer.Key(email);
        if (!Users.TryGetValue(key, out var user))
        {
            user = new CloudUser($"u{Users.Count + 1}", key) { Nickname = key.Split('@')[0] };
            Users[key] = user;
        }
        return user;
    }

    public JsonObject IssueSession(CloudUser user)
    {
        var token = Guid.NewGuid().ToString("N");
        Tokens[token] = user;
        return new JsonObject
        {
            ["access_token"] = token,
            ["refresh_token"] = Guid.NewGuid().ToString("N"),
            ["expires_in"] = 7200,
            ["user"] = user.ToJson()
        };
    }

    public CloudUser? UserOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && Tokens.TryGetValue(header[7..].Trim(), out var user)
            ? user
            : null;
    }

    public JsonObject DeviceJson(CloudServer.DeviceBody device) => new()
    {
        ["deviceId"] = device.DeviceId,
        ["alias"] = device.Alias,
        ["productKind"] = device.ProductKind,
        ["modelName"] = device.ModelName,
        ["serialNumber"] = device.SerialNumber,
        ["firmwareVersion"] = device.FirmwareVersion,
        ["role"] = "owner",
        ["online"] = Relay.IsOnline(device.DeviceId),
        ["transportKind"] = device.TransportKind,
        ["transportId"] = device.TransportId
    };
}

public sealed class CloudUser(string id, string email)
{
    public string Id { get; } = id;
    public string Email { get; } = email;
    public string? Password { get; set; }
    public string Nickname { get; set; } = "";
    public string Company { get; set; } = "";
    public string Avatar { get; set; } = "";
    public string WechatMasked { get; set; } = "";
    public Dictionary<string, CloudServer.DeviceBody> Devices { get; } = new();
    public List<StoredRecord> Records { get; } = new();

    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["email"] = Email,
        ["nickname"] = Nickname,
        ["company"] = Company,
        ["avatar"] = Avatar,
        ["has_bound_wechat"] = WechatMasked.Length > 0,
        ["bound_wechat_masked"] = WechatMasked
    };
}

public sealed class BindTicket(string token, CloudUser user, DateTime expiresAt)
{
    public string Token { get; } = token;
    public CloudUser User { get; } = user;
    public DateTime ExpiresAt { get; } = expiresAt;
    public int Polls { get; set; }
    public DateTime? ConfirmedAt { get; set; }
}

public sealed class StoredRecord(string cloudId, string sourceId)
{
    public string CloudId { get; } = cloudId;
    public string SourceId { get; } = sourceId;
    public JsonObject? Payload { get; set; }
}
