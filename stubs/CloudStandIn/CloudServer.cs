// 云端替身的接口：邮箱验证码/密码登录、/api/me、微信绑定、我的设备、云同步记录（HTTP），远程设备转发（WebSocket /ws/devices）。
// 应答统一为 {code,msg,data}；用户、验证码、令牌、绑定设备和上传记录都只在内存里。
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static class CloudServer
{
    /// <summary>微信绑定在第几次查询状态时确认。</summary>
    public const int WechatConfirmAfterPolls = 3;

    private const int BindTicketSeconds = 300;

    public static WebApplication Create(int port, TextWriter console)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var store = new CloudStore();

        app.MapPost("/api/auth/email/send-code", (EmailBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email))
                return Fail(400, "邮箱不能为空");
            var code = Random.Shared.Next(100000, 1000000).ToString();
            lock (store) store.Codes[Key(body.Email)] = code;
            console.WriteLine($"[邮件] 发往 {Key(body.Email)} 的验证码：{code}");
            return Ok(new JsonObject());
        });

        app.MapPost("/api/auth/email/verify-code", (EmailBody body) =>
        {
            lock (store)
            {
                if (!store.TakeCode(body.Email, body.Code))
                    return Fail(400, "验证码错误或已过期");
                return Ok(store.IssueSession(store.GetOrCreateUser(body.Email!)));
            }
        });

        app.MapPost("/api/auth/email/password-login", (EmailBody body) =>
        {
            lock (store)
            {
                if (!store.Users.TryGetValue(Key(body.Email), out var user) || user.Password == null || user.Password != body.Password)
                    return Fail(400, "邮箱或密码错误");
                return Ok(store.IssueSession(user));
            }
        });

        app.MapPost("/api/auth/email/set-password", (EmailBody body) =>
        {
            lock (store)
            {
                if (body.Password is not { Length: >= 8 and <= 72 })
                    return Fail(400, "密码长度需为 8-72 位");
                if (!store.TakeCode(body.Email, body.Code))
                    return Fail(400, "验证码错误或已过期");
                var user = store.GetOrCreateUser(body.Email!);
                user.Password = body.Password;
                return Ok(store.IssueSession(user));
            }
        });

        app.MapGet("/api/me", (HttpContext context) =>
        {
            lock (store)
            {
                var user = store.UserOf(context);
                return user == null ? Unauthorized() : Ok(new JsonObject { ["user"] = user.ToJson() });
            }
        });

        app.MapPut("/api/me/profile", (HttpContext context, ProfileBody body) =>
        {
            lock (store)
            {
                var user = store.UserOf(context);
                if (user == null)
                    return Unauthorized();
                user.Nickname = body.Nickname ?? body.DisplayName ?? user.Nickname;
                user.Company = body.Company ?? user.Company;
                user.Avatar = body.Avatar ?? user.Avatar;
                return Ok(new JsonObject { ["user"] = user.ToJson() });
            }
        });

        app.MapPost("/api/auth/bind-wechat/create", (HttpContext context) =>
        {
            lock (store)
            {
                var user = store.UserOf(context);
                if (user == null)
                    return Unauthorized();
                var ticket = new BindTicket(Guid.NewGuid().ToString("N"), user, DateTime.Now.AddSeconds(BindTicketSeconds));
                store.BindTickets[ticket.Token] = ticket;
                return Ok(new JsonObject
                {
                    ["bind_token"] = ticket.Token,
                    ["expires_in"] = BindTicketSeconds,
                    ["qr_payload"] = $"lanritia://bind-wechat?token={ticket.Token}"
                });
            }
        });

        app.MapPost("/api/auth/bind-wechat/status", (HttpContext context, BindStatusBody body) =>
        {
            lock (store)
            {
                var user = store.UserOf(context);
                if (user == null)
                    return Unauthorized();
                if (body.BindToken == null || !store.BindTickets.TryGetValue(body.BindToken, out var ticket) || ticket.User != user)
                    return Fail(404, "绑定二维码不存在");

                ticket.Polls++;
                if (DateTime.Now > ticket.ExpiresAt)
                    return Ok(new JsonObject { ["status"] = "expired" });
                // Here the status turns confirmed on the third query for a ticket, with no scan
                // involved, whereas the client dialog asks the user to scan the QR code with
                // WeChat and confirm in the mini app. Once the ticket has passed ExpiresAt, the
                // expired answer always wins.
                if (ticket.Polls < WechatConfirmAfterPolls)
                    return Ok(new JsonObject { ["status"] = "pending" });

                ticket.ConfirmedAt ??= DateTime.Now;
                user.WechatMasked = "o_****" + ticket.Token[..4];
                return Ok(new JsonObject
                {
                    ["status"] = "confirmed",
                    ["bound_openid_masked"] = user.WechatMasked,
                    ["confirmed_at"] = ticket.ConfirmedAt.Value.ToString("s")
                });
            }
        });

        app.MapGet("/api/devices/my", (HttpContext context) =>
        {
            lock (store)
            {
                var user = store.UserOf(context);
                if (user == null)
                    return Unauthorized();
                var devices = new JsonArray(user.Devices.Values.Select(device => (JsonNode)store.DeviceJson(device)).ToArray());
                return Ok(new JsonObject { ["devices"] = devices });
            }
        });

        app.MapPost("/api/devices/bind", (HttpContext context, DeviceBody body) =>
        {
            lock (store)
            {
                var user = store.UserOf(context);
                if (user == null)
                    return Unauthorized();
                if (string.IsNullOrWhiteSpace(body.DeviceId))
                    return Fail(400, "缺少设备 ID");
                user.Devices[body.DeviceId] = body;
                return Ok(new JsonObject { ["device"] = store.DeviceJson(body) });
            }
        });

        app.MapPost("/api/qc/records", async (HttpContext context) =>
        {
            var payload = await context.Request.ReadFromJsonAsync<JsonObject>();
            lock (store)
            {
                var user = store.UserOf(context);
                if (user == null)
                    return Unauthorized();
                if (payload?["record"] is not JsonObject record)
                    return Fail(400, "缺少记录");

                // 按云端 ID 或客户端首次上传时的 ID 找到同一条记录，否则分配新的云端 ID
                var sentId = record["recordId"]?.ToString() ?? "";
                var stored = user.Records.FirstOrDefault(item => item.CloudId == sentId || item.SourceId == sentId);
                if (stored == null)
                {
                    stored = new StoredRecord("rec_" + Guid.NewGuid().ToString("N"), sentId);
                    user.Records.Add(stored);
                }
                record["recordId"] = stored.CloudId;
                stored.Payload = payload;
                return Ok(new JsonObject
                {
                    ["recordId"] = stored.CloudId,
                    ["groupId"] = payload["group"]?["groupId"]?.ToString() ?? ""
                });
            }
        });

        app.MapGet("/api/qc/records", (HttpContext context) =>
        {
            lock (store)
            {
                var user = store.UserOf(context);
                if (user == null)
                    return Unauthorized();
                var records = new JsonArray(user.Records.Select(item => item.Payload!.DeepClone()).ToArray());
                return Ok(new JsonObject { ["records"] = records });
            }
        });

        app.UseWebSockets();
        app.Map("/ws/devices", async (HttpContext context) =>
        {
            bool signedIn;
            lock (store) signedIn = store.UserOf(context) != null;
            if (!context.WebSockets.IsWebSocketRequest || !signedIn)
            {
                context.Response.StatusCode = signedIn ? 400 : 401;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await store.Relay.RunAsync(socket);
        });

        return app;
    }

    private static IResult Ok(JsonObject data) =>
        Results.Json(new JsonObject { ["code"] = 0, ["msg"] = "ok", ["data"] = data });

    private static IResult Fail(int status, string message) =>
        Results.Json(new JsonObject { ["code"] = status, ["msg"] = message }, statusCode: status);

    private static IResult Unauthorized() => Fail(401, "登录状态已失效，请重新登录");

    internal static string Key(string? email) => (email ?? "").Trim().ToLowerInvariant();

    public sealed record EmailBody(string? Email, string? Code, string? Password);

    public sealed record ProfileBody(string? DisplayName, string? Nickname, string? Company, string? Avatar);

    public sealed record BindStatusBody(string? BindToken);

    public sealed record DeviceBody(
        string? DeviceId,
        string? ProductKind,
        string? ModelName,
        string? SerialNumber,
        string? StableIdentifier,
        string? FirmwareVersion,
        string? Alias,
        string? TransportKind,
        string? TransportId);
}
