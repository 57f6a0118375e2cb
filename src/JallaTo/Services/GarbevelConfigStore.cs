/*
 * Reads and writes the JSON settings file at the path from GarbevelApiConfig.GetConfigPath,
 * mapping it to and from a GarbevelExportSettings object. Load starts from a default export folder
 * under My Documents and overwrites fields only from keys in the file. Save writes the project*
 * and presentation* key pairs with the same values, and Load reads projectId before
 * presentationId, so files written with either naming load.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace JallaTo.Services
{
    /// <summary>
    /// Loads and saves the shared GARBEVEL config and export settings.
    /// </summary>
    public static class GarbevelConfigStore
    {
        public static GarbevelExportSettings Load()
        {
            var settings = new GarbevelExportSettings
            {
                ExportDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "GARBEVEL_Architecture_Export")
            };

            // An exception partway through keeps the values already assigned and the defaults for
            // the rest; for example, a projectId that cannot convert to an int stops the load
            // before titles, email and session are read.
            try
            {
                string path = GarbevelApiConfig.GetConfigPath();
                if (!File.Exists(path))
                    return settings;

                var doc = JObject.Parse(File.ReadAllText(path));
                // The default already resolved OHANADB_PLATFORM_URL, then this file's platformUrl.
                settings.PlatformUrl = GarbevelApiConfig.NormalizePlatformUrl(settings.PlatformUrl);
                // projectId wins over presentationId: a file with only presentationId 42 gives
                // ProjectId 42, and a file with neither gives 0.
                settings.ProjectId = doc.Value<int?>("projectId")
                    ?? doc.Value<int?>("presentationId")
                    ?? 0;
                settings.ProjectTitle = doc.Value<string>("projectTitle")
                    ?? doc.Value<string>("presentationTitle")
                    ?? "";
                // The presentation fields copy the project fields, so both names hold the same
                // value after a load.
                settings.PresentationId = settings.ProjectId;
                settings.PresentationTitle = settings.ProjectTitle;
                settings.UserEmail = doc.Value<string>("userEmail") ?? "";
                settings.SessionId = doc.Value<string>("sessionId") ?? "";

                // A missing, empty or whitespace exportDirectory keeps the My Documents default.
                string dir = doc.Value<string>("exportDirectory");
                if (!string.IsNullOrWhiteSpace(dir))
                    settings.ExportDirectory = dir;

                // A missing key turns upload-after-export on.
                settings.UploadAfterExport = doc.Value<bool?>("uploadAfterExport") ?? true;
            }
            catch
            {
                // keep defaults
            }

            return settings;
        }

        public static void Save(GarbevelExportSettings settings)
        {
            string path = GarbevelApiConfig.GetConfigPath();
            // GetDirectoryName returns null for a root path, in which case the path itself is
            // passed.
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? path);

            // A ProjectId of zero or less falls back to PresentationId, and a null ProjectTitle
            // falls back to PresentationTitle and then to an empty string; both key pairs get the
            // same results.
            var doc = new JObject
            {
                ["platformUrl"] = settings.PlatformUrl?.Trim(),
                ["projectId"] = settings.ProjectId > 0 ? settings.ProjectId : settings.PresentationId,
                ["projectTitle"] = settings.ProjectTitle ?? settings.PresentationTitle ?? "",
                ["presentationId"] = settings.ProjectId > 0 ? settings.ProjectId : settings.PresentationId,
                ["presentationTitle"] = settings.ProjectTitle ?? settings.PresentationTitle ?? "",
                ["exportDirectory"] = settings.ExportDirectory,
                ["uploadAfterExport"] = settings.UploadAfterExport,
                ["userEmail"] = settings.UserEmail ?? "",
                ["sessionId"] = settings.SessionId ?? ""
            };

            // The whole file is overwritten, so any keys not listed above are dropped.
            File.WriteAllText(path, doc.ToString(Newtonsoft.Json.Formatting.Indented));
        }
    }
}
