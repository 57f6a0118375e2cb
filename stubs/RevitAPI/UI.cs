// Stand-in for Revit's UI API (Autodesk.Revit.UI, ApplicationServices, Attributes), which can't be
// had outside Revit: the add-in's entry points, a ribbon that records what is added to it, and a
// TaskDialog that writes to the console instead of blocking.
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public ControlledApplication(string versionNumber)
        {
            VersionNumber = versionNumber;
        }

        public string VersionNumber { get; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication(string versionNumber)
        {
            ControlledApplication = new ControlledApplication(versionNumber);
        }

        public ControlledApplication ControlledApplication { get; }

        /// <summary>Throws when the tab already exists.</summary>
        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName))
                throw new ArgumentException("The tab " + tabName + " already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => new List<RibbonPanel>(Tab(tabName));

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            Tab(tabName).Add(panel);
            return panel;
        }

        private List<RibbonPanel> Tab(string tabName) =>
            _tabs.TryGetValue(tabName, out var panels) ? panels : throw new ArgumentException("No tab " + tabName + ".");
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        public RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public RibbonItem AddItem(PushButtonData itemData)
        {
            var button = new PushButton(itemData);
            _items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public abstract class RibbonItem { }

    public class PushButton : RibbonItem
    {
        /// <summary>
        /// Only the assembly and class are copied from the data; the name, text, tooltip and long
        /// description are dropped, though Revit's button carries them.
        /// </summary>
        internal PushButton(PushButtonData data)
        {
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public static class TaskDialog
    {
        /// <summary>
        /// Returns nothing and never waits, whereas Revit's TaskDialog.Show shows a modal dialog
        /// and returns a TaskDialogResult.
        /// </summary>
        public static void Show(string title, string mainInstruction) =>
            Console.WriteLine(title + ": " + mainInstruction);
    }
}
