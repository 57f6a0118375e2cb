/*
 * Makes sure the process has a WPF Application and stores a lazily loaded brand font in its
 * resources under a fixed key.
 */
using System.Windows;
using System.Windows.Media;

namespace JallaTo;

public static class WpfBootstrap
{
    private static readonly object Gate = new();
    private static FontFamily? _brandFont;

    public static FontFamily BrandFont =>
        _brandFont ??= LoadBrandFont();

    public static void EnsureApplication()
    {
        lock (Gate)
        {
            if (Application.Current != null)
            {
                RegisterBrandFontResource(Application.Current);
                return;
            }
            // Constructing it makes it Application.Current, so later calls return early, and
            // OnExplicitShutdown keeps it alive when windows close.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            RegisterBrandFontResource(app);
        }
    }

    private static void RegisterBrandFontResource(Application? app)
    {
        if (app?.Resources == null || app.Resources.Contains("GarbevelBrandFont"))
            return;
        app.Resources["GarbevelBrandFont"] = BrandFont;
    }

    private static FontFamily LoadBrandFont()
    {
        try
        {
            return new FontFamily(
                new Uri("pack://application:,,,/GARBEVEL.Architecture;component/Resources/Fonts/Baloo2.ttf"),
                "./#Baloo 2");
        }
        catch
        {
            // Falls back to looking up the family by name among installed fonts.
            return new FontFamily("Baloo 2");
        }
    }
}
