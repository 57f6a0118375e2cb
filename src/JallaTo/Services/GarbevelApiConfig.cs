/*
 * Works out which server address the exporter talks to, builds its API endpoint URLs, and turns
 * raw server replies into JSON objects with readable error text. The address comes from an
 * environment variable first, then from a platformUrl key in a JSON file under the local
 * application data folder, then from a built-in default. NormalizePlatformUrl strips trailing
 * slashes and replaces the mockup host with the default, and every endpoint builder goes through
 * it. The same file can also supply a presentation id, and GarbevelExportSettings takes its
 * default address from this lookup.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace JallaTo.Services
{
    public static class GarbevelApiConfig
    {
        private const string ConfigDirName = "MelnomexDB";
        private const string ConfigFileName = "export.json";

        public static string ResolvePlatformUrl()
        {
            // The environment value wins over the file. It is returned trimmed and without
            // trailing slashes, but it does not pass through NormalizePlatformUrl here; the
            // endpoint builders normalize it later.
            var env = Environment.GetEnvironmentVariable("OHANADB_PLATFORM_URL");
            if (!string.IsNullOrWhiteSpace(env))
            {
                return env.Trim().TrimEnd('/');
            }

            // If the config file is missing, unreadable or malformed, the empty catch swallows the
            // error, so the lookup falls through to the default instead of throwing.
            try
            {
                var path = GetConfigPath();
                if (File.Exists(path))
                {
                    var parsed = JObject.Parse(File.ReadAllText(path));
                    var url = parsed.Value<string>("platformUrl");
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        // This cannot loop, because NormalizePlatformUrl calls back into this
                        // method only for a blank argument, and url is non-blank here.
                        return NormalizePlatformUrl(url.Trim().TrimEnd('/'));
                    }
                }
            }
            catch
            {
            }

            return "https://garbevel-platform.example";
        }

        /// <summary>
        /// The mockup host serves HTML only — API calls must target GARBEVEL Studio.
        /// </summary>
        public static string NormalizePlatformUrl(string platformUrl)
        {
            // A blank argument falls back to ResolvePlatformUrl. Otherwise all trailing slashes
            // are removed. The host check is a case-insensitive substring match anywhere in the
            // URL.
            var url = string.IsNullOrWhiteSpace(platformUrl)
                ? ResolvePlatformUrl()
                : platformUrl.Trim().TrimEnd('/');

            if (url.Contains("mockup-host.example", StringComparison.OrdinalIgnoreCase))
            {
                return "https://garbevel-platform.example";
            }

            return url;
        }

        public static bool TryParseApiJson(string body, out JObject json, out string errorMessage)
        {
            json = null;
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(body))
            {
                errorMessage = "Empty server response.";
                return false;
            }

            // A leading byte-order mark or whitespace would otherwise defeat both the '<' check
            // and the strict parse.
            var trimmed = body.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            if (trimmed.StartsWith("<", StringComparison.Ordinal))
            {
                errorMessage = "Server returned a web page instead of API data. Use https://garbevel-platform.example (GARBEVEL Studio), not the Northwind mockup URL.";
                return false;
            }

            if (TryParseJsonObject(trimmed, out json))
            {
                return true;
            }

            // This handles JSON wrapped in other text by cutting from the first '{' to the last
            // '}'. For a body like cb({"ok":true}); the first parse fails, and the slice
            // {"ok":true} then parses.
            var brace = trimmed.IndexOf('{');
            var end = trimmed.LastIndexOf('}');
            if (brace >= 0 && end > brace && TryParseJsonObject(trimmed.Substring(brace, end - brace + 1), out json))
            {
                return true;
            }

            errorMessage = "Unexpected server response: " + SummarizeBody(trimmed);
            return false;
        }

        /// <summary>
        /// Any parse exception, including one for a top-level JSON array that JObject.Parse
        /// rejects, becomes false with json left null.
        /// </summary>
        private static bool TryParseJsonObject(string text, out JObject json)
        {
            json = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            try
            {
                json = JObject.Parse(text);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string SummarizeBody(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "(empty)";
            }

            // Line breaks become spaces so the summary fits on one line. A 250-character body
            // yields its first 100 characters plus "...".
            var oneLine = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return oneLine.Length > 100 ? oneLine.Substring(0, 100) + "..." : oneLine;
        }

        /// <summary>
        /// Returns 0 when the file is missing, when the key is absent or null, or when reading,
        /// parsing or converting throws. Callers cannot tell these cases apart.
        /// </summary>
        public static int ResolvePresentationId()
        {
            try
            {
                var path = GetConfigPath();
                if (!File.Exists(path))
                {
                    return 0;
                }

                var json = JObject.Parse(File.ReadAllText(path));
                return json.Value<int?>("presentationId") ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        public static string GetConfigPath()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(folder, ConfigDirName, ConfigFileName);
        }

        public static Uri NormalizePlatformUri(string platformUrl)
        {
            var url = NormalizePlatformUrl(platformUrl);
            // The trailing '/' makes relative paths resolved against this Uri append after the
            // last segment instead of replacing it.
            return new Uri(url + "/");
        }

        public static string AdminApiUrl(string platformUrl, string script)
        {
            var url = NormalizePlatformUrl(platformUrl);
            // script is appended as given, with no escaping and no slash handling.
            return url + "/api/admin/" + script;
        }

        public static string UploadUrl(string platformUrl = null)
        {
            var url = NormalizePlatformUrl(platformUrl);
            return url + "/api/bim_upload.php";
        }

        public static string MetadataUploadUrl(string platformUrl = null)
        {
            var url = NormalizePlatformUrl(platformUrl);
            return url + "/api/bim_metadata_upload.php";
        }

        /// <summary>
        /// A call with no arguments binds to this overload rather than the optional-parameter one.
        /// It forwards null, so the address is resolved from the environment or the file.
        /// </summary>
        public static string UploadUrl()
        {
            return UploadUrl(null);
        }
    }

    /// <summary>
    /// Carries one export's choices between the window, the config store and the export and upload
    /// steps. Every new instance runs ResolvePlatformUrl for its default address, so constructing
    /// one reads the environment and possibly the config file.
    /// </summary>
    public sealed class GarbevelExportSettings
    {
        // Project assignment comes from GARBEVEL Studio API; API target is overridable via export.json.
        public string PlatformUrl { get; set; } = GarbevelApiConfig.ResolvePlatformUrl();
        /// <summary>
        /// The export window fills ProjectId and PresentationId both from the chosen project's Id.
        /// </summary>
        public int ProjectId { get; set; }
        public int PresentationId { get; set; }
        public string ProjectTitle { get; set; } = "";
        public string PresentationTitle { get; set; } = "";
        public string ExportDirectory { get; set; } = "";
        public bool UploadAfterExport { get; set; } = true;
        public string UserEmail { get; set; } = "";
        public string SessionId { get; set; } = "";
    }
}
