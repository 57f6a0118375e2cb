/*
 * Drives the GarbevelPlatform server through the client, session and upload classes, covering
 * sign-in, project lists, session restore, uploads and their error messages. PlatformServerFixture
 * starts the server in-process on loopback, once for the whole class. The signed-in session is
 * shared process state, so each test signs in or calls Reset before the calls it checks. The last
 * test runs its own small app with canned replies to cover web pages and the presentations
 * fallback.
 */
using GarbevelPlatform;
using JallaTo.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace GARBEVEL.Architecture.Tests;

/// <summary>The platform's stand-in server on 127.0.0.1, on a free port.</summary>
public sealed class PlatformServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit awaits before the first test of the class.
    /// </summary>
    private WebApplication _app;

    public string Url { get; private set; }
    public string Uploads { get; } = TestEnvironment.NewFolder();

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port, and the uploads folder is passed as a setting.
        _app = PlatformServer.Create(PlatformTests.Loopback("--Uploads", Uploads));
        await _app.StartAsync();
        // Read after StartAsync because the real port is known only then; exactly one binding is
        // expected.
        Url = _app.Urls.Single();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

public class PlatformTests : IClassFixture<PlatformServerFixture>
{
    private readonly PlatformServerFixture _server;

    public PlatformTests(PlatformServerFixture server) => _server = server;

    /// <summary>
    /// Binds to a free loopback port and logs only warnings; callers append their own arguments.
    /// </summary>
    internal static string[] Loopback(params string[] args) =>
        new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning" }.Concat(args).ToArray();

    private static GarbevelExportResult ExportSample(string folder) =>
        GarbevelExportPipeline.Run(StandInModel.Sample(), new GarbevelExportSettings { ExportDirectory = folder }, null);

    [Fact]
    public async Task Sign_in_and_list_the_users_projects()
    {
        // Spaces around the email are expected to be trimmed, and the session the login returns is
        // the one now held for this URL.
        var login = await GarbevelPlatformClient.LoginAsync(_server.Url, " ana@example.com ", "ana-pass");

        Assert.True(login.Success, login.Message);
        Assert.Equal(("Ana Ruiz", "ana@example.com"), (login.UserName, login.UserEmail));
        Assert.Equal(login.SessionId, GarbevelPlatformSession.CaptureSessionId(_server.Url));
        var (ok, message, projects) = await GarbevelPlatformClient.LoadProjectsWithFallbackAsync(_server.Url);
        Assert.True(ok, message);
        Assert.Equal("2 project(s) available.", message);
        // Labels join title and client with a middle dot and end with the id.
        Assert.Equal(new[] { "Harbor Tower · Acme Developments (#7)", "Riverside Library · City of Brookfield (#8)" },
            projects.Select(p => p.Label));

        // Signing in as another user replaces the session, and this user has no projects.
        await GarbevelPlatformClient.LoginAsync(_server.Url, "carla@example.com", "carla-pass");
        Assert.Equal("No projects assigned to your account.", (await GarbevelPlatformClient.LoadProjectsWithFallbackAsync(_server.Url)).Message);
    }

    [Fact]
    public async Task A_stored_session_is_restored_and_an_unknown_one_is_not()
    {
        var stored = (await GarbevelPlatformClient.LoginAsync(_server.Url, "ben@example.com", "ben-pass")).SessionId;

        // Reset drops the held session. ApplySession puts back the stored id, which the server
        // still accepts, while an id it never issued is refused.
        GarbevelPlatformSession.Reset();
        GarbevelPlatformSession.ApplySession(_server.Url, stored);
        Assert.True(await GarbevelPlatformClient.ValidateSessionAsync(_server.Url));

        GarbevelPlatformSession.Reset();
        GarbevelPlatformSession.ApplySession(_server.Url, "unknown");
        Assert.False(await GarbevelPlatformClient.ValidateSessionAsync(_server.Url));
    }

    [Fact]
    public async Task Publish_an_export_to_a_project()
    {
        var folder = TestEnvironment.NewFolder();
        var export = ExportSample(folder);
        await GarbevelPlatformClient.LoginAsync(_server.Url, "ana@example.com", "ana-pass");

        // Project 8 is assigned to this user. The files on the server must equal the export folder
        // minus the plain metadata and geometry JSON, so their gzip copies do go up.
        var upload = await GarbevelUploadClient.UploadExportAsync(export,
            new GarbevelExportSettings { PlatformUrl = _server.Url, ProjectId = 8, PresentationId = 8 });

        Assert.True(upload.Success, upload.Message);
        Assert.True(upload.HasMetadata, upload.Message);
        Assert.Equal("Uploaded 6 model file(s) and the metadata.", upload.Message);
        Assert.Equal(
            Directory.GetFiles(folder).Select(Path.GetFileName).Where(n => !n.EndsWith("_Metadata.json") && !n.EndsWith("_Geometry.json")).Order(),
            Directory.GetFiles(Path.Combine(_server.Uploads, "8")).Select(Path.GetFileName).Order());
        Assert.True((await GarbevelPlatformClient.LoadProjectsAsync(_server.Url)).Projects.Single(p => p.Id == 8).HasModel);
    }

    [Fact]
    public async Task Sign_in_and_upload_errors_are_reported()
    {
        var wrong = await GarbevelPlatformClient.LoginAsync(_server.Url, "ana@example.com", "nope");
        Assert.False(wrong.Success);
        Assert.Equal("Invalid email or password.", wrong.Message);

        var export = ExportSample(TestEnvironment.NewFolder());
        var settings = new GarbevelExportSettings { PlatformUrl = _server.Url, ProjectId = 9, PresentationId = 9 };
        // With no session, both listing and uploading must stop with the same message.
        GarbevelPlatformSession.Reset();
        Assert.Equal("Session expired — sign in again.", (await GarbevelPlatformClient.LoadProjectsWithFallbackAsync(_server.Url)).Message);
        Assert.Equal("Session expired — sign in again.", (await GarbevelUploadClient.UploadExportAsync(export, settings)).Message);

        await GarbevelPlatformClient.LoginAsync(_server.Url, "ana@example.com", "ana-pass");
        // Project 9 is not assigned, so the upload is refused and no folder for it appears.
        var refused = await GarbevelUploadClient.UploadExportAsync(export, settings);
        Assert.False(refused.Success);
        Assert.Equal("Project 9 is not assigned to your account.", refused.Message);
        Assert.False(Directory.Exists(Path.Combine(_server.Uploads, "9")));
    }

    [Fact]
    public async Task Web_pages_and_a_failing_projects_call_are_handled()
    {
        // A separate app: login answers with an HTML page, projects fails with status 500, and
        // presentations still answers.
        await using var responder = WebApplication.Create(Loopback());
        responder.MapPost("/api/admin/login.php", () => Results.Content("<!DOCTYPE html><html></html>", "text/html"));
        responder.MapGet("/api/admin/projects.php", () => Results.Json(new { ok = false, error = "Projects are offline." }, statusCode: 500));
        responder.MapGet("/api/admin/presentations.php", () => Results.Json(new
        {
            ok = true,
            presentations = new[] { new { id = 21, title = "Lobby", client_name = "Acme", status = "active" } }
        }));
        await responder.StartAsync();
        var url = responder.Urls.Single();

        var login = await GarbevelPlatformClient.LoginAsync(url, "ana@example.com", "ana-pass");
        Assert.StartsWith("Server returned a web page instead of API data.", login.Message);
        // Listing succeeds from the presentations reply, each presentation becoming a project with
        // one presentation and no model.
        var (ok, message, projects) = await GarbevelPlatformClient.LoadProjectsWithFallbackAsync(url);
        Assert.True(ok, message);
        Assert.Equal("1 project(s) available.", message);
        var project = Assert.Single(projects);
        Assert.Equal((21, "Lobby · Acme (#21)", 1, false), (project.Id, project.Label, project.PresentationCount, project.HasModel));
    }
}
