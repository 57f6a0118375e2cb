/*
 * Checks that GarbevelConfigStore saves and loads export settings, that older key names still
 * load, and how GarbevelApiConfig picks, normalises and extends the platform URL and parses server
 * replies. All tests share one settings file at GetConfigPath(). The constructor starts each test
 * with that file absent. Dispose removes it and clears OHANADB_PLATFORM_URL, so neither carries
 * into the next test.
 */
using JallaTo.Services;
using Xunit;

namespace GARBEVEL.Architecture.Tests;

public class ConfigTests : IDisposable
{
    /// <summary>
    /// Read once, after TestEnvironment's module initializer has moved the home folders, so the
    /// path lies under TestEnvironment.Root, as the first assertion checks.
    /// </summary>
    private static readonly string ConfigPath = GarbevelApiConfig.GetConfigPath();

    public ConfigTests()
    {
        // File.Delete throws when the folder is missing but not when only the file is, so the
        // folder is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.Delete(ConfigPath);
    }

    public void Dispose()
    {
        File.Delete(ConfigPath);
        Environment.SetEnvironmentVariable("OHANADB_PLATFORM_URL", null);
    }

    [Fact]
    public void Settings_round_trip_and_older_presentation_keys_still_load()
    {
        Assert.StartsWith(TestEnvironment.Root, ConfigPath);
        GarbevelConfigStore.Save(new GarbevelExportSettings
        {
            PlatformUrl = "http://127.0.0.1:5080/",
            PresentationId = 9,
            ProjectTitle = "Tower",
            ExportDirectory = "/exports",
            UploadAfterExport = false,
            UserEmail = "ana@example.com",
            SessionId = "abc"
        });

        var loaded = GarbevelConfigStore.Load();

        Assert.Equal("http://127.0.0.1:5080", loaded.PlatformUrl);
        // ProjectId was never set, yet it is expected to load as 9, taken from PresentationId.
        Assert.Equal((9, 9, "Tower"), (loaded.ProjectId, loaded.PresentationId, loaded.ProjectTitle));
        Assert.Equal(("/exports", false, "ana@example.com", "abc"),
            (loaded.ExportDirectory, loaded.UploadAfterExport, loaded.UserEmail, loaded.SessionId));

        // An older file has presentationTitle instead of projectTitle, no projectId and a blank
        // exportDirectory. The title is expected in both title fields, UploadAfterExport defaults
        // to true, and the folder falls back under Documents.
        File.WriteAllText(ConfigPath, "{\"presentationId\": 4, \"presentationTitle\": \"Old\", \"exportDirectory\": \" \"}");
        loaded = GarbevelConfigStore.Load();
        Assert.Equal((4, 4, "Old", "Old", true), (loaded.ProjectId, loaded.PresentationId, loaded.ProjectTitle, loaded.PresentationTitle, loaded.UploadAfterExport));
        Assert.Equal(Path.Combine(TestEnvironment.Root, "Documents", "GARBEVEL_Architecture_Export"), loaded.ExportDirectory);

        // Unreadable JSON is expected to give default settings rather than an exception.
        File.WriteAllText(ConfigPath, "{ not json");
        Assert.Equal(0, GarbevelConfigStore.Load().ProjectId);
    }

    [Fact]
    public void Platform_url_comes_from_the_variable_then_export_json_and_is_normalised()
    {
        // With no file and no variable the built-in address is used. A file value loses its spaces
        // and trailing slash, and the variable wins over the file.
        Assert.Equal("https://garbevel-platform.example", GarbevelApiConfig.ResolvePlatformUrl());
        File.WriteAllText(ConfigPath, "{\"platformUrl\": \" http://127.0.0.1:5080/ \"}");
        Assert.Equal("http://127.0.0.1:5080", GarbevelApiConfig.ResolvePlatformUrl());
        Environment.SetEnvironmentVariable("OHANADB_PLATFORM_URL", "http://127.0.0.1:6000/");
        Assert.Equal("http://127.0.0.1:6000", GarbevelApiConfig.ResolvePlatformUrl());

        Assert.Equal("https://garbevel-platform.example", GarbevelApiConfig.NormalizePlatformUrl("https://MOCKUP-HOST.example/app"));
        // A blank argument falls back to the resolved URL, which is still the variable's value set
        // above.
        Assert.Equal("http://127.0.0.1:6000/api/bim_upload.php", GarbevelApiConfig.UploadUrl(" "));
        Assert.Equal("http://h/api/admin/login.php", GarbevelApiConfig.AdminApiUrl("http://h/", "login.php"));
    }

    [Fact]
    public void Api_answers_are_parsed_or_explained()
    {
        Assert.True(GarbevelApiConfig.TryParseApiJson("\uFEFF {\"ok\": true}", out var json, out _));
        Assert.True((bool)json["ok"]);
        Assert.True(GarbevelApiConfig.TryParseApiJson("Notice: x in y.php\n{\"ok\": false}", out json, out _));
        Assert.False((bool)json["ok"]);

        Assert.False(GarbevelApiConfig.TryParseApiJson("  ", out _, out var error));
        Assert.Equal("Empty server response.", error);
        Assert.False(GarbevelApiConfig.TryParseApiJson("<!DOCTYPE html>", out _, out error));
        Assert.StartsWith("Server returned a web page instead of API data.", error);
        // Trace: "Fatal error" (11 characters), the newline shown as a space (1) and 88 x's make
        // 100 characters before "...".
        Assert.False(GarbevelApiConfig.TryParseApiJson("Fatal error\n" + new string('x', 200), out _, out error));
        Assert.Equal("Unexpected server response: Fatal error " + new string('x', 88) + "...", error);
    }
}
