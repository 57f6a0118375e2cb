// Stand-in for the platform's web server, written from the add-in's calls: sign-in with a
// PHPSESSID cookie, the signed-in user's projects and presentations, and the model and metadata
// uploads. Users, projects and presentations come from data.json (setting "Data"); sessions live in
// memory; uploads are stored under the folder of the setting "Uploads", one folder per project.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarbevelPlatform;

public static class PlatformServer
{
    private const string SessionCookie = "PHPSESSID";

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        var app = builder.Build();

        var dataPath = app.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
        var data = JsonSerializer.Deserialize<PlatformData>(File.ReadAllText(dataPath),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
        var uploads = app.Configuration["Uploads"] ?? Path.Combine(Path.GetTempPath(), "garbevel-platform-uploads");
        var sessions = new ConcurrentDictionary<string, User>();

        User? SignedIn(HttpContext http) =>
            http.Request.Cookies.TryGetValue(SessionCookie, out var id) && sessions.TryGetValue(id, out var user) ? user : null;
        string ProjectFolder(int projectId) => Path.Combine(uploads, projectId.ToString());
        bool HasModel(int projectId) =>
            Directory.Exists(ProjectFolder(projectId)) && Directory.EnumerateFiles(ProjectFolder(projectId), "*_chunks.json").Any();

        // Session, then the form, then the project, which must be the user's.
        async Task<(Project? Project, IFormCollection? Form, IResult? Refusal)> CheckUploadAsync(HttpContext http)
        {
            if (SignedIn(http) is not { } user)
                return (null, null, Refuse(401, "Not signed in."));
            if (!http.Request.HasFormContentType)
                return (null, null, Refuse(400, "Expected a multipart form."));
            var form = await http.Request.ReadFormAsync();
            int.TryParse(form["project_id"], out var projectId);
            var project = data.Projects.FirstOrDefault(p => p.Id == projectId && p.Users.Contains(user.Email));
            return project == null
                ? (null, null, Refuse(403, $"Project {projectId} is not assigned to your account."))
                : (project, form, null);
        }

        app.MapPost("/api/admin/login.php", (LoginRequest login, HttpContext http) =>
        {
            var user = data.Users.FirstOrDefault(u =>
                string.Equals(u.Email, login.Email, StringComparison.OrdinalIgnoreCase) && u.Password == login.Password);
            if (user == null)
                return Refuse(401, "Invalid email or password.");
            var sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            sessions[sessionId] = user;
            http.Response.Cookies.Append(SessionCookie, sessionId, new CookieOptions { Path = "/", HttpOnly = true });
            return Results.Json(new { ok = true, user = new { name = user.Name, email = user.Email }, session_id = sessionId });
        });

        app.MapGet("/api/admin/projects.php", (HttpContext http) => SignedIn(http) is not { } user
            ? Refuse(401, "Not signed in.")
            : Results.Json(new
            {
                ok = true,
                projects = data.Projects.Where(p => p.Users.Contains(user.Email)).Select(p => new
                {
                    id = p.Id,
                    title = p.Title,
                    client_name = p.ClientName,
                    status = p.Status,
                    presentation_count = p.PresentationCount,
                    has_model = HasModel(p.Id)
                })
            }));

        app.MapGet("/api/admin/presentations.php", (HttpContext http) => SignedIn(http) is not { } user
            ? Refuse(401, "Not signed in.")
            : Results.Json(new
            {
                ok = true,
                presentations = data.Presentations.Where(p => p.Users.Contains(user.Email))
                    .Select(p => new { id = p.Id, title = p.Title, client_name = p.ClientName, status = p.Status })
            }));

        app.MapPost("/api/bim_upload.php", async (HttpContext http) =>
        {
            var (project, form, refusal) = await CheckUploadAsync(http);
            if (refusal != null)
                return refusal;
            var index = form!.Files.FirstOrDefault(f => f.FileName.EndsWith("_chunks.json", StringComparison.Ordinal));
            if (index == null)
                return Refuse(400, "The chunk index (_chunks.json) did not arrive.");
            JsonNode? listed;
            using (var stream = index.OpenReadStream())
                listed = JsonNode.Parse(stream);
            var arrived = form.Files.Select(f => Path.GetFileName(f.FileName)).ToHashSet();
            foreach (var chunk in listed?["chunks"]?.AsArray() ?? new JsonArray())
            {
                foreach (var name in new[] { (string?)chunk?["bin"], (string?)chunk?["stats"] })
                {
                    if (name == null || !arrived.Contains(name))
                        return Refuse(400, $"{name} is listed in the chunk index but did not arrive.");
                }
            }

            await StoreAsync(ProjectFolder(project!.Id), form.Files);
            return Results.Json(new { ok = true, files = form.Files.Count });
        });

        app.MapPost("/api/bim_metadata_upload.php", async (HttpContext http) =>
        {
            var (project, form, refusal) = await CheckUploadAsync(http);
            if (refusal != null)
                return refusal;
            if (form!.Files.Count == 0)
                return Refuse(400, "No metadata file arrived.");
            JsonNode? metadata;
            try
            {
                using var gzip = new GZipStream(form.Files[0].OpenReadStream(), CompressionMode.Decompress);
                metadata = JsonNode.Parse(gzip);
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException)
            {
                return Refuse(400, "The metadata is not gzipped JSON.");
            }

            await StoreAsync(ProjectFolder(project!.Id), form.Files);
            return Results.Json(new { ok = true, element_count = metadata?["by_element_id"]?.AsObject().Count ?? 0 });
        });

        return app;
    }

    private static IResult Refuse(int status, string error) => Results.Json(new { ok = false, error }, statusCode: status);

    private static async Task StoreAsync(string folder, IFormFileCollection files)
    {
        Directory.CreateDirectory(folder);
        foreach (var file in files)
        {
            await using var target = File.Create(Path.Combine(folder, Path.GetFileName(file.FileName)));
            await file.CopyToAsync(target);
        }
    }

    private sealed record LoginRequest(string? Email, string? Password);

    private sealed record User(string Email, string Password, string Name);

    private sealed record Project(int Id, string Title, string ClientName, string Status, int PresentationCount, string[] Users);

    private sealed record Presentation(int Id, string Title, string ClientName, string Status, string[] Users);

    private sealed record PlatformData(User[] Users, Project[] Projects, Presentation[] Presentations);
}
