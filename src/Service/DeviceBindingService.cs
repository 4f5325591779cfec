/*
 * Lists and binds the signed-in user's devices through an HTTP backend, and reports every outcome
 * as an AuthOperationResult instead of throwing. Each public call first checks the session token
 * and then sends a request with a Bearer header to the base URL. A non-success HTTP status becomes
 * a failure message taken from the body. On a success status, the body's "code" field is checked
 * before the device data is parsed. The parsing accepts several response shapes and both camelCase
 * and snake_case property names. CreateBindingRequest builds the payload that BindDeviceAsync
 * posts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using 光泽度Pro.Model;

namespace 光泽度Pro.Service
{
    public sealed class DeviceBindingService
    {
        /// <summary>
        /// Returned for a 404 in place of any message in the body, so a missing endpoint is
        /// reported as the binding feature being unavailable.
        /// </summary>
        private const string DeviceApiUnavailableMessage = "当前后端尚未启用设备绑定接口。";
        /// <summary>
        /// One client per service instance, reused by every request this instance sends.
        /// </summary>
        private readonly HttpClient _httpClient = new();
        /// <summary>
        /// Stored without a trailing slash, because BuildUri appends a path that always starts with
        /// "/".
        /// </summary>
        private readonly string _apiBaseUrl;

        public DeviceBindingService(string apiBaseUrl = "https://api.device-portal.example")
        {
            // A blank argument falls back to the default; otherwise the value is trimmed and its
            // trailing slashes are removed, so "host/api// " becomes "host/api".
            _apiBaseUrl = string.IsNullOrWhiteSpace(apiBaseUrl)
                ? "https://api.device-portal.example"
                : apiBaseUrl.Trim().TrimEnd('/');
        }

        /// <summary>
        /// Returns the devices the server lists for this session; an empty list is still a success.
        /// </summary>
        public async Task<AuthOperationResult<IReadOnlyList<BoundDevice>>> GetMyDevicesAsync(UserSession session)
        {
            // A missing session or a blank token fails here without any network call.
            if (!HasToken(session))
            {
                return AuthOperationResult<IReadOnlyList<BoundDevice>>.Failure("请先登录后查看我的设备");
            }

            try
            {
                using var request = CreateAuthorizedRequest(HttpMethod.Get, "/api/devices/my", session.AccessToken);
                using var response = await _httpClient.SendAsync(request);
                // The body is read before the status check so that an error response can supply
                // its own message.
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    return AuthOperationResult<IReadOnlyList<BoundDevice>>.Failure(ParseApiError(response, body, "获取我的设备失败"));
                }

                // A 2xx response can still carry an error code; EnsureApiCodeOk then throws, and
                // the catch below turns that into a failure.
                EnsureApiCodeOk(body);
                return AuthOperationResult<IReadOnlyList<BoundDevice>>.Success(ParseDeviceList(body), "");
            }
            catch (Exception ex)
            {
                // Catches network errors, JSON parse errors and the code check's
                // InvalidOperationException, and prefixes each with the operation name.
                return AuthOperationResult<IReadOnlyList<BoundDevice>>.Failure($"获取我的设备失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Posts the binding request and returns the device the server echoes back, or one rebuilt
        /// from the request when the server sends none.
        /// </summary>
        public async Task<AuthOperationResult<BoundDevice>> BindDeviceAsync(UserSession session, DeviceBindingRequest binding)
        {
            if (!HasToken(session))
            {
                return AuthOperationResult<BoundDevice>.Failure("请先登录后绑定设备");
            }

            // The server-side key is required; CreateBindingRequest always fills it.
            if (string.IsNullOrWhiteSpace(binding.DeviceId))
            {
                return AuthOperationResult<BoundDevice>.Failure("设备缺少可绑定的唯一标识");
            }

            try
            {
                // The body is serialized with JsonOptions, so property names go out in camelCase.
                using var request = CreateAuthorizedJsonRequest(HttpMethod.Post, "/api/devices/bind", session.AccessToken, binding);
                using var response = await _httpClient.SendAsync(request);
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    return AuthOperationResult<BoundDevice>.Failure(ParseApiError(response, body, "绑定设备失败"));
                }

                EnsureApiCodeOk(body);
                // Null when the response has no object with an id. An empty 2xx body makes
                // JsonDocument.Parse throw, so that case ends in the catch instead.
                BoundDevice? device = ParseSingleDevice(body);
                // The fallback assumes the caller became Owner, marks the device Online and stamps
                // it with the local time.
                device ??= new BoundDevice
                {
                    DeviceId = binding.DeviceId,
                    Alias = binding.Alias,
                    ProductKind = binding.ProductKind,
                    ModelName = binding.ModelName,
                    SerialNumber = binding.SerialNumber,
                    FirmwareVersion = binding.FirmwareVersion,
                    Role = DeviceBindingRole.Owner,
                    TransportKind = binding.TransportKind,
                    TransportId = binding.TransportId,
                    OnlineStatus = BoundDeviceOnlineStatus.Online,
                    LastSeenAt = DateTime.Now
                };

                return AuthOperationResult<BoundDevice>.Success(device, "设备已绑定");
            }
            catch (Exception ex)
            {
                return AuthOperationResult<BoundDevice>.Failure($"绑定设备失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Derives a device id of the form "kind:source". For example, product kind "Gloss Meter"
        /// and serial " SN-01/A " give "glossmeter:sn-01a".
        /// </summary>
        public static DeviceBindingRequest CreateBindingRequest(
            string? productKind,
            string? modelName,
            string? serialNumber,
            string? transportKind,
            string? transportId,
            string? alias = "",
            string? firmwareVersion = "")
        {
            // Prefers the normalized serial, then the transport id. With neither, a 32-hex-digit
            // GUID is used, so repeated calls for the same device produce different ids.
            string stableSource = FirstNonEmpty(
                NormalizeToken(serialNumber),
                NormalizeToken(transportId),
                Guid.NewGuid().ToString("N"));
            // A blank kind becomes "device". A kind made only of characters that NormalizeToken
            // drops leaves an empty prefix before the colon.
            string deviceId = $"{(string.IsNullOrWhiteSpace(productKind) ? "device" : NormalizeToken(productKind))}:{stableSource}";

            // Alias falls back to the model name, then the serial number, then the derived id.
            return new DeviceBindingRequest
            {
                DeviceId = deviceId,
                ProductKind = productKind,
                ModelName = modelName,
                SerialNumber = serialNumber,
                StableIdentifier = stableSource,
                FirmwareVersion = firmwareVersion,
                Alias = FirstNonEmpty(alias, modelName, serialNumber, deviceId),
                TransportKind = transportKind,
                TransportId = transportId
            };
        }

        private static bool HasToken(UserSession? session)
        {
            return session is not null && !string.IsNullOrWhiteSpace(session.AccessToken);
        }

        /// <summary>
        /// TryAddWithoutValidation adds the token to the header as given, without format checks.
        /// </summary>
        private HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string path, string accessToken)
        {
            var request = new HttpRequestMessage(method, BuildUri(path));
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {accessToken}");
            return request;
        }

        private HttpRequestMessage CreateAuthorizedJsonRequest(HttpMethod method, string path, string accessToken, object body)
        {
            var request = CreateAuthorizedRequest(method, path, accessToken);
            request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
            return request;
        }

        /// <summary>
        /// A path without a leading slash gets one, so "api/x" and "/api/x" build the same URI.
        /// </summary>
        private Uri BuildUri(string path)
        {
            string normalizedPath = path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
            return new Uri(_apiBaseUrl + normalizedPath);
        }

        /// <summary>
        /// Looks for the array first at data.devices, then at root.devices, then at a root "data"
        /// array, and finally accepts a bare top-level array.
        /// </summary>
        private static IReadOnlyList<BoundDevice> ParseDeviceList(string json)
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            JsonElement data = TryGetObject(root, "data", root);
            JsonElement array = TryGetArray(data, "devices", default);
            if (array.ValueKind != JsonValueKind.Array)
            {
                // When "data" is not an object, data is the root itself, so this second lookup
                // repeats the first before trying root.data.
                array = TryGetArray(root, "devices", TryGetArray(root, "data", default));
            }

            // data can only be an array when the root itself is an array, because TryGetObject
            // returns either an object or the root.
            if (array.ValueKind != JsonValueKind.Array && data.ValueKind == JsonValueKind.Array)
            {
                array = data;
            }

            if (array.ValueKind != JsonValueKind.Array)
            {
                // A body with no recognizable array yields an empty list, not a failure.
                return Array.Empty<BoundDevice>();
            }

            var result = new List<BoundDevice>();
            foreach (JsonElement item in array.EnumerateArray())
            {
                // Items that are not objects, or that lack any id field, are skipped silently.
                BoundDevice? device = ParseDevice(item);
                if (device is not null)
                {
                    result.Add(device);
                }
            }

            return result;
        }

        /// <summary>
        /// Takes data.device, then data, then the root, whichever is the first object found along
        /// that chain.
        /// </summary>
        private static BoundDevice? ParseSingleDevice(string json)
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            JsonElement data = TryGetObject(root, "data", root);
            JsonElement item = TryGetObject(data, "device", data);
            return ParseDevice(item);
        }

        /// <summary>
        /// Maps one JSON object to a BoundDevice, trying camelCase, snake_case and short aliases
        /// for each field; returns null for non-objects or when no id is present.
        /// </summary>
        private static BoundDevice? ParseDevice(JsonElement item)
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // A numeric id such as 42 is accepted, because TryGetString returns a number's raw
            // text.
            string deviceId = FirstNonEmpty(
                TryGetString(item, "deviceId"),
                TryGetString(item, "device_id"),
                TryGetString(item, "id"));
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return null;
            }

            // The online value has three states: absent or unparseable maps to Unknown, not to
            // Offline.
            bool? online = TryGetBool(item, "online");
            DateTime? lastSeenAt = TryGetDateTime(item, "lastSeenAt") ?? TryGetDateTime(item, "last_seen_at");
            return new BoundDevice
            {
                DeviceId = deviceId,
                Alias = FirstNonEmpty(TryGetString(item, "alias"), TryGetString(item, "name")),
                ProductKind = FirstNonEmpty(TryGetString(item, "productKind"), TryGetString(item, "product_kind")),
                ModelName = FirstNonEmpty(TryGetString(item, "modelName"), TryGetString(item, "model_name"), TryGetString(item, "model")),
                SerialNumber = FirstNonEmpty(TryGetString(item, "serialNumber"), TryGetString(item, "serial_number"), TryGetString(item, "sn")),
                FirmwareVersion = FirstNonEmpty(TryGetString(item, "firmwareVersion"), TryGetString(item, "firmware_version")),
                Role = ParseRole(FirstNonEmpty(TryGetString(item, "role"), TryGetString(item, "bindingRole"))),
                OnlineStatus = online == true
                    ? BoundDeviceOnlineStatus.Online
                    : online == false
                        ? BoundDeviceOnlineStatus.Offline
                        : BoundDeviceOnlineStatus.Unknown,
                LastSeenAt = lastSeenAt,
                GatewayType = FirstNonEmpty(TryGetString(item, "gatewayType"), TryGetString(item, "gateway_type")),
                GatewayId = FirstNonEmpty(TryGetString(item, "gatewayId"), TryGetString(item, "gateway_id")),
                TransportKind = FirstNonEmpty(TryGetString(item, "transportKind"), TryGetString(item, "transport_kind")),
                TransportId = FirstNonEmpty(TryGetString(item, "transportId"), TryGetString(item, "transport_id"))
            };
        }

        /// <summary>
        /// The match ignores case and surrounding spaces; an empty or unrecognized role maps to
        /// None.
        /// </summary>
        private static DeviceBindingRole ParseRole(string value)
        {
            return value.Trim().ToLowerInvariant() switch
            {
                "owner" => DeviceBindingRole.Owner,
                "operator" => DeviceBindingRole.Operator,
                "viewer" => DeviceBindingRole.Viewer,
                _ => DeviceBindingRole.None
            };
        }

        /// <summary>
        /// Returns the fallback when the element is not an object, the property is missing, or the
        /// property is not an object.
        /// </summary>
        private static JsonElement TryGetObject(JsonElement element, string propertyName, JsonElement fallback)
        {
            return element.ValueKind == JsonValueKind.Object
                   && element.TryGetProperty(propertyName, out JsonElement child)
                   && child.ValueKind == JsonValueKind.Object
                ? child
                : fallback;
        }

        private static JsonElement TryGetArray(JsonElement element, string propertyName, JsonElement fallback)
        {
            return element.ValueKind == JsonValueKind.Object
                   && element.TryGetProperty(propertyName, out JsonElement child)
                   && child.ValueKind == JsonValueKind.Array
                ? child
                : fallback;
        }

        /// <summary>
        /// Numbers come back as their raw JSON text, booleans as "true" or "false", and null,
        /// objects and arrays as "".
        /// </summary>
        private static string TryGetString(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out JsonElement child))
            {
                return "";
            }

            return child.ValueKind switch
            {
                JsonValueKind.String => child.GetString() ?? "",
                JsonValueKind.Number => child.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => ""
            };
        }

        /// <summary>
        /// Strings go through bool.TryParse, which ignores case. Integers map to true when
        /// non-zero, while a non-integer number such as 1.5 yields null.
        /// </summary>
        private static bool? TryGetBool(JsonElement element, string propertyName)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(propertyName, out JsonElement child))
            {
                return null;
            }

            return child.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String when bool.TryParse(child.GetString(), out bool value) => value,
                JsonValueKind.Number when child.TryGetInt32(out int value) => value != 0,
                _ => null
            };
        }

        /// <summary>
        /// Parses with the current culture's rules; a missing or unparseable value gives null.
        /// </summary>
        private static DateTime? TryGetDateTime(JsonElement element, string propertyName)
        {
            string raw = TryGetString(element, propertyName);
            return DateTime.TryParse(raw, out DateTime value) ? value : null;
        }

        /// <summary>
        /// Throws when the body carries a "code" other than 0 or 200. An empty body, a non-object
        /// root or a missing code passes. A body that is not JSON throws from Parse.
        /// </summary>
        private static void EnsureApiCodeOk(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("code", out JsonElement codeElement))
            {
                return;
            }

            // Accepts numeric codes and numeric strings such as "200". Anything unparseable
            // becomes 0 and therefore passes; for example, code 401 throws with the body's message
            // or "code=401".
            int code = codeElement.ValueKind == JsonValueKind.Number && codeElement.TryGetInt32(out int value)
                ? value
                : int.TryParse(codeElement.ToString(), out int parsed) ? parsed : 0;

            if (code == 0 || code == 200)
            {
                return;
            }

            throw new InvalidOperationException(ParseApiError(json, $"接口返回错误 code={code}"));
        }

        /// <summary>
        /// Takes the first non-blank of root message, msg and error, then data.message and
        /// data.error, and finally the fallback.
        /// </summary>
        private static string ParseApiError(string json, string fallback)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return fallback;
            }

            try
            {
                using var doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                JsonElement data = TryGetObject(root, "data", root);
                return FirstNonEmpty(
                    TryGetString(root, "message"),
                    TryGetString(root, "msg"),
                    TryGetString(root, "error"),
                    TryGetString(data, "message"),
                    TryGetString(data, "error"),
                    fallback);
            }
            catch
            {
                // A body that is not JSON, such as an HTML error page, yields the fallback.
                return fallback;
            }
        }

        /// <summary>
        /// A 404 always maps to the unavailable-endpoint message, whatever the body says.
        /// </summary>
        private static string ParseApiError(HttpResponseMessage response, string json, string fallback)
        {
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return DeviceApiUnavailableMessage;
            }

            return ParseApiError(json, fallback);
        }

        /// <summary>
        /// Lowercases letters and digits and keeps '-', '_', ':' and '.'; every other character,
        /// including spaces and '/', is dropped. Non-ASCII letters count as letters and are kept.
        /// </summary>
        private static string NormalizeToken(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            var builder = new StringBuilder();
            foreach (char ch in value.Trim())
            {
                if (char.IsLetterOrDigit(ch))
                {
                    builder.Append(char.ToLowerInvariant(ch));
                }
                else if (ch is '-' or '_' or ':' or '.')
                {
                    builder.Append(ch);
                }
            }

            return builder.ToString();
        }

        private static string FirstNonEmpty(params string?[] values)
        {
            // Returns the first non-blank value unchanged, without trimming, or "" when every
            // value is blank.
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
        }

        /// <summary>
        /// Used only for serialization here; WriteIndented makes the request bodies multi-line.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
    }
}
