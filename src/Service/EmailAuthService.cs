/*
 * Signs a desktop client in to a remote HTTP API by emailed code or by password. It keeps the
 * resulting session as JSON under the user's Documents folder and records recently used addresses
 * in a second file. Each public operation trims and checks its input, then builds an absolute
 * request from the configured base URL and sends it on the shared HttpClient. It rejects a
 * non-success HTTP status or a non-zero body code, then turns the loosely shaped response into a
 * UserSession or WeChat bind record through the JsonDocument helpers. Sign-in, password and
 * profile calls write the session file and then the history file, while restore and refresh
 * rewrite only the session file. Most public methods return a failure result rather than throwing,
 * and RestoreSessionAsync returns null or the cached session instead.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using 光泽度Pro.Model;

namespace 光泽度Pro.Service;

/// <summary>
/// 服务端邮箱验证码登录实现。
///
/// 登录成功后优先使用服务端返回的会话资料，避免客户端继续维护独立账号或保存验证码。
/// </summary>
public class EmailAuthService : IAuthService
{
    /// <summary>
    /// Shared by outgoing request bodies, the session file and the history file: names are
    /// camelCased on write, matched case-insensitively on read, and output is indented. Response
    /// parsing does not use these options; ParseSession and the other readers look up snake_case
    /// and camelCase spellings explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// One client serves every request of this instance. It has no BaseAddress, so each request
    /// carries an absolute URI built by BuildUri. A request that exceeds its timeout surfaces as
    /// TaskCanceledException, which RestoreSessionAsync handles separately.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    /// <summary>
    /// Both paths point into the same data folder. The session file holds one serialized
    /// UserSession and the history file holds a list of LoginHistoryItem entries.
    /// </summary>
    private readonly string _sessionFilePath;
    private readonly string _loginHistoryFilePath;
    /// <summary>
    /// Loaded once here; only ApiBaseUrl is read from it, inside BuildUri.
    /// </summary>
    private readonly LanritiaCloudEndpointConfig _config;

    public EmailAuthService()
    {
        // Resolves to Documents/光泽度Pro/Data for the current Windows user.
        var dataDirectory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "光泽度Pro",
            "Data");

        // CreateDirectory does nothing when the folder already exists, so the later file writes
        // can assume it is present.
        Directory.CreateDirectory(dataDirectory);

        _sessionFilePath = System.IO.Path.Combine(dataDirectory, "auth_session.json");
        _loginHistoryFilePath = System.IO.Path.Combine(dataDirectory, "auth_login_history.json");
        _config = LanritiaCloudEndpointConfig.Load();
    }

    /// <summary>
    /// Decides at startup whether a cached login can be used. It verifies the cached login against
    /// /api/me when possible and falls back to the cached copy when the server cannot be reached.
    /// </summary>
    public async Task<UserSession?> RestoreSessionAsync()
    {
        // With no session file there is nothing to restore, and no network call is made.
        if (!File.Exists(_sessionFilePath))
            return null;

        UserSession? localSession = null;

        try
        {
            var json = await File.ReadAllTextAsync(_sessionFilePath, Encoding.UTF8);
            localSession = JsonSerializer.Deserialize<UserSession>(json, JsonOptions);

            // An expired or token-less cached session is rejected without contacting the server.
            // The file stays on disk until the next sign-in overwrites it.
            if (localSession == null || localSession.IsExpired || string.IsNullOrWhiteSpace(localSession.AccessToken))
                return null;

            using var request = CreateAuthorizedRequest(HttpMethod.Get, "/api/me", localSession.AccessToken);
            using var response = await _httpClient.SendAsync(request);
            var authJson = await response.Content.ReadAsStringAsync();

            // Only 401 and 403 discard the cached session. Any other error status, such as 500,
            // skips both branches and reaches the final return localSession, so a server fault
            // alone does not sign the user out.
            if (!response.IsSuccessStatusCode)
            {
                if (IsSessionInvalidStatus(response.StatusCode))
                    return null;
            }
            else
            {
                // A non-zero body code throws here and lands in the bare catch, which returns
                // null. The server data is merged over the cached session, so tokens the /api/me
                // response omits are carried over from the file.
                EnsureApiCodeOk(authJson);
                var refreshedSession = ParseSession(authJson, localSession.Email, localSession);
                await SaveSessionAsync(refreshedSession);
                return refreshedSession;
            }
        }
        catch (HttpRequestException)
        {
            // A network failure keeps the user signed in with the cached, unverified session.
            return localSession;
        }
        catch (TaskCanceledException)
        {
            // A timeout is treated the same as a network failure.
            return localSession;
        }
        catch
        {
            // Any other exception, including a corrupt session file or malformed response JSON,
            // yields null even when localSession was already read.
            return null;
        }

        return localSession;
    }

    /// <summary>
    /// Unlike RestoreSessionAsync, every failure here becomes a Failure result, network errors
    /// included, and the session file is left untouched. On success the merged session replaces the
    /// file.
    /// </summary>
    public async Task<AuthOperationResult<UserSession>> RefreshSessionAsync(UserSession session)
    {
        if (string.IsNullOrWhiteSpace(session.AccessToken))
            return AuthOperationResult<UserSession>.Failure("登录状态已失效，请重新登录");

        try
        {
            using var request = CreateAuthorizedRequest(HttpMethod.Get, "/api/me", session.AccessToken);
            using var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                return AuthOperationResult<UserSession>.Failure(ParseApiError(json, "账号状态刷新失败"));

            EnsureApiCodeOk(json);
            var refreshedSession = ParseSession(json, session.Email, session);
            await SaveSessionAsync(refreshedSession);
            return AuthOperationResult<UserSession>.Success(refreshedSession, "账号状态已刷新");
        }
        catch (Exception ex)
        {
            return AuthOperationResult<UserSession>.Failure($"账号状态刷新失败：{ex.Message}");
        }
    }

    public async Task<AuthOperationResult> RequestEmailCodeAsync(string email)
    {
        // The address is trimmed but not lowercased, so the server receives its casing as typed.
        var normalizedEmail = email.Trim();
        if (!IsValidEmail(normalizedEmail))
            return AuthOperationResult.Failure("请输入有效的邮箱地址");

        try
        {
            using var request = CreateJsonRequest(HttpMethod.Post, "/api/auth/email/send-code", new
            {
                email = normalizedEmail
            });
            using var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return AuthOperationResult.Failure(ParseApiError(json, "发送验证码失败"));
            }

            // Success needs both a 2xx status and an accepted body code. A body such as
            // {"code":1,"msg":"..."} throws, and the catch puts msg into the failure text.
            EnsureApiCodeOk(json);
            return AuthOperationResult.Success("验证码已发送，请查收邮箱");
        }
        catch (Exception ex)
        {
            return AuthOperationResult.Failure($"发送验证码失败：{ex.Message}");
        }
    }

    public async Task<AuthOperationResult<UserSession>> SignInWithEmailPasswordAsync(string email, string password)
    {
        var normalizedEmail = email.Trim();
        // Leading and trailing spaces are stripped before the emptiness check and before sending,
        // so they never reach the server.
        var normalizedPassword = password.Trim();
        if (!IsValidEmail(normalizedEmail))
            return AuthOperationResult<UserSession>.Failure("请输入有效的邮箱地址");

        if (string.IsNullOrWhiteSpace(normalizedPassword))
            return AuthOperationResult<UserSession>.Failure("请输入密码");

        try
        {
            using var request = CreateJsonRequest(HttpMethod.Post, "/api/auth/email/password-login", new
            {
                email = normalizedEmail,
                password = normalizedPassword,
                client = "desktop"
            });
            using var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return AuthOperationResult<UserSession>.Failure(ParseApiError(json, "邮箱密码登录失败"));
            }

            EnsureApiCodeOk(json);
            var session = ParseSession(json, normalizedEmail);
            // A response missing either the token or the user id is rejected before anything is
            // written, so the session file never holds a half-formed login. No existing session is
            // passed to ParseSession here, so both values can only come from the response.
            if (string.IsNullOrWhiteSpace(session.AccessToken) || string.IsNullOrWhiteSpace(session.BusinessUserId))
            {
                return AuthOperationResult<UserSession>.Failure("登录响应缺少业务 token 或用户 ID");
            }

            // The session is written before the history. If the history write throws, the catch
            // reports failure even though the session file is already saved.
            await SaveSessionAsync(session);
            await SaveLoginHistoryAsync(session.Email);
            return AuthOperationResult<UserSession>.Success(session, "登录成功");
        }
        catch (Exception ex)
        {
            return AuthOperationResult<UserSession>.Failure($"邮箱密码登录失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Follows the same flow as password sign-in but sends the emailed code to verify-code. The
    /// code is not stored locally.
    /// </summary>
    public async Task<AuthOperationResult<UserSession>> SignInWithEmailCodeAsync(string email, string code)
    {
        var normalizedEmail = email.Trim();
        var normalizedCode = code.Trim();
        if (!IsValidEmail(normalizedEmail))
            return AuthOperationResult<UserSession>.Failure("请输入有效的邮箱地址");

        if (string.IsNullOrWhiteSpace(normalizedCode))
            return AuthOperationResult<UserSession>.Failure("请输入邮箱验证码");

        try
        {
            using var request = CreateJsonRequest(HttpMethod.Post, "/api/auth/email/verify-code", new
            {
                email = normalizedEmail,
                code = normalizedCode,
                client = "desktop"
            });
            using var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return AuthOperationResult<UserSession>.Failure(ParseApiError(json, "邮箱登录失败"));
            }

            EnsureApiCodeOk(json);
            var session = ParseSession(json, normalizedEmail);
            if (string.IsNullOrWhiteSpace(session.AccessToken) || string.IsNullOrWhiteSpace(session.BusinessUserId))
            {
                return AuthOperationResult<UserSession>.Failure("登录响应缺少业务 token 或用户 ID");
            }

            await SaveSessionAsync(session);
            await SaveLoginHistoryAsync(session.Email);
            return AuthOperationResult<UserSession>.Success(session, "登录成功");
        }
        catch (Exception ex)
        {
            return AuthOperationResult<UserSession>.Failure($"邮箱登录失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Sets a password using an emailed code and signs in with the returned session. Length is
    /// checked after trimming: '  abcd1234  ' becomes 8 characters and passes, while a 7-character
    /// password fails before any request is sent.
    /// </summary>
    public async Task<AuthOperationResult<UserSession>> SetEmailPasswordAsync(string email, string code, string password)
    {
        var normalizedEmail = email.Trim();
        var normalizedCode = code.Trim();
        var normalizedPassword = password.Trim();

        if (!IsValidEmail(normalizedEmail))
            return AuthOperationResult<UserSession>.Failure("请输入有效的邮箱地址");

        if (string.IsNullOrWhiteSpace(normalizedCode))
            return AuthOperationResult<UserSession>.Failure("请输入邮箱验证码");

        if (!IsValidPassword(normalizedPassword))
            return AuthOperationResult<UserSession>.Failure("密码长度需为 8-72 位");

        try
        {
            using var request = CreateJsonRequest(HttpMethod.Post, "/api/auth/email/set-password", new
            {
                email = normalizedEmail,
                code = normalizedCode,
                password = normalizedPassword,
                client = "desktop"
            });
            using var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return AuthOperationResult<UserSession>.Failure(ParseApiError(json, "设置密码失败"));
            }

            EnsureApiCodeOk(json);
            var session = ParseSession(json, normalizedEmail);
            if (string.IsNullOrWhiteSpace(session.AccessToken) || string.IsNullOrWhiteSpace(session.BusinessUserId))
            {
                return AuthOperationResult<UserSession>.Failure("设置密码响应缺少业务 token 或用户 ID");
            }

            await SaveSessionAsync(session);
            await SaveLoginHistoryAsync(session.Email);
            return AuthOperationResult<UserSession>.Success(session, "密码已设置");
        }
        catch (Exception ex)
        {
            return AuthOperationResult<UserSession>.Failure($"设置密码失败：{ex.Message}");
        }
    }

    public async Task<AuthOperationResult<UserSession>> UpdateProfileAsync(UserSession session, string displayName, string companyName, string avatarKey)
    {
        if (string.IsNullOrWhiteSpace(session.AccessToken))
            return AuthOperationResult<UserSession>.Failure("登录状态已失效，请重新登录");

        // The key is normalized up front and applied to the result after the call; it is not part
        // of the request body.
        var normalizedAvatarKey = DefaultAvatarCatalog.NormalizeKey(avatarKey);

        try
        {
            // The typed name is sent under both displayName and nickname. The avatar field carries
            // the session's current AvatarUrl unchanged.
            using var request = CreateJsonRequest(HttpMethod.Put, "/api/me/profile", new
            {
                displayName = displayName.Trim(),
                nickname = displayName.Trim(),
                company = companyName.Trim(),
                avatar = session.AvatarUrl
            });
            // CreateJsonRequest adds no Authorization header, so the bearer token is attached
            // here.
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {session.AccessToken}");

            using var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return AuthOperationResult<UserSession>.Failure(ParseApiError(json, "账号资料保存失败"));
            }

            EnsureApiCodeOk(json);
            var updatedSession = ParseSession(json, session.Email, session);
            // ParseSession already falls back to the old session's name, so the typed value is
            // used only when both the response and the old session lack one. For example, if the
            // response nickname is empty and the old DisplayName is 'Lab A', 'Lab A' stays.
            updatedSession.DisplayName = string.IsNullOrWhiteSpace(updatedSession.DisplayName)
                ? displayName.Trim()
                : updatedSession.DisplayName;
            updatedSession.CompanyName = string.IsNullOrWhiteSpace(updatedSession.CompanyName)
                ? companyName.Trim()
                : updatedSession.CompanyName;
            // The key comes from the argument and replaces whatever the response carried.
            updatedSession.AvatarKey = normalizedAvatarKey;
            await SaveSessionAsync(updatedSession);
            // Moves this address to the top of the history, as a sign-in would.
            await SaveLoginHistoryAsync(updatedSession.Email);
            return AuthOperationResult<UserSession>.Success(updatedSession, "账号资料已保存");
        }
        catch (Exception ex)
        {
            return AuthOperationResult<UserSession>.Failure($"账号资料保存失败：{ex.Message}");
        }
    }

    public async Task<IReadOnlyList<string>> GetRecentEmailsAsync()
    {
        try
        {
            if (!File.Exists(_loginHistoryFilePath))
                return Array.Empty<string>();

            var json = await File.ReadAllTextAsync(_loginHistoryFilePath, Encoding.UTF8);
            var history = JsonSerializer.Deserialize<List<LoginHistoryItem>>(json, JsonOptions);
            if (history == null)
                return Array.Empty<string>();

            return history
                .Where(item => IsValidEmail(item.Email))
                .OrderByDescending(item => item.LastSignedInAt)
                .Select(item => item.Email)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(8)
                .ToList();
        }
        catch
        {
            // A missing, unreadable or malformed history yields an empty list rather than an
            // error.
            return Array.Empty<string>();
        }
    }

    public async Task<AuthOperationResult<WechatBindTicket>> CreateWechatBindTicketAsync(UserSession session)
    {
        if (string.IsNullOrWhiteSpace(session.AccessToken))
            return AuthOperationResult<WechatBindTicket>.Failure("登录状态已失效，请重新登录");

        try
        {
            using var request = CreateAuthorizedRequest(HttpMethod.Post, "/api/auth/bind-wechat/create", session.AccessToken);
            // CreateAuthorizedRequest sets no content, so an empty JSON object is attached as the
            // POST body.
            request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return AuthOperationResult<WechatBindTicket>.Failure(ParseApiError(json, "创建绑定二维码失败"));
            }

            EnsureApiCodeOk(json);
            var ticket = ParseWechatBindTicket(json);
            // Either QR form is enough, and a response with neither is a failure. BindToken is not
            // checked here; GetWechatBindStatusAsync rejects an empty one.
            if (string.IsNullOrWhiteSpace(ticket.QrDataUrl) && string.IsNullOrWhiteSpace(ticket.QrPayload))
            {
                return AuthOperationResult<WechatBindTicket>.Failure("绑定二维码响应缺少二维码内容");
            }

            return AuthOperationResult<WechatBindTicket>.Success(ticket, "绑定二维码已创建");
        }
        catch (Exception ex)
        {
            return AuthOperationResult<WechatBindTicket>.Failure($"创建绑定二维码失败：{ex.Message}");
        }
    }

    public async Task<AuthOperationResult<WechatBindStatus>> GetWechatBindStatusAsync(UserSession session, string bindToken)
    {
        if (string.IsNullOrWhiteSpace(session.AccessToken))
            return AuthOperationResult<WechatBindStatus>.Failure("登录状态已失效，请重新登录");

        if (string.IsNullOrWhiteSpace(bindToken))
            return AuthOperationResult<WechatBindStatus>.Failure("绑定 token 不完整");

        try
        {
            // The anonymous property serializes under the name bindToken.
            using var request = CreateJsonRequest(HttpMethod.Post, "/api/auth/bind-wechat/status", new
            {
                bindToken
            });
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {session.AccessToken}");

            using var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return AuthOperationResult<WechatBindStatus>.Failure(ParseApiError(json, "查询绑定状态失败"));
            }

            EnsureApiCodeOk(json);
            // The status text is passed through as the server sends it, so interpreting it is left
            // to the caller.
            return AuthOperationResult<WechatBindStatus>.Success(ParseWechatBindStatus(json), "ok");
        }
        catch (Exception ex)
        {
            return AuthOperationResult<WechatBindStatus>.Failure($"查询绑定状态失败：{ex.Message}");
        }
    }

    private async Task SaveLoginHistoryAsync(string email)
    {
        // Stored lowercased, so addresses written here come back lowercase from
        // GetRecentEmailsAsync.
        var normalizedEmail = email.Trim().ToLowerInvariant();
        if (!IsValidEmail(normalizedEmail))
            return;

        var history = new List<LoginHistoryItem>();
        try
        {
            if (File.Exists(_loginHistoryFilePath))
            {
                var json = await File.ReadAllTextAsync(_loginHistoryFilePath, Encoding.UTF8);
                history = JsonSerializer.Deserialize<List<LoginHistoryItem>>(json, JsonOptions) ?? new List<LoginHistoryItem>();
            }
        }
        catch
        {
            // A corrupt history file is discarded and replaced by a list holding only this
            // address.
            history = new List<LoginHistoryItem>();
        }

        // Removing every match before inserting keeps one entry per address, with the newest at
        // index 0.
        history.RemoveAll(item => string.Equals(item.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase));
        history.Insert(0, new LoginHistoryItem
        {
            Email = normalizedEmail,
            LastSignedInAt = DateTime.Now
        });

        // Keeps the 8 most recent valid entries and drops older ones from the file.
        var trimmed = history.Where(item => IsValidEmail(item.Email)).Take(8).ToList();
        var content = JsonSerializer.Serialize(trimmed, JsonOptions);
        // UTF8Encoding(false) writes no byte-order mark. Exceptions from this write propagate to
        // the calling method.
        await File.WriteAllTextAsync(_loginHistoryFilePath, content, new UTF8Encoding(false));
    }

    /// <summary>
    /// Deletes only the session file and makes no server call. The login history stays, so recent
    /// addresses are still offered after sign-out.
    /// </summary>
    public Task SignOutAsync()
    {
        if (File.Exists(_sessionFilePath))
            File.Delete(_sessionFilePath);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Mutates the passed session before writing: SchemaVersion becomes 2, and whichever of
    /// BusinessUserId and UserId is set fills the other. For example, UserId '7' with an empty
    /// BusinessUserId leaves both as '7'. The file is overwritten as a whole.
    /// </summary>
    private async Task SaveSessionAsync(UserSession session)
    {
        session.SchemaVersion = 2;
        if (string.IsNullOrWhiteSpace(session.BusinessUserId))
        {
            session.BusinessUserId = session.UserId;
        }

        if (string.IsNullOrWhiteSpace(session.UserId))
        {
            session.UserId = session.BusinessUserId;
        }

        var json = JsonSerializer.Serialize(session, JsonOptions);
        await File.WriteAllTextAsync(_sessionFilePath, json, new UTF8Encoding(false));
    }

    /// <summary>
    /// Serializes the body with JsonOptions, so anonymous property names are camelCased. No auth
    /// header is added.
    /// </summary>
    private HttpRequestMessage CreateJsonRequest(HttpMethod method, string path, object body)
    {
        var request = new HttpRequestMessage(method, BuildUri(path));
        request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
        return request;
    }

    /// <summary>
    /// Carries no content, so callers that POST must set Content themselves.
    /// </summary>
    private HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string path, string accessToken)
    {
        var request = new HttpRequestMessage(method, BuildUri(path));
        request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessToken}");
        return request;
    }

    private Uri BuildUri(string path)
    {
        // A path starting with '/' replaces any path in ApiBaseUrl. A base ending in /v1/ combined
        // with /api/me yields /api/me on the same host. A malformed base URL throws
        // UriFormatException, which each caller's catch turns into a failure.
        return new Uri(new Uri(_config.ApiBaseUrl), path);
    }

    private static UserSession ParseSession(string json, string fallbackEmail, UserSession? existingSession = null)
    {
        // All values are copied out as strings and numbers before the document is disposed,
        // because JsonElement values cannot be read after disposal.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // data is the 'data' object when present, else the root; user is data.user, else
        // root.user, else data itself. For example,
        // {"code":0,"data":{"token":"t","user":{"id":7}}} gives user {"id":7}, id '7' and access
        // token 't'.
        var data = TryGetObject(root, "data", root);
        var user = TryGetObject(data, "user", TryGetObject(root, "user", data));

        // Candidates are tried in order and the first non-blank one wins, with the existing
        // session as last resort. A numeric id is read as its JSON text.
        var businessUserId = FirstNonEmpty(
            TryGetFlexibleString(user, "id"),
            TryGetFlexibleString(user, "user_id"),
            TryGetFlexibleString(user, "business_user_id"),
            TryGetFlexibleString(data, "user_id"),
            TryGetFlexibleString(data, "business_user_id"),
            existingSession?.BusinessUserId,
            existingSession?.UserId);
        // Falling back to existingSession.AccessToken keeps the current token when /api/me returns
        // only user data.
        var accessToken = FirstNonEmpty(
            TryGetFlexibleString(data, "access_token"),
            TryGetFlexibleString(data, "accessToken"),
            TryGetFlexibleString(data, "token"),
            TryGetFlexibleString(root, "access_token"),
            TryGetFlexibleString(root, "accessToken"),
            TryGetFlexibleString(root, "token"),
            existingSession?.AccessToken);
        var refreshToken = FirstNonEmpty(
            TryGetFlexibleString(data, "refresh_token"),
            TryGetFlexibleString(data, "refreshToken"),
            TryGetFlexibleString(root, "refresh_token"),
            TryGetFlexibleString(root, "refreshToken"),
            existingSession?.RefreshToken);
        // A value of zero means absent. ResolveExpiresAt prefers expires_at, in Unix seconds, over
        // this relative expires_in.
        var expiresIn = FirstPositive(
            TryGetInt(data, "expires_in"),
            TryGetInt(data, "expiresIn"),
            TryGetInt(root, "expires_in"),
            TryGetInt(root, "expiresIn"));
        var expiresAt = FirstPositiveLong(
            TryGetLong(data, "expires_at"),
            TryGetLong(data, "expiresAt"),
            TryGetLong(root, "expires_at"),
            TryGetLong(root, "expiresAt"));
        // Binding counts as present if either flag is truthy or an identities entry has provider
        // wechat_miniprogram.
        var (hasBoundWechatFromIdentity, wechatOpenIdMasked) = ParseWechatIdentity(user);
        var hasBoundWechat = ReadBool(user, "has_bound_wechat") || ReadBool(user, "hasBoundWechat") || hasBoundWechatFromIdentity;
        var boundWechatMasked = FirstNonEmpty(
            TryGetFlexibleString(user, "bound_wechat_masked"),
            TryGetFlexibleString(user, "boundWechatMasked"),
            wechatOpenIdMasked);

        // Provider is always Email. UserId and LanritiaUserKey mirror businessUserId, and
        // LanritiaAccessToken mirrors AccessToken. BoundWechatMasked is emptied when not bound,
        // and SignedInAt keeps the old value so a refresh does not reset it.
        return new UserSession
        {
            SchemaVersion = 2,
            BusinessUserId = businessUserId,
            UserId = businessUserId,
            Email = FirstNonEmpty(
                TryGetFlexibleString(user, "primary_email"),
                TryGetFlexibleString(user, "email"),
                TryGetFlexibleString(data, "email"),
                existingSession?.Email,
                fallbackEmail),
            DisplayName = FirstNonEmpty(
                TryGetFlexibleString(user, "nickname"),
                TryGetFlexibleString(user, "display_name"),
                TryGetFlexibleString(user, "displayName"),
                TryGetFlexibleString(user, "name"),
                existingSession?.DisplayName),
            CompanyName = FirstNonEmpty(
                TryGetFlexibleString(user, "company"),
                TryGetFlexibleString(user, "company_name"),
                TryGetFlexibleString(user, "companyName"),
                existingSession?.CompanyName),
            AvatarUrl = FirstNonEmpty(
                TryGetFlexibleString(user, "avatar"),
                TryGetFlexibleString(user, "avatar_url"),
                TryGetFlexibleString(user, "avatarUrl"),
                existingSession?.AvatarUrl),
            AvatarKey = DefaultAvatarCatalog.NormalizeKey(FirstNonEmpty(
                TryGetFlexibleString(user, "avatar_key"),
                TryGetFlexibleString(user, "avatarKey"),
                existingSession?.AvatarKey)),
            LanritiaUserKey = businessUserId,
            LanritiaAccessToken = accessToken,
            Provider = LoginProvider.Email,
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            HasBoundWechat = hasBoundWechat,
            BoundWechatMasked = hasBoundWechat ? FirstNonEmpty(boundWechatMasked, existingSession?.BoundWechatMasked) : "",
            ExpiresAt = ResolveExpiresAt(expiresAt, expiresIn, existingSession?.ExpiresAt),
            SignedInAt = existingSession?.SignedInAt ?? DateTime.Now
        };
    }

    /// <summary>
    /// Returns true for the first identity whose provider matches wechat_miniprogram, ignoring
    /// case, even if that entry has no masked openid. A missing or non-array identities property
    /// yields (false, "").
    /// </summary>
    private static (bool HasWechat, string MaskedOpenId) ParseWechatIdentity(JsonElement user)
    {
        if (user.ValueKind != JsonValueKind.Object ||
            !user.TryGetProperty("identities", out var identities) ||
            identities.ValueKind != JsonValueKind.Array)
        {
            return (false, "");
        }

        foreach (var identity in identities.EnumerateArray())
        {
            if (!string.Equals(TryGetFlexibleString(identity, "provider"), "wechat_miniprogram", StringComparison.OrdinalIgnoreCase))
                continue;

            return (true, FirstNonEmpty(
                TryGetFlexibleString(identity, "openid_masked"),
                TryGetFlexibleString(identity, "openidMasked")));
        }

        return (false, "");
    }

    /// <summary>
    /// Reads the ticket from data or the root, trying snake_case and then camelCase names. Absent
    /// fields become empty strings or 0.
    /// </summary>
    private static WechatBindTicket ParseWechatBindTicket(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var data = TryGetObject(root, "data", root);
        return new WechatBindTicket
        {
            BindToken = FirstNonEmpty(
                TryGetFlexibleString(data, "bind_token"),
                TryGetFlexibleString(data, "bindToken"),
                TryGetFlexibleString(root, "bind_token"),
                TryGetFlexibleString(root, "bindToken")),
            ExpiresIn = FirstPositive(
                TryGetInt(data, "expires_in"),
                TryGetInt(data, "expiresIn"),
                TryGetInt(root, "expires_in"),
                TryGetInt(root, "expiresIn")),
            QrPayload = FirstNonEmpty(
                TryGetFlexibleString(data, "qr_payload"),
                TryGetFlexibleString(data, "qrPayload"),
                TryGetFlexibleString(root, "qr_payload"),
                TryGetFlexibleString(root, "qrPayload")),
            QrDataUrl = FirstNonEmpty(
                TryGetFlexibleString(data, "qr_data_url"),
                TryGetFlexibleString(data, "qrDataUrl"),
                TryGetFlexibleString(root, "qr_data_url"),
                TryGetFlexibleString(root, "qrDataUrl"))
        };
    }

    private static WechatBindStatus ParseWechatBindStatus(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var data = TryGetObject(root, "data", root);
        // When both spellings are missing the empty string fails TryParse, leaving ConfirmedAt
        // null. AssumeLocal reads a timestamp without an offset as local time.
        DateTime? confirmedAt = DateTime.TryParse(
            FirstNonEmpty(
                TryGetFlexibleString(data, "confirmed_at"),
                TryGetFlexibleString(data, "confirmedAt")),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal,
            out var parsedConfirmedAt)
            ? parsedConfirmedAt
            : null;

        return new WechatBindStatus
        {
            Status = FirstNonEmpty(
                TryGetFlexibleString(data, "status"),
                TryGetFlexibleString(root, "status")),
            BoundOpenidMasked = FirstNonEmpty(
                TryGetFlexibleString(data, "bound_openid_masked"),
                TryGetFlexibleString(data, "boundOpenidMasked")),
            ConfirmedAt = confirmedAt
        };
    }

    /// <summary>
    /// With expiresAt 0 and expiresIn 7200 the result is now plus 2 hours. With both 0, an existing
    /// expiry is kept, or now plus 2 hours is used if there is none. A positive expiresAt is
    /// treated as Unix seconds and converted to local time.
    /// </summary>
    private static DateTime ResolveExpiresAt(long expiresAt, int expiresIn, DateTime? existingExpiresAt)
    {
        if (expiresAt > 0)
            return DateTimeOffset.FromUnixTimeSeconds(expiresAt).LocalDateTime;

        if (expiresIn > 0)
            return DateTime.Now.AddSeconds(expiresIn);

        return existingExpiresAt ?? DateTime.Now.AddHours(2);
    }

    /// <summary>
    /// Returns the named child only when both the parent and the child are objects. A string, array
    /// or null child yields the fallback.
    /// </summary>
    private static JsonElement TryGetObject(JsonElement element, string propertyName, JsonElement fallback)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var property))
            return fallback;

        return property.ValueKind == JsonValueKind.Object ? property : fallback;
    }

    /// <summary>
    /// Accepts an empty body, a non-object root, a body without 'code', or code 0 or 200; any other
    /// code throws with the server's message. For example, {"code":40001,"msg":"bad code"} throws
    /// 'bad code'. A fractional or out-of-range numeric code reads as 0 and passes. Invalid JSON
    /// makes JsonDocument.Parse throw.
    /// </summary>
    internal static void EnsureApiCodeOk(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return;

        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("code", out var codeElement))
            return;

        var code = ReadInt(codeElement);
        if (code == 0 || code == 200)
            return;

        throw new InvalidOperationException(ParseApiError(json, $"接口返回错误 code={code}"));
    }

    /// <summary>
    /// Looks for msg, message, error and detail in that order, at the root only. An error given as
    /// an object is skipped because it yields an empty string. If the body is not JSON, the raw
    /// body text itself becomes the message.
    /// </summary>
    internal static string ParseApiError(string json, string fallback)
    {
        if (string.IsNullOrWhiteSpace(json))
            return fallback;

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            return FirstNonEmpty(
                TryGetFlexibleString(root, "msg"),
                TryGetFlexibleString(root, "message"),
                TryGetFlexibleString(root, "error"),
                TryGetFlexibleString(root, "detail"),
                fallback);
        }
        catch
        {
            return json;
        }
    }

    /// <summary>
    /// Turns scalars into text: numbers keep their JSON text (42 becomes '42'), and booleans become
    /// 'true' or 'false'. Objects, arrays, null or a missing property give ''.
    /// </summary>
    private static string TryGetFlexibleString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out var value))
            return "";

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => ""
        };
    }

    /// <summary>
    /// A missing property or a non-object parent gives 0, which callers treat as absent.
    /// </summary>
    private static int TryGetInt(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value))
        {
            return 0;
        }

        return ReadInt(value);
    }

    /// <summary>
    /// A number that fits in Int32 is returned as is. A fractional or out-of-range number gives 0.
    /// </summary>
    private static int ReadInt(JsonElement value)
    {
        if (value.TryGetInt32(out var intValue))
            return intValue;

        return value.ValueKind == JsonValueKind.String &&
               int.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedValue)
            ? parsedValue
            : 0;
    }

    /// <summary>
    /// Accepts JSON true and false, non-zero integers, and strings that parse as booleans ignoring
    /// case or as integers. For example, "1" reads as true, while "0" and "yes" read as false.
    /// </summary>
    private static bool ReadBool(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value))
        {
            return false;
        }

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt32(out var intValue) && intValue != 0,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var boolValue)
                ? boolValue
                : int.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedInt) && parsedInt != 0,
            _ => false
        };
    }

    /// <summary>
    /// Same lookup as TryGetInt but 64-bit, for Unix-second timestamps. A fractional number gives
    /// 0.
    /// </summary>
    private static long TryGetLong(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(propertyName, out var value))
        {
            return 0;
        }

        if (value.TryGetInt64(out var longValue))
            return longValue;

        return value.ValueKind == JsonValueKind.String &&
               long.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedValue)
            ? parsedValue
            : 0;
    }

    /// <summary>
    /// Returns the first value above zero, or 0 when there is none; (0, -5, 3600) gives 3600.
    /// </summary>
    private static int FirstPositive(params int[] values)
    {
        return values.FirstOrDefault(value => value > 0);
    }

    private static long FirstPositiveLong(params long[] values)
    {
        return values.FirstOrDefault(value => value > 0);
    }

    /// <summary>
    /// Whitespace-only strings count as empty. When every value is blank the result is '' rather
    /// than null; ('', ' ', 'x') gives 'x'.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    }

    /// <summary>
    /// Only these two statuses mean the token was refused; for any other status RestoreSessionAsync
    /// keeps the cached session.
    /// </summary>
    private static bool IsSessionInvalidStatus(HttpStatusCode statusCode)
    {
        return statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Forbidden;
    }

    private static bool IsValidEmail(string value)
    {
        return Regex.IsMatch(
            value.Trim(),
            @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Counts UTF-16 characters of the already-trimmed input. The 8–72 range matches the message
    /// shown by SetEmailPasswordAsync.
    /// </summary>
    private static bool IsValidPassword(string value)
    {
        var length = value.Length;
        return length >= 8 && length <= 72;
    }
}
