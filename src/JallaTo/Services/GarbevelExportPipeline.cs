/*
 * Exports a Revit document to a folder as chunked geometry files, gzipped JSON metadata and a
 * geometry stub, all named with a prefix built from the sanitized title and the local time. Run
 * collects non-type elements that pass GarbevelElementFilter.ShouldExport, moves topography and
 * hardscape to the end, extracts and consolidates world meshes for each element, and records them
 * in a RumInstancedGeometryV2 that writes the chunks. The output is checked on disk before
 * metadata is written. Exceptions are caught in Run and returned in GarbevelExportResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using BeldeVel;

namespace JallaTo.Services
{
    /// <summary>
    /// Success is set only after every file has been written; on failure ErrorMessage holds a
    /// message for the user.
    /// </summary>
    public sealed class GarbevelExportResult
    {
        public bool Success { get; set; }
        public string ExportDirectory { get; set; }
        public string ExportPrefix { get; set; }
        public string ChunksIndexPath { get; set; }
        /// <summary>
        /// Counts elements that produced at least one mesh, not all collected elements.
        /// </summary>
        public int ElementCount { get; set; }
        /// <summary>
        /// Counts exported elements that WasPlaceholderMesh flagged.
        /// </summary>
        public int PlaceholderCount { get; set; }
        public string ErrorMessage { get; set; }
    }

    public static class GarbevelExportPipeline
    {
        public static GarbevelExportResult Run(Document doc, GarbevelExportSettings settings, IProgress<string> log)
        {
            var result = new GarbevelExportResult();

            try
            {
                // Same default folder as GarbevelConfigStore.Load, used when the settings hold no
                // folder.
                string exportDir = string.IsNullOrWhiteSpace(settings.ExportDirectory)
                    ? Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "GARBEVEL_Architecture_Export")
                    : settings.ExportDirectory;

                Directory.CreateDirectory(exportDir);

                // A blank title becomes "Model", and invalid file-name characters become
                // underscores before the yyyyMMdd_HHmmss local timestamp is appended.
                string safeTitle = SanitizeFileName(doc.Title);
                string prefix = safeTitle + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                result.ExportDirectory = exportDir;
                result.ExportPrefix = prefix;

                log?.Report("Reviewing your model…");

                var elements = new List<Element>();
                var hardscapeElements = new List<Element>();
                // An element id seen before is skipped, so each element is collected once.
                var seenExportIds = new HashSet<ElementId>();
                var collector = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType();
                foreach (Element element in collector)
                {
                    if (!GarbevelElementFilter.ShouldExport(element))
                        continue;
                    if (!seenExportIds.Add(element.Id))
                        continue;
                    // Site elements go into a separate list that is appended after the others, so
                    // they are processed and recorded last.
                    if (GarbevelElementFilter.IsTopographyElement(element)
                        || GarbevelElementFilter.IsHardscapeElement(element)
                        || GarbevelElementFilter.IsSiteHardscapeFloor(element))
                        hardscapeElements.Add(element);
                    else
                        elements.Add(element);
                }

                elements.AddRange(hardscapeElements);

                log?.Report("Building the 3D model (" + elements.Count.ToString(CultureInfo.InvariantCulture) + " items, fine detail)…");

                var artifacts = new RumInstancedGeometryV2();
                var exportedElements = new List<Element>(elements.Count);
                int elementCount = 0;
                int placeholderCount = 0;
                var counter = 0;
                foreach (Element element in elements)
                {
                    counter++;
                    // Progress is reported on the first element, every 25th and the last; for
                    // example, 60 elements report at 1, 25, 50 and 60.
                    if (counter == 1 || counter % 25 == 0 || counter == elements.Count)
                    {
                        log?.Report("Building the 3D model… " + counter.ToString(CultureInfo.InvariantCulture) + "/" + elements.Count.ToString(CultureInfo.InvariantCulture));
                    }

                    // Options are resolved per element, so different elements can be extracted at
                    // different detail levels.
                    Options options = GarbevelGeometryExtractor.ResolveOptions(element);
                    List<RumMesh> meshes = GarbevelGeometryExtractor.ExtractWorldMeshes(element, options);
                    meshes = GarbevelGeometryExtractor.ConsolidateWorldMeshes(meshes);
                    // An element with no meshes is skipped and not counted, but it stays in the
                    // elements list that is passed to metadata.
                    if (meshes.Count == 0)
                        continue;

                    if (WasPlaceholderMesh(element, meshes))
                        placeholderCount++;

                    string category = element.Category?.Name ?? "Generic";
                    // The key is the element id as an invariant string, the same format used as
                    // the metadata key, so geometry and metadata line up by id.
                    artifacts.RecordUnique(
                        element.Id.Value.ToString(CultureInfo.InvariantCulture),
                        meshes,
                        category,
                        RumInstancedGeometryV2.FlagsForCategory(category));

                    exportedElements.Add(element);
                    elementCount++;
                }

                result.ElementCount = elementCount;
                result.PlaceholderCount = placeholderCount;

                // Fail the export before writing files when no element produced geometry.
                if (!artifacts.HasGeometry)
                {
                    result.ErrorMessage =
                        "This model has no 3D geometry we can upload. Add visible building elements and try again.";
                    return result;
                }

                log?.Report("Saving the 3D model…");

                // "ft" with 0.3048 gives the linear unit and its factor to metres, the same pair
                // written in the geometry stub.
                result.ChunksIndexPath = artifacts.WriteChunkArtifacts(
                    exportDir,
                    prefix,
                    "ft",
                    0.3048,
                    safeTitle);
                // This check reads back from disk using the prefix naming the chunk writer is
                // expected to use.
                if (!ValidateRum1BOutput(exportDir, prefix, out string validationError))
                {
                    result.ErrorMessage = validationError;
                    return result;
                }

                log?.Report("Saving project details…");

                // Metadata covers every collected element, including ones that produced no
                // geometry, plus any ids that turn up in the chunk stats files.
                WriteMetadata(exportDir, prefix, doc, elementCount, placeholderCount, elements, exportedElements);
                WriteGeometryStub(exportDir, prefix, elementCount);

                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                // ExportDirectory and ExportPrefix may already be set when an exception happens
                // after they were assigned.
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// An element with a bounding box whose only mesh has exactly 72 vertices is counted as a
        /// placeholder; any other case, or an exception, gives false.
        /// </summary>
        private static bool WasPlaceholderMesh(Element element, List<RumMesh> meshes)
        {
            if (meshes == null || meshes.Count != 1 || element == null)
                return false;

            try
            {
                if (element.get_BoundingBox(null) == null)
                    return false;

                var mesh = meshes[0];
                return mesh?.vertices != null && mesh.vertices.Count == 72;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requires the prefix_chunks.json index and at least one non-empty .rum1b file with the
        /// prefix; empty .rum1b files do not count.
        /// </summary>
        private static bool ValidateRum1BOutput(string exportDir, string prefix, out string error)
        {
            error = null;
            string index = Path.Combine(exportDir, prefix + "_chunks.json");
            if (!File.Exists(index))
            {
                error = "The 3D model file list was not created. Please try again.";
                return false;
            }

            int binCount = 0;
            foreach (string bin in Directory.GetFiles(exportDir, prefix + "_*.rum1b"))
            {
                if (new FileInfo(bin).Length > 0)
                    binCount++;
            }

            if (binCount == 0)
            {
                error = "No 3D model files were created. Make sure the Revit model has visible geometry.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Metadata is keyed by element id, and the first element seen for an id wins. The model
        /// list is read first and the exported list adds only ids not yet present; the chunk stats
        /// then add any remaining ids. The JSON is written uncompressed and then copied to a .gz
        /// file.
        /// </summary>
        private static void WriteMetadata(
            string exportDir,
            string prefix,
            Document doc,
            int elementCount,
            int placeholderCount,
            IReadOnlyList<Element> modelElements,
            IReadOnlyList<Element> exportedElements)
        {
            var byElementId = new Dictionary<string, object>(StringComparer.Ordinal);
            var seenIds = new HashSet<string>(StringComparer.Ordinal);

            void AddElementMetadata(Element element)
            {
                if (element == null)
                    return;
                string id = element.Id.Value.ToString(CultureInfo.InvariantCulture);
                if (!seenIds.Add(id))
                    return;
                var meta = GarbevelMetadataExtractor.Extract(element, doc);
                byElementId[id] = GarbevelMetadataExtractor.ToJsonObject(meta, id);
            }

            if (modelElements != null)
            {
                foreach (Element element in modelElements)
                    AddElementMetadata(element);
            }

            if (exportedElements != null)
            {
                foreach (Element element in exportedElements)
                    AddElementMetadata(element);
            }

            // This must run after the chunk files are written, because it reads their stats
            // sidecars from the export folder.
            EnrichMetadataFromChunkStats(doc, exportDir, prefix, byElementId, seenIds);

            var root = new Dictionary<string, object>
            {
                ["schema"] = "rum_metadata_v1",
                ["geometry_format"] = "rum1b",
                ["geometry_manifest_schema"] = "rum_manifest_v2",
                ["project_title"] = doc.Title ?? "",
                ["exported_by"] = "GARBEVEL Architecture",
                ["revit_version"] = "2026",
                ["exported_at"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                ["element_count"] = elementCount,
                ["metadata_element_count"] = byElementId.Count,
                ["placeholder_count"] = placeholderCount,
                ["metadata_fields"] = new[] { "Mark", "Comments", "Description", "Type Name", "Family", "Family and Type", "Area", "Volume", "Length", "Category" },
                ["by_element_id"] = byElementId
            };

            string path = Path.Combine(exportDir, prefix + "_Metadata.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(root, Formatting.None), System.Text.Encoding.UTF8);
            CompressGzip(path);
        }

        /// <summary>
        /// Add metadata for any Revit element referenced in .rum1b chunk stats.
        /// </summary>
        private static void EnrichMetadataFromChunkStats(
            Document doc,
            string exportDir,
            string prefix,
            Dictionary<string, object> byElementId,
            HashSet<string> seenIds)
        {
            // Reads the element_ids array from each prefix_*.rum1b.json stats file and adds
            // metadata for ids that are still missing.
            string[] statFiles = Directory.GetFiles(exportDir, prefix + "_*.rum1b.json");
            foreach (string statPath in statFiles)
            {
                // A malformed file skips only the rest of that file; ids already added from it are
                // kept.
                try
                {
                    var stats = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(statPath));
                    var ids = stats["element_ids"];
                    if (!(ids is Newtonsoft.Json.Linq.JArray idArray))
                        continue;

                    foreach (Newtonsoft.Json.Linq.JToken token in idArray)
                    {
                        // Blank, already-seen or non-integer ids are skipped, as are ids with no
                        // element in the document; an id is marked as seen only after its element
                        // is found.
                        string id = token?.ToString()?.Trim();
                        if (string.IsNullOrWhiteSpace(id) || seenIds.Contains(id))
                            continue;
                        if (!long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long idValue))
                            continue;

                        var element = doc.GetElement(new ElementId(idValue));
                        if (element == null)
                            continue;

                        seenIds.Add(id);
                        var meta = GarbevelMetadataExtractor.Extract(element, doc);
                        byElementId[id] = GarbevelMetadataExtractor.ToJsonObject(meta, id);
                    }
                }
                catch
                {
                    // Ignore malformed stats.
                }
            }
        }

        /// <summary>
        /// Writes a geometry JSON with an empty elements array and a note pointing to the RUM1B
        /// chunks, then a gzipped copy of it.
        /// </summary>
        private static void WriteGeometryStub(string exportDir, string prefix, int elementCount)
        {
            var payload = new Dictionary<string, object>
            {
                ["schema"] = "rum_geometry_hybrid_v1",
                ["linear_unit"] = "ft",
                ["linear_unit_to_meters"] = 0.3048,
                ["elements"] = new object[] { },
                ["note"] = "Geometry served via RUM1B chunks; element_count=" + elementCount.ToString(CultureInfo.InvariantCulture)
            };

            string path = Path.Combine(exportDir, prefix + "_Geometry.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(payload, Formatting.None), System.Text.Encoding.UTF8);
            CompressGzip(path);
        }

        /// <summary>
        /// Writes jsonPath plus ".gz" next to the original, which is kept. The inner GZipStream is
        /// disposed first, so the gzip trailer is flushed before the file closes.
        /// </summary>
        private static void CompressGzip(string jsonPath)
        {
            byte[] raw = File.ReadAllBytes(jsonPath);
            using (var output = File.Create(jsonPath + ".gz"))
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                gzip.Write(raw, 0, raw.Length);
            }
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore and trims the result
        /// afterwards; a null or blank name gives "Model".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Model";

            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');

            return name.Trim();
        }
    }
}
