/*
 * Sends a finished export to the platform as two multipart POSTs through the shared session
 * client. The first carries the chunk index, every chunk and stats file it names, and the geometry
 * file, tagged with project and presentation ids. The second carries the gzipped metadata for the
 * same project. UploadExportAsync builds the file lists, calls PostFilesAsync for each request and
 * folds the answers into one result. Only the first request decides Success; the second sets
 * HasMetadata and extends the message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace JallaTo.Services
{
    /// <summary>
    /// Publishes an export through the signed-in platform session: the model files first, then the
    /// metadata. Failures come back as a false flag plus a message instead of an exception.
    /// </summary>
    public static class GarbevelUploadClient
    {
        public static async Task<GarbevelUploadResult> UploadExportAsync(GarbevelExportResult export, GarbevelExportSettings settings)
        {
            var result = new GarbevelUploadResult();
            // Invariant culture keeps the id as plain digits in any locale, and both requests
            // reuse this string.
            var projectId = settings.ProjectId.ToString(CultureInfo.InvariantCulture);
            List<string> files;
            try
            {
                // Reading or parsing the chunk index can throw, and a chunk without a bin or stats
                // name makes Path.Combine throw; either way nothing is sent and Success stays
                // false.
                files = ListModelFiles(export);
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
                return result;
            }

            var fields = new Dictionary<string, string>
            {
                ["project_id"] = projectId,
                ["presentation_id"] = settings.PresentationId.ToString(CultureInfo.InvariantCulture)
            };
            // An error here returns before the metadata step, so metadata is never sent without
            // the model files.
            var error = await PostFilesAsync(GarbevelApiConfig.UploadUrl(settings.PlatformUrl), fields, "files[]", files).ConfigureAwait(false);
            if (error != null)
            {
                result.Message = error;
                return result;
            }

            // Set before the metadata request, so from here on a failed metadata upload still
            // counts as a successful upload.
            result.Success = true;
            var metadataPath = Path.Combine(export.ExportDirectory, export.ExportPrefix + "_Metadata.json.gz");
            error = await PostFilesAsync(
                GarbevelApiConfig.MetadataUploadUrl(settings.PlatformUrl),
                new Dictionary<string, string> { ["project_id"] = projectId },
                "metadata",
                new[] { metadataPath }).ConfigureAwait(false);
            result.HasMetadata = error == null;
            // The count includes the index and geometry files: one chunk with a metadata error "X"
            // gives "Uploaded 4 model file(s); the metadata did not upload: X".
            result.Message = $"Uploaded {files.Count} model file(s)"
                + (error == null ? " and the metadata." : "; the metadata did not upload: " + error);
            return result;
        }

        /// <summary>
        /// The chunk index, each chunk and stats file it lists, and the geometry stub.
        /// </summary>
        private static List<string> ListModelFiles(GarbevelExportResult export)
        {
            // The order is the index, then each chunk's bin and stats names joined to the export
            // folder, then the geometry file. Two chunks give 1 + 4 + 1 = 6 paths, and an index
            // without "chunks" gives just 2.
            var files = new List<string> { export.ChunksIndexPath };
            var index = JObject.Parse(File.ReadAllText(export.ChunksIndexPath));
            foreach (var chunk in index["chunks"] ?? new JArray())
            {
                files.Add(Path.Combine(export.ExportDirectory, chunk.Value<string>("bin")));
                files.Add(Path.Combine(export.ExportDirectory, chunk.Value<string>("stats")));
            }

            files.Add(Path.Combine(export.ExportDirectory, export.ExportPrefix + "_Geometry.json.gz"));
            return files;
        }

        /// <summary>Returns null on success, otherwise the reason.</summary>
        private static async Task<string> PostFilesAsync(
            string url,
            IDictionary<string, string> fields,
            string partName,
            IEnumerable<string> paths)
        {
            try
            {
                using (var form = new MultipartFormDataContent())
                {
                    foreach (var field in fields)
                    {
                        form.Add(new StringContent(field.Value), field.Key);
                    }

                    foreach (var path in paths)
                    {
                        // Each file is read fully into memory and sent under the same part name
                        // with only its file name, so the server sees no folders.
                        form.Add(new ByteArrayContent(File.ReadAllBytes(path)), partName, Path.GetFileName(path));
                    }

                    using (var response = await GarbevelPlatformSession.Http.PostAsync(url, form).ConfigureAwait(false))
                    {
                        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // A 401 is checked before the body is parsed, so an expired session gets
                        // its own message whatever the body holds.
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            return "Session expired — sign in again.";
                        }

                        // Any other status is judged by the body alone. When TryParseApiJson
                        // refuses it, its reason is returned as the error.
                        if (!GarbevelApiConfig.TryParseApiJson(text, out var json, out var err))
                        {
                            return err;
                        }

                        // A missing or non-true "ok" counts as failure, reported with the server's
                        // "error" text when it gave one.
                        if (!json.Value<bool?>("ok").GetValueOrDefault())
                        {
                            return json.Value<string>("error") ?? "Upload failed.";
                        }

                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures of the file reads and of the request itself end here as their message,
                // never as an exception to the caller.
                return ex.Message;
            }
        }
    }
}
