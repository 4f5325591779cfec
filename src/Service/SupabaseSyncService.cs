/*
 * Pushes a local workspace of projects, their standards and their measurements to a Supabase REST
 * backend, one row per item, and records the cloud row ids back onto the local objects.
 * UploadWorkspaceAsync walks each project, then its standards, then its measurements, because each
 * child body needs the parent's cloud id from the step before. SendUpsertAsync does every write:
 * it inserts when an item has no cloud id and patches the existing row otherwise. The project URL
 * and key are loaded once in the constructor, and any error from reading them blocks every later
 * upload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using 光泽度Pro.Model;

namespace 光泽度Pro.Service
{
    public class SupabaseSyncService : ISyncService
    {
        private const string DefaultProjectUrl = "https://gloss-sync.example";
        private const string DefaultPublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

        /// <summary>
        /// The camel-case policy renames object properties only; the request bodies here are
        /// dictionaries, whose snake_case keys System.Text.Json writes unchanged.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        private readonly SupabaseAuthConfig _config;
        /// <summary>
        /// One client per service instance, reused for every request this instance sends.
        /// </summary>
        private readonly HttpClient _httpClient = new();
        /// <summary>
        /// Set only by LoadConfig when reading the config file throws; once set, every upload fails
        /// with this message before any request is sent.
        /// </summary>
        private string? _configError;

        public SupabaseSyncService()
        {
            // The config is read once here, so edits to the file take effect only for a newly
            // created service.
            _config = LoadConfig();
        }

        public Task<CloudHistoryDownloadResult> DownloadHistoryAsync(UserSession session)
        {
            // Reports success with no records, so callers see an empty cloud history rather than a
            // failure.
            return Task.FromResult(CloudHistoryDownloadResult.Success(Array.Empty<CloudHistoryRecord>(), "Supabase 同步不支持云端历史拉取"));
        }

        public async Task<SyncResult> UploadWorkspaceAsync(UserSession session, WorkspaceData workspace)
        {
            // Both the user id (written into every row as user_id) and the bearer token are
            // required before anything is sent.
            if (string.IsNullOrWhiteSpace(session.UserId) || string.IsNullOrWhiteSpace(session.AccessToken))
            {
                return SyncResult.Failure("请先登录后再同步");
            }

            if (_configError != null)
            {
                return SyncResult.Failure(_configError);
            }

            try
            {
                var projectCount = 0;
                var standardCount = 0;
                var measurementCount = 0;
                // Maps a standard's local Id to its cloud id and is shared across all projects in
                // this upload; a repeated local Id keeps the cloud id of whichever standard was
                // written last.
                var standardCloudIds = new Dictionary<string, string?>();

                foreach (var project in workspace.Projects)
                {
                    // The project's cloud id must be stored before its standards and measurements
                    // are built, because their bodies read project.CloudId as project_id.
                    project.CloudId = await UpsertProjectAsync(session, project);
                    projectCount++;

                    foreach (var standard in project.Standards)
                    {
                        standard.CloudId = await UpsertStandardAsync(session, project, standard);
                        standardCloudIds[standard.Id] = standard.CloudId;
                        standardCount++;
                    }

                    // The measurement rows link to the project's selected standard: when
                    // StandardMeasurementId matches a local standard Id just uploaded, its cloud
                    // id is used; otherwise standard_id is sent as null.
                    var activeStandardCloudId = !string.IsNullOrWhiteSpace(project.StandardMeasurementId)
                        && standardCloudIds.TryGetValue(project.StandardMeasurementId, out var mappedStandardId)
                        ? mappedStandardId
                        : null;

                    foreach (var measurement in project.Measurements)
                    {
                        measurement.CloudId = await UpsertMeasurementAsync(session, project, measurement, activeStandardCloudId);
                        measurementCount++;
                    }
                }

                // Reached only when every request succeeded; on failure the sync time is left
                // unchanged.
                workspace.LastSyncedAt = DateTime.Now;
                return SyncResult.Success(projectCount, standardCount, measurementCount);
            }
            catch (Exception ex)
            {
                // Any failed request ends the whole upload here. Cloud ids already assigned to
                // earlier items stay on them, so a later retry patches those rows instead of
                // inserting them again.
                return SyncResult.Failure("云同步失败：" + ex.Message);
            }
        }

        private async Task<string?> UpsertProjectAsync(UserSession session, ProjectData project)
        {
            // A project whose SaveDate is unset is stamped with the current time; the other fields
            // are sent as stored locally.
            var body = new Dictionary<string, object?>
            {
                ["user_id"] = session.UserId,
                ["local_id"] = project.Id,
                ["name"] = project.ProjectName,
                ["description"] = project.Description,
                ["tolerance20"] = project.Tolerance20,
                ["tolerance60"] = project.Tolerance60,
                ["tolerance85"] = project.Tolerance85,
                ["haze_factor"] = project.HazeFactor,
                ["is_active"] = project.IsActive,
                ["client_updated_at"] = FormatDateTime(project.SaveDate == default ? DateTime.Now : project.SaveDate)
            };

            return await SendUpsertAsync(session, "projects", project.CloudId, body);
        }

        private async Task<string?> UpsertStandardAsync(UserSession session, ProjectData project, MeasurementData standard)
        {
            // Whether the standard is selected locally is sent as is_active, and measured_at is
            // null when its Timestamp text cannot be parsed.
            var body = new Dictionary<string, object?>
            {
                ["user_id"] = session.UserId,
                ["project_id"] = project.CloudId,
                ["local_id"] = standard.Id,
                ["name"] = standard.Name,
                ["angle20"] = standard.Angle20,
                ["angle60"] = standard.Angle60,
                ["angle85"] = standard.Angle85,
                ["tolerance20"] = standard.Tolerance20,
                ["tolerance60"] = standard.Tolerance60,
                ["tolerance85"] = standard.Tolerance85,
                ["is_active"] = standard.IsSelected,
                ["measured_at"] = ParseTimestampOrNull(standard.Timestamp),
                ["client_updated_at"] = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture)
            };

            return await SendUpsertAsync(session, "standards", standard.CloudId, body);
        }

        private async Task<string?> UpsertMeasurementAsync(UserSession session, ProjectData project, MeasurementData measurement, string? activeStandardCloudId)
        {
            // Every measurement in the project receives the same standard_id, chosen once per
            // project by the caller.
            var body = new Dictionary<string, object?>
            {
                ["user_id"] = session.UserId,
                ["project_id"] = project.CloudId,
                ["standard_id"] = activeStandardCloudId,
                ["local_id"] = measurement.Id,
                ["name"] = measurement.Name,
                ["type"] = measurement.Type,
                ["angle20"] = measurement.Angle20,
                ["angle60"] = measurement.Angle60,
                ["angle85"] = measurement.Angle85,
                ["status"] = measurement.Status,
                ["status20"] = measurement.Status20,
                ["status60"] = measurement.Status60,
                ["status85"] = measurement.Status85,
                ["measured_at"] = ParseTimestampOrNull(measurement.Timestamp),
                ["client_updated_at"] = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture)
            };

            return await SendUpsertAsync(session, "measurements", measurement.CloudId, body);
        }

        private async Task<string?> SendUpsertAsync(UserSession session, string tableName, string? cloudId, Dictionary<string, object?> body)
        {
            // No cloud id means the row was never created, so it is inserted with POST; otherwise
            // it is updated with PATCH, filtered by id=eq.<cloudId> (escaped for the query
            // string). Both requests ask only for the id column back.
            var method = string.IsNullOrWhiteSpace(cloudId) ? HttpMethod.Post : HttpMethod.Patch;
            var path = string.IsNullOrWhiteSpace(cloudId)
                ? $"/rest/v1/{tableName}?select=id"
                : $"/rest/v1/{tableName}?id=eq.{Uri.EscapeDataString(cloudId)}&select=id";

            using var request = CreateJsonRequest(session, method, path, body);
            // A non-success status throws with the server's error text, which UploadWorkspaceAsync
            // turns into its failure message.
            using var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(ParseSupabaseError(json));
            }

            // For a PATCH, an empty or id-less reply keeps the existing cloud id; for a POST, the
            // fallback is null.
            return ParseReturnedId(json, cloudId);
        }

        private HttpRequestMessage CreateJsonRequest(UserSession session, HttpMethod method, string path, Dictionary<string, object?> body)
        {
            // The path starts with "/", so resolving it against ProjectUrl replaces any path part
            // of that URL and keeps only its scheme and host.
            var request = new HttpRequestMessage(method, new Uri(new Uri(_config.ProjectUrl), path))
            {
                Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json")
            };

            request.Headers.TryAddWithoutValidation("apikey", _config.PublishableKey);
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + session.AccessToken);
            // return=representation makes PostgREST send the affected rows back, which is where
            // ParseReturnedId finds the new id.
            request.Headers.TryAddWithoutValidation("Prefer", "return=representation");
            return request;
        }

        private SupabaseAuthConfig LoadConfig()
        {
            // The config file is looked for under the user's Documents folder in the application's
            // Data subfolder.
            var configPath = Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "光泽度Pro", "Data"),
                "auth_config.json");

            try
            {
                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath, Encoding.UTF8);
                    var config = JsonSerializer.Deserialize<SupabaseAuthConfig>(json);
                    // A file missing ProjectUrl or PublishableKey falls through silently to the
                    // defaults, with no error recorded.
                    if (!string.IsNullOrWhiteSpace(config?.ProjectUrl) && !string.IsNullOrWhiteSpace(config.PublishableKey))
                    {
                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only an exception while reading or parsing the file records an error; a missing
                // file does not.
                _configError = "云同步配置读取失败：" + ex.Message;
            }

            // Reached for a missing, incomplete or unreadable file.
            return new SupabaseAuthConfig
            {
                ProjectUrl = DefaultProjectUrl,
                PublishableKey = DefaultPublishableKey
            };
        }

        /// <summary>
        /// Accepts either an array of rows (from return=representation) or a single object, and
        /// reads the "id" string from the first row. Example: [{"id":"abc"}] gives "abc", while []
        /// or an empty body gives fallbackId.
        /// </summary>
        private static string? ParseReturnedId(string json, string? fallbackId)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return fallbackId;
            }

            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
            {
                return root[0].TryGetProperty("id", out var idElement)
                    ? idElement.GetString() ?? fallbackId
                    : fallbackId;
            }

            if (root.ValueKind == JsonValueKind.Object)
            {
                return root.TryGetProperty("id", out var idElement)
                    ? idElement.GetString() ?? fallbackId
                    : fallbackId;
            }

            return fallbackId;
        }

        /// <summary>
        /// Returns the first non-blank string among the error fields, in the order message, msg,
        /// details, hint, code. Example: {"code":"23505","message":"duplicate key"} gives
        /// "duplicate key". Invalid JSON, or a root that is not an object, makes TryGetProperty or
        /// Parse throw; the empty catch swallows that and the raw body is returned.
        /// </summary>
        private static string ParseSupabaseError(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return "Supabase 请求失败";
            }

            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                foreach (var key in new[] { "message", "msg", "details", "hint", "code" })
                {
                    if (root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
                    {
                        var text = value.GetString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            return text;
                        }
                    }
                }
            }
            catch
            {
            }

            return json;
        }

        /// <summary>
        /// The default DateTime is replaced by the current time. Otherwise the value is converted
        /// with its local offset and written in the round-trip "O" format.
        /// </summary>
        private static string FormatDateTime(DateTime value)
        {
            return value == default
                ? DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture)
                : new DateTimeOffset(value).ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null, empty or unparseable text yields null. Text without a zone is taken as local time,
        /// then written with its local offset in "O" format.
        /// </summary>
        private static string? ParseTimestampOrNull(string? timestamp)
        {
            if (DateTime.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var value))
            {
                return new DateTimeOffset(value).ToString("O", CultureInfo.InvariantCulture);
            }

            return null;
        }
    }
}
