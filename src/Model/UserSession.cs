/*
 * Holds the signed-in user's session record, serialized with System.Text.Json, along with small
 * helper types for auth calls. These include operation results with an optional typed value, a
 * fixed avatar palette keyed by name, and the ticket and status shapes of a WeChat binding flow.
 * Only SchemaVersion and BusinessUserId have fixed JSON names; the other properties take their
 * names from the serializer's options.
 */
using System.Text.Json.Serialization;

namespace 光泽度Pro.Model
{
    public class UserSession
    {
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; set; } = 2;

        [JsonPropertyName("business_user_id")]
        public string BusinessUserId { get; set; } = "";

        public string UserId { get; set; } = "";
        public string Email { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string AvatarUrl { get; set; } = "";
        public string AvatarKey { get; set; } = "";
        public bool HasBoundWechat { get; set; }
        public string BoundWechatMasked { get; set; } = "";
        public string LanritiaUserKey { get; set; } = "";
        public string LanritiaAccessToken { get; set; } = "";
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public LoginProvider Provider { get; set; }
        public DateTime SignedInAt { get; set; } = DateTime.Now;
        public DateTime ExpiresAt { get; set; }

        public string CompanyName { get; set; } = "";

        /// <summary>
        /// A default ExpiresAt (DateTime.MinValue) means no expiry is known and never counts as
        /// expired. Otherwise the session is expired once local time reaches ExpiresAt.
        /// </summary>
        public bool IsExpired => ExpiresAt != default && ExpiresAt <= DateTime.Now;
    }

    public class AuthOperationResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; } = "";

        public static AuthOperationResult Success(string message = "")
            => new() { IsSuccess = true, Message = message };

        public static AuthOperationResult Failure(string message)
            => new() { IsSuccess = false, Message = message };
    }

    public static class DefaultAvatarCatalog
    {
        public static readonly string[] Keys = ["blue", "green", "amber", "violet", "slate", "cyan"];

        /// <summary>
        /// Labels and both colors all go through NormalizeKey, so an unknown key renders exactly
        /// like "blue". For example, GetLabel("Green") normalizes to "blue" and returns "QC".
        /// </summary>
        public static string GetLabel(string key) => NormalizeKey(key) switch
        {
            "green" => "GL",
            "amber" => "QA",
            "violet" => "BS",
            "slate" => "LAB",
            "cyan" => "PRO",
            _ => "QC",
        };

        public static string GetStartColor(string key) => NormalizeKey(key) switch
        {
            "green" => "#059669",
            "amber" => "#D97706",
            "violet" => "#7C3AED",
            "slate" => "#0F172A",
            "cyan" => "#0891B2",
            _ => "#2563EB",
        };

        public static string GetEndColor(string key) => NormalizeKey(key) switch
        {
            "green" => "#84CC16",
            "amber" => "#EF4444",
            "violet" => "#DB2777",
            "slate" => "#475569",
            "cyan" => "#2563EB",
            _ => "#14B8A6",
        };

        public static string NormalizeKey(string? key)
            => Keys.Contains(key ?? "") ? key! : "blue";
    }

    public class AuthOperationResult<T> : AuthOperationResult
    {
        public T? Value { get; set; }

        public static AuthOperationResult<T> Success(T value, string message = "")
            => new() { IsSuccess = true, Message = message, Value = value };

        /// <summary>
        /// new hides the base Failure, so calls through the generic type return
        /// AuthOperationResult&lt;T&gt;. Value stays at its default.
        /// </summary>
        public static new AuthOperationResult<T> Failure(string message)
            => new() { IsSuccess = false, Message = message };
    }

    public class WechatBindTicket
    {
        public string BindToken { get; set; } = "";
        public string QrPayload { get; set; } = "";
        public string QrDataUrl { get; set; } = "";
        public int ExpiresIn { get; set; }
    }

    public class WechatBindStatus
    {
        public string Status { get; set; } = "";
        public string BoundOpenidMasked { get; set; } = "";
        public DateTime? ConfirmedAt { get; set; }
        /// <summary>
        /// Status is compared case-insensitively. Any other status text leaves both IsConfirmed and
        /// IsExpired false.
        /// </summary>
        public bool IsConfirmed => string.Equals(Status, "confirmed", StringComparison.OrdinalIgnoreCase);
        public bool IsExpired => string.Equals(Status, "expired", StringComparison.OrdinalIgnoreCase);
    }
}
