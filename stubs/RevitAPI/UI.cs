// Stand-in for Revit's UI API (RevitAPIUI, AdWindows): dialogs print themselves and take their answers, picks and paths
// from the queues of Autodesk.Revit.StandIn.Interaction, which the host fills.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI.Selection;
using RevitArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.StandIn
{
    public static class Interaction
    {
        private static TextWriter output = Console.Out;

        public static Queue<string> Answers { get; } = new Queue<string>();
        public static Queue<string> Picks { get; } = new Queue<string>();
        public static Queue<string> OpenPaths { get; } = new Queue<string>();

        public static TextWriter Output
        {
            get => output;
            set => output = value ?? Console.Out;
        }

        public static void Reset()
        {
            Answers.Clear();
            Picks.Clear();
            OpenPaths.Clear();
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }

        public UIDocument OpenAndActivateDocument(string fileName) =>
            ActiveUIDocument = new UIDocument(this, Application.OpenDocumentFile(fileName));
    }

    public class UIDocument
    {
        internal UIDocument(UIApplication application, Document document)
        {
            Application = application;
            Document = document;
            Selection = new Selection.Selection(document);
        }

        public UIApplication Application { get; }
        public Document Document { get; }
        public Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveView = value != null && value.Document == Document ? value : throw new RevitArgumentException("The view is not a view of this document.");
        }
    }

    public enum TaskDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Retry = 4,
        Yes = 6,
        No = 7,
        Close = 8,
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003,
        CommandLink4 = 1004
    }

    public enum TaskDialogCommandLinkId
    {
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003,
        CommandLink4 = 1004
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32
    }

    public enum TaskDialogIcon
    {
        TaskDialogIconNone = 0,
        TaskDialogIconShield = 1,
        TaskDialogIconInformation = 2,
        TaskDialogIconError = 3,
        TaskDialogIconWarning = 4
    }

    // Prints itself, then takes the next queued answer if it fits (a button or command link name, or a link's text),
    // else its default: DefaultButton, else the first command link, else Yes, Ok, Close
    public class TaskDialog
    {
        private readonly List<(TaskDialogCommandLinkId Id, string Text)> links = new List<(TaskDialogCommandLinkId, string)>();

        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string FooterText { get; set; }
        public string VerificationText { get; set; }
        /// <summary>
        /// Only stored: the printout shows no icon for it.
        /// </summary>
        public TaskDialogIcon MainIcon { get; set; }
        /// <summary>
        /// Stored but never applied: the printout shows Title exactly as given, while Revit puts a
        /// prefix on the title when this is true.
        /// </summary>
        public bool TitleAutoPrefix { get; set; } = true;
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => links.Add((id, mainContent));
        /// <summary>
        /// Always false in this stub, whereas Revit reports whether the user ticked the
        /// verification box.
        /// </summary>
        public bool WasVerificationChecked() => false;

        public static TaskDialogResult Show(string title, string mainInstruction) => Show(title, mainInstruction, TaskDialogCommonButtons.None);

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        public TaskDialogResult Show()
        {
            var choices = new[] { TaskDialogCommonButtons.Ok, TaskDialogCommonButtons.Yes, TaskDialogCommonButtons.No,
                    TaskDialogCommonButtons.Cancel, TaskDialogCommonButtons.Retry, TaskDialogCommonButtons.Close }
                .Where(b => CommonButtons.HasFlag(b)).Select(b => (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), b.ToString())).ToList();
            if (choices.Count == 0 && links.Count == 0) choices.Add(TaskDialogResult.Close);

            TextWriter o = Interaction.Output;
            o.WriteLine("[TaskDialog] " + Title);
            foreach (string text in new[] { MainInstruction, MainContent, ExpandedContent, FooterText }.Where(t => !string.IsNullOrEmpty(t)))
                foreach (string line in text.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n'))
                    o.WriteLine("  " + line);
            foreach (var link in links) o.WriteLine("  [" + link.Id + "] " + link.Text);
            if (!string.IsNullOrEmpty(VerificationText)) o.WriteLine("  [ ] " + VerificationText);
            if (choices.Count > 0) o.WriteLine("  Buttons: " + string.Join(", ", choices));

            TaskDialogResult? fit(string answer)
            {
                foreach (var link in links)
                    if (string.Equals(link.Text, answer, StringComparison.OrdinalIgnoreCase) || string.Equals(link.Id.ToString(), answer, StringComparison.OrdinalIgnoreCase))
                        return (TaskDialogResult)link.Id;
                // links only: "Close" is the title bar's close button, which Revit answers with Cancel
                if (choices.Count == 0 && string.Equals(answer, "Close", StringComparison.OrdinalIgnoreCase)) return TaskDialogResult.Cancel;
                return choices.Cast<TaskDialogResult?>().FirstOrDefault(c => string.Equals(c.ToString(), answer, StringComparison.OrdinalIgnoreCase));
            }

            TaskDialogResult? result = Interaction.Answers.Count > 0 ? fit(Interaction.Answers.Peek()) : null;
            if (result != null) Interaction.Answers.Dequeue();
            else
                result = choices.Contains(DefaultButton) || links.Any(l => (int)l.Id == (int)DefaultButton) ? DefaultButton
                    : links.Count > 0 ? (TaskDialogResult)links[0].Id
                    : new[] { TaskDialogResult.Yes, TaskDialogResult.Ok, TaskDialogResult.Close }.Where(choices.Contains).DefaultIfEmpty(choices[0]).First();
            o.WriteLine("  -> " + result);
            return result.Value;
        }
    }

    public enum ItemSelectionDialogResult
    {
        Confirmed = 0,
        Canceled = 1,
        Failed = 2
    }

    // Returns the next queued path, else none
    public class FileOpenDialog
    {
        private ModelPath selected;

        public FileOpenDialog(string filter)
        {
            Filter = filter;
        }

        public string Filter { get; }
        public string Title { get; set; }

        /// <summary>
        /// No dialog is shown. The filter appears only in the printout, and a queued path is taken
        /// whether or not it matches the filter or names an existing file.
        /// </summary>
        public ItemSelectionDialogResult Show()
        {
            string path = Interaction.OpenPaths.Count > 0 ? Interaction.OpenPaths.Dequeue() : null;
            Interaction.Output.WriteLine("[FileOpenDialog] " + Title + " (" + Filter + ") -> " + (path ?? "cancelled"));
            selected = path == null ? null : new FilePath(path);
            return path == null ? ItemSelectionDialogResult.Canceled : ItemSelectionDialogResult.Confirmed;
        }

        public ModelPath GetSelectedModelPath() => selected;
    }

    public class RibbonItem
    {
        private readonly Autodesk.Windows.RibbonItem windowsItem;

        internal RibbonItem(string name, string text)
        {
            Name = name;
            ItemText = text;
            windowsItem = new Autodesk.Windows.RibbonItem { Text = text };
        }

        public string Name { get; }
        public string ItemText { get; }

        // Non-public, found by reflection on the items AddItem returns
        internal Autodesk.Windows.RibbonItem getRibbonItem() => windowsItem;
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name, data.Text)
        {
            ClassName = data.ClassName;
            AssemblyName = data.AssemblyName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string ClassName { get; }
        public string AssemblyName { get; }
        public string AvailabilityClassName { get; }
    }

    public abstract class RibbonItemData
    {
        internal RibbonItemData(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Text { get; set; }
    }

    // Images are kept as plain objects: nothing here needs WPF (absent under Mono) until they are read
    public class PushButtonData : RibbonItemData
    {
        private object image, largeImage;

        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)image; set => image = value; }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)largeImage; set => largeImage = value; }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public IList<RibbonItem> GetItems() => items.ToList();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Revit's panels also take other kinds of item, such as pulldown and split buttons.
            // This stub rejects anything that is not push button data.
            if (!(itemData is PushButtonData data)) throw new RevitArgumentException("The stand-in only adds push buttons.");
            if (items.Any(i => i.Name == data.Name)) throw new RevitArgumentException("The panel already has an item named '" + data.Name + "'.");
            var button = new PushButton(data);
            items.Add(button);
            return button;
        }
    }

    // Tabs also go to Autodesk.Windows.ComponentManager.Ribbon.Tabs
    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.ContainsKey(tabName)) throw new RevitArgumentException("The tab '" + tabName + "' already exists.");
            tabs[tabName] = new List<RibbonPanel>();
            if (Autodesk.Windows.ComponentManager.Ribbon.Tabs.All(t => t.Name != tabName))
                Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(new Autodesk.Windows.RibbonTab { Name = tabName });
        }

        private List<RibbonPanel> panels(string tabName)
        {
            if (!tabs.ContainsKey(tabName))
            {
                if (Autodesk.Windows.ComponentManager.Ribbon.Tabs.All(t => t.Name != tabName))
                    throw new RevitArgumentException("There is no tab named '" + tabName + "'.");
                tabs[tabName] = new List<RibbonPanel>();
            }
            return tabs[tabName];
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => panels(tabName).ToList();

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            List<RibbonPanel> list = panels(tabName);
            if (list.Any(p => p.Name == panelName)) throw new RevitArgumentException("The tab already has a panel named '" + panelName + "'.");
            var panel = new RibbonPanel(panelName);
            list.Add(panel);
            return panel;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Nothing = 0,
        Element = 1,
        PointOnElement = 2,
        Edge = 3,
        Face = 4,
        LinkedElement = 5,
        Subelement = 6
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    // PickObject takes the next queued pick ("ID" or "ID:FACE") that passes the filter; none left is ESC
    public class Selection
    {
        private readonly Document doc;
        private List<ElementId> ids = new List<ElementId>();

        internal Selection(Document document)
        {
            doc = document;
        }

        public ICollection<ElementId> GetElementIds() => ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.ToList();
        public Reference PickObject(ObjectType objectType) => PickObject(objectType, null, null);
        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter) => PickObject(objectType, selectionFilter, null);

        /// <summary>
        /// Every object type other than Element gives a face reference here, chosen by the index
        /// after the colon (0 if none is given). In Revit, Edge or PointOnElement picks give edge
        /// or point references instead. The status prompt is only printed.
        /// </summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            TextWriter o = Interaction.Output;
            o.WriteLine("[PickObject " + objectType + "]" + (string.IsNullOrEmpty(statusPrompt) ? "" : " " + statusPrompt));
            while (Interaction.Picks.Count > 0)
            {
                string pick = Interaction.Picks.Dequeue();
                string[] parts = pick.Split(':');
                Element element = long.TryParse(parts[0], out long id) ? doc.GetElement(new ElementId(id)) : null;
                Reference reference = null;
                if (element != null && objectType == ObjectType.Element) reference = new Reference(element);
                else if (element != null && int.TryParse(parts.Length > 1 ? parts[1] : "0", out int index) && index >= 0 && index < element.AllFaces().Count)
                    reference = new Reference(element.Id, index, element.AllFaces()[index].InteriorPoint());
                if (reference != null && (selectionFilter == null || selectionFilter.AllowElement(element)
                    && (objectType == ObjectType.Element || selectionFilter.AllowReference(reference, reference.GlobalPoint))))
                {
                    o.WriteLine("  picked " + pick);
                    return reference;
                }
                o.WriteLine("  rejected " + pick);
            }
            o.WriteLine("  no pick left: cancelled");
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
        }
    }
}

namespace Autodesk.Revit.DB
{
    public abstract class ModelPath
    {
        internal string Path;
    }

    public class FilePath : ModelPath
    {
        public FilePath(string path)
        {
            Path = path;
        }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }
}

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>
        /// The ribbon starts with no tabs here. Revit's ribbon also holds its built-in tabs, so a
        /// tab name is found here only if this code or the host added it.
        /// </summary>
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Name { get; set; }
    }

    public class RibbonItem
    {
        public string Text { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public object ExpandedContent { get; set; }
        public Uri ExpandedVideo { get; set; }
        public bool IsProgressive { get; set; }
    }
}
