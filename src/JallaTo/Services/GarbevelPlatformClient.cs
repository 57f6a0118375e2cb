/*
 * Signs a user in to a platform's admin API and loads project or presentation lists, sharing one
 * login session across calls. GarbevelPlatformSession creates the HttpClient lazily and owns its
 * cookie container. Because the handler stores cookies from responses, the PHPSESSID cookie from
 * sign-in, or one added by ApplySession, goes out on later requests. LoginAsync resets that
 * session before it posts credentials. Each call parses the body with
 * GarbevelApiConfig.TryParseApiJson and treats a false or missing "ok" as failure, reporting
 * errors through its return value. LoadProjectsWithFallbackAsync turns to the presentations
 * endpoint when the projects call fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JallaTo.Services
{
    public static class GarbevelPlatformSession
    {
        /// <summary>
        /// Stays null until Http is first read, and becomes null again after Reset.
        /// </summary>
        static HttpClient _client;
        /// <summary>
        /// The same container instance is given to the handler, so cookies added by ApplySession or
        /// stored from responses reach later requests. CaptureSessionId reads from it, and Reset
        /// replaces it.
        /// </summary>
        static CookieContainer _cookies = new CookieContainer();

        public static HttpClient Http
        {
            get
            {
                // The client is built over whatever _cookies holds at this moment, so a client
                // created after Reset uses the new, empty container.
                if (_client == null)
                {
                    _client = CreateClient(_cookies);
                    EnsureClientHeaders(_client);
                }

                return _client;
            }
        }

        /// <summary>
        /// With UseCookies on, Set-Cookie headers in responses are stored in the container and sent
        /// back on matching requests. Compressed bodies are decoded before ReadAsStringAsync sees
        /// them.
        /// </summary>
        static HttpClient CreateClient(CookieContainer cookies)
        {
            var handler = new HttpClientHandler
            {
                CookieContainer = cookies,
                UseCookies = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
            };

            // A 30-minute timeout replaces HttpClient's default of 100 seconds.
            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
        }

        /// <summary>
        /// Each header is added only when it is not already present, so calling this again on the
        /// same client does not duplicate values.
        /// </summary>
        static void EnsureClientHeaders(HttpClient client)
        {
            if (client.DefaultRequestHeaders.UserAgent.Count == 0)
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd("GARBEVEL-Architecture-Revit/2026");
            }

            if (!client.DefaultRequestHeaders.Accept.Contains(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json")))
            {
                client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            }
        }

        /// <summary>
        /// Drops the whole session: the old client is disposed and its cookies are discarded. The
        /// next read of Http builds a fresh client over the new empty container. Any cookie applied
        /// before this call is lost.
        /// </summary>
        public static void Reset()
        {
            _client?.Dispose();
            _cookies = new CookieContainer();
            _client = null;
        }

        /// <summary>
        /// Restores a known session by adding a PHPSESSID cookie scoped to the normalized host with
        /// path "/". It returns without doing anything if either argument is blank. Call it after
        /// any Reset, since Reset throws the cookie away.
        /// </summary>
        public static void ApplySession(string platformUrl, string sessionId)
        {
            if (string.IsNullOrWhiteSpace(platformUrl) || string.IsNullOrWhiteSpace(sessionId))
            {
                return;
            }

            var uri = GarbevelApiConfig.NormalizePlatformUri(platformUrl);
            _cookies.Add(uri, new Cookie("PHPSESSID", sessionId.Trim(), "/", uri.Host));
        }

        /// <summary>
        /// Returns the value of the first non-blank PHPSESSID cookie the container would send to
        /// this URL. The cookie name is matched ignoring case. Returns "" when the URL is blank or
        /// no such cookie exists.
        /// </summary>
        public static string CaptureSessionId(string platformUrl)
        {
            if (string.IsNullOrWhiteSpace(platformUrl))
            {
                return "";
            }

            var uri = GarbevelApiConfig.NormalizePlatformUri(platformUrl);
            foreach (Cookie cookie in _cookies.GetCookies(uri))
            {
                if (string.Equals(cookie.Name, "PHPSESSID", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(cookie.Value))
                {
                    return cookie.Value;
                }
            }

            return "";
        }
    }

    public static class GarbevelPlatformClient
    {
        /// <summary>
        /// Never throws for request or parse failures; those become the result's Message with
        /// Success left false. Success is set only when the response parses and its "ok" field is
        /// true.
        /// </summary>
        public static async Task<GarbevelLoginResult> LoginAsync(string platformUrl, string email, string password)
        {
            var result = new GarbevelLoginResult();
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                result.Message = "Email and password are required.";
                return result;
            }

            // Resetting first means no stale session cookie is sent with the login. Any cookie the
            // login response sets then lands in a clean container.
            GarbevelPlatformSession.Reset();
            var url = GarbevelApiConfig.AdminApiUrl(platformUrl, "login.php");
            var body = new JObject
            {
                ["email"] = email.Trim(),
                ["password"] = password
            };

            try
            {
                using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                using (var response = await GarbevelPlatformSession.Http.PostAsync(url, content).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!GarbevelApiConfig.TryParseApiJson(text, out var json, out var err))
                    {
                        result.Message = err;
                        return result;
                    }

                    // A missing, null or false "ok" all become false here, so only an explicit
                    // true counts as signed in.
                    if (!json.Value<bool?>("ok").GetValueOrDefault())
                    {
                        result.Message = json.Value<string>("error") ?? "Sign in failed.";
                        return result;
                    }

                    var user = json["user"] as JObject;
                    result.Success = true;
                    result.UserName = user?.Value<string>("name") ?? "";
                    // Falls back to the trimmed email the user typed when the response has no user
                    // email.
                    result.UserEmail = user?.Value<string>("email") ?? email.Trim();
                    // A session_id in the body wins. Otherwise the id is taken from the cookie the
                    // login response just stored.
                    result.SessionId = json.Value<string>("session_id") ?? GarbevelPlatformSession.CaptureSessionId(platformUrl);
                    result.Message = "Signed in.";
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Probes the session through the projects endpoint. It returns true whenever that call
        /// succeeds, even when it lists zero projects.
        /// </summary>
        public static async Task<bool> ValidateSessionAsync(string platformUrl)
        {
            var (ok, _, _) = await LoadProjectsAsync(platformUrl).ConfigureAwait(false);
            return ok;
        }

        public static async Task<(bool Success, string Message, List<GarbevelProjectOption> Projects)> LoadProjectsWithFallbackAsync(
            string platformUrl)
        {
            var (ok, message, projects) = await LoadProjectsAsync(platformUrl).ConfigureAwait(false);
            if (ok)
            {
                return (true, message, projects);
            }

            var (presentationsOk, presentationMessage, presentations) =
                await LoadPresentationsAsync(platformUrl).ConfigureAwait(false);
            if (!presentationsOk || presentations == null)
            {
                // The projects failure message is preferred; the presentations message is used
                // only when that one is null.
                return (false, message ?? presentationMessage, null);
            }

            var fallback = new List<GarbevelProjectOption>();
            foreach (var p in presentations)
            {
                // Each presentation becomes one project option with the same id, a
                // PresentationCount of 1, and HasModel false.
                fallback.Add(new GarbevelProjectOption
                {
                    Id = p.Id,
                    Title = p.Title,
                    ClientName = p.ClientName,
                    Status = p.Status,
                    PresentationCount = 1,
                    HasModel = false
                });
            }

            if (fallback.Count == 0)
            {
                // An empty presentation list still counts as success, with an empty list rather
                // than null.
                return (true, "No projects assigned to your account.", fallback);
            }

            return (true, $"{fallback.Count} project(s) available.", fallback);
        }

        public static async Task<(bool Success, string Message, List<GarbevelProjectOption> Projects)> LoadProjectsAsync(
            string platformUrl)
        {
            var url = GarbevelApiConfig.AdminApiUrl(platformUrl, "projects.php");
            try
            {
                using (var response = await GarbevelPlatformSession.Http.GetAsync(url).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Unauthorized is checked before parsing, so an expired session gets its own
                    // message even when the body is not valid JSON.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        return (false, "Session expired — sign in again.", null);
                    }

                    if (!GarbevelApiConfig.TryParseApiJson(text, out var json, out var err))
                    {
                        return (false, err, null);
                    }

                    if (!json.Value<bool?>("ok").GetValueOrDefault())
                    {
                        return (false, json.Value<string>("error") ?? "Could not load projects.", null);
                    }

                    var projects = new List<GarbevelProjectOption>();
                    // If "projects" is missing or is not an array, the result is a successful,
                    // empty list.
                    var arr = json["projects"] as JArray;
                    if (arr != null)
                    {
                        foreach (var item in arr)
                        {
                            // A missing or null id becomes 0, so entries with no id, id 0 or a
                            // negative id are all skipped rather than added.
                            var id = item.Value<int?>("id") ?? 0;
                            if (id <= 0)
                            {
                                continue;
                            }

                            projects.Add(new GarbevelProjectOption
                            {
                                Id = id,
                                Title = item.Value<string>("title") ?? "",
                                ClientName = item.Value<string>("client_name") ?? "",
                                Status = item.Value<string>("status") ?? "",
                                PresentationCount = item.Value<int?>("presentation_count") ?? 0,
                                HasModel = item.Value<bool?>("has_model") == true
                            });
                        }
                    }

                    if (projects.Count == 0)
                    {
                        return (true, "No projects assigned to your account.", projects);
                    }

                    // For example, three valid entries give "3 project(s) available."
                    return (true, $"{projects.Count} project(s) available.", projects);
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message, null);
            }
        }

        public static async Task<(bool Success, string Message, List<GarbevelPresentationOption> Presentations)>
            LoadPresentationsAsync(string platformUrl)
        {
            // Follows the same request, status and parse sequence as LoadProjectsAsync, but reads
            // the "presentations" array.
            var url = GarbevelApiConfig.AdminApiUrl(platformUrl, "presentations.php");
            try
            {
                using (var response = await GarbevelPlatformSession.Http.GetAsync(url).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        return (false, "Session expired — sign in again.", null);
                    }

                    if (!GarbevelApiConfig.TryParseApiJson(text, out var json, out var err))
                    {
                        return (false, err, null);
                    }

                    if (!json.Value<bool?>("ok").GetValueOrDefault())
                    {
                        return (false, json.Value<string>("error") ?? "Could not load projects.", null);
                    }

                    var list = new List<GarbevelPresentationOption>();
                    var arr = json["presentations"] as JArray;
                    if (arr != null)
                    {
                        foreach (var item in arr)
                        {
                            // As with projects, entries without a positive id are skipped.
                            var id = item.Value<int?>("id") ?? 0;
                            if (id <= 0)
                            {
                                continue;
                            }

                            list.Add(new GarbevelPresentationOption
                            {
                                Id = id,
                                Title = item.Value<string>("title") ?? "",
                                ClientName = item.Value<string>("client_name") ?? "",
                                Status = item.Value<string>("status") ?? ""
                            });
                        }
                    }

                    // Zero valid entries is still a success and returns an empty list, which
                    // LoadProjectsWithFallbackAsync turns into an empty project list.
                    if (list.Count == 0)
                    {
                        return (true, "No projects assigned to your account.", list);
                    }

                    return (true, $"{list.Count} project(s) available.", list);
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message, null);
            }
        }
    }

    /// <summary>
    /// Holds the outcome of an upload: whether it succeeded, a message, and whether metadata was
    /// present.
    /// </summary>
    public sealed class GarbevelUploadResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public bool HasMetadata { get; set; }
    }
}
