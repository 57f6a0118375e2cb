/*
 * Runs when the ribbon button is pressed. It takes the document behind the active UI document and
 * fails with a message when there is none. Otherwise it loads the settings afresh and shows the
 * export window modally.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using JallaTo.Services;
using JallaTo.UI;

namespace JallaTo.Commands
{
    /// <summary>
    /// The "Upload 3D model" button: opens the export window on the active document.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdExportToMelnomex : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiApp = commandData.Application;
            // The ?. means that having no active UI document and having no document both end in
            // the failure branch below.
            var document = uiApp.ActiveUIDocument?.Document;
            if (document == null)
            {
                message = "Open a model before uploading it.";
                return Result.Failed;
            }

            new GarbevelExportWindow(uiApp, document, GarbevelConfigStore.Load()).ShowDialog();
            // ShowDialog blocks until the window closes, and Succeeded is returned whatever
            // happened inside it, a cancel included.
            return Result.Succeeded;
        }
    }
}
