/*
 * Registers a ribbon tab, panel and one push button when the host starts, and the button runs a
 * command class from this same assembly. Startup is refused with a dialog on any other host
 * version. Any exception during setup is shown and becomes a failed result, and shutdown does
 * nothing.
 */
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace JallaTo
{
    /// <summary>
    /// Main entry point for the GARBEVEL Architecture Revit Add-in.
    /// Creates the "GARBEVEL Architecture" ribbon tab with the "Upload 3D model" button.
    /// Validates that the active Revit version is 2026 before initializing.
    /// </summary>
    public class GarbevelApp : IExternalApplication
    {
        private const string TabName = "GARBEVEL Architecture";
        private const string PanelName = "Upload";

        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                // --- Version gate: only allow Revit 2026 ---
                var appVersion = app.ControlledApplication?.VersionNumber ?? "";
                // Ordinal prefix test. A null application or version becomes the empty string,
                // which fails the test and shows the unknown-version text.
                if (!appVersion.StartsWith("2026", StringComparison.Ordinal))
                {
                    TaskDialog.Show(TabName,
                        "Este complemento solo es compatible con Autodesk Revit 2026.\n\n" +
                        "Versión detectada: " + (string.IsNullOrWhiteSpace(appVersion) ? "desconocida" : appVersion));
                    return Result.Failed;
                }

                // CreateRibbonTab throws when the tab already exists, so that exception is
                // ignored.
                try { app.CreateRibbonTab(TabName); } catch { /* already exists */ }

                // Reuses a panel with the same name instead of adding a second one to the tab.
                RibbonPanel panel = null;
                foreach (var p in app.GetRibbonPanels(TabName))
                {
                    if (p.Name == PanelName) { panel = p; break; }
                }
                if (panel == null)
                {
                    panel = app.CreateRibbonPanel(TabName, PanelName);
                }

                var assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

                // The last argument is the full name of the command class the host loads from
                // assemblyPath on click, and it must match that class exactly.
                var btnData = new PushButtonData(
                    "btnGarbevelExport",
                    "Upload 3D\nmodel",
                    assemblyPath,
                    "JallaTo.Commands.CmdExportToMelnomex")
                {
                    ToolTip = "Upload the active 3D model and publish it to Melnomex DB.",
                    LongDescription = "Upload your Revit model for interactive Melnomex presentations (3D views, sun study, and more). POWERED BY DRANEREX"
                };

                // AddItem returns a general ribbon item, so the cast is needed before the images
                // can be set.
                if (panel.AddItem(btnData) is PushButton pushBtn)
                {
                    pushBtn.LargeImage = LoadBitmap("Resources/garbevel_export_32.png");
                    pushBtn.Image = LoadBitmap("Resources/garbevel_export_16.png");
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show(TabName, "Error al iniciar: " + ex.Message);
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// Returns null when the file is missing or fails to load, leaving that icon unset. OnLoad
        /// reads the whole file during EndInit so it is not held open, and Freeze makes the image
        /// read-only and usable from other threads.
        /// </summary>
        private static BitmapImage? LoadBitmap(string relativePath)
        {
            try
            {
                var assemblyDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
                var fullPath = System.IO.Path.Combine(assemblyDir, relativePath);
                if (!System.IO.File.Exists(fullPath)) return null;
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(fullPath, UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }
    }
}
