// Stand-in for the Revit API (RevitAPIUI.dll): only what ZensaRen calls.
// The host side: application, documents, commands, external events, dialogs and the ribbon.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using RevitArgumentException = Autodesk.Revit.Exceptions.ArgumentException;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum TaskDialogResult { Close }
    public enum ExternalEventRequest { Accepted, Pending }
    public enum ContextualHelpType { Url }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData { public UIApplication Application { get; set; } }

    // The running host: the open document shown to the user, and its idle loop.
    public class UIApplication(Application application)
    {
        public Application Application { get; } = application;
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// Always zero here, while Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public event EventHandler<IdlingEventArgs> Idling;
        // One turn of the host's idle loop: raises Idling, then runs the handler of every raised ExternalEvent.
        public void Idle()
        {
            Idling?.Invoke(this, new IdlingEventArgs());
            ExternalEvent.RunRaised(this);
        }
    }

    public class UIDocument(Document document)
    {
        public Document Document { get; } = document;
        public Selection.Selection Selection { get; } = new(document);
        public View ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveView = value is { IsTemplate: false } && value.Document == Document ? value : throw new RevitArgumentException("The view cannot be made active.");
        }
        /// <summary>
        /// ShowElements and RefreshActiveView do nothing here, while Revit zooms the view to the
        /// given elements and redraws the active view.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds) { }
        public void RefreshActiveView() { }
        public void PostRequestForElementTypePlacement(ElementType elementType)
        {
            if (elementType?.Document != Document) throw new RevitArgumentException("The type is not in this document.");
        }
    }

    // Raise queues the handler; the host runs it on its next idle turn (UIApplication.Idle).
    public class ExternalEvent : IDisposable
    {
        private static readonly List<ExternalEvent> Raised = new();
        private readonly IExternalEventHandler _handler;
        private bool _disposed;
        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;
        /// <summary>
        /// Can be called at any time here, while Revit throws unless an external event is created
        /// inside a valid API context, such as a command or startup.
        /// </summary>
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler ?? throw new ArgumentNullException(nameof(handler)));

        public ExternalEventRequest Raise()
        {
            lock (Raised)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (Raised.Contains(this)) return ExternalEventRequest.Pending;
                Raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }
        public void Dispose() { lock (Raised) { _disposed = true; Raised.Remove(this); } }

        internal static void RunRaised(UIApplication app)
        {
            List<ExternalEvent> due;
            lock (Raised) { due = Raised.ToList(); Raised.Clear(); }
            foreach (var e in due) e._handler.Execute(app);
        }
    }

    // The stand-in host has no screen: a dialog is shown to nobody and closed at once.
    public class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction) => TaskDialogResult.Close;
    }

    public class UIControlledApplication(UIApplication application)
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new();
        public ControlledApplication ControlledApplication { get; } = application.Application;
        public event EventHandler<IdlingEventArgs> Idling { add => application.Idling += value; remove => application.Idling -= value; }

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName) || !_tabs.TryAdd(tabName, new())) throw new RevitArgumentException("The tab name is empty or already in use.");
        }
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panels = GetRibbonPanels(tabName);
            if (string.IsNullOrWhiteSpace(panelName) || panels.Any(p => p.Name == panelName)) throw new RevitArgumentException("The panel name is empty or already in use.");
            var panel = new RibbonPanel(panelName);
            _tabs[tabName].Add(panel);
            return panel;
        }
        public List<RibbonPanel> GetRibbonPanels(string tabName)
            => _tabs.TryGetValue(tabName, out var panels) ? panels.ToList() : throw new RevitArgumentException("There is no tab named " + tabName + ".");
    }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { }
    }

    public abstract class RibbonItemData(string name)
    {
        public string Name { get; } = name;
        public string ToolTip { get; set; }
    }

    // Image and LargeImage are WPF ImageSources in Revit; the stand-in has no WPF, so they are held as objects.
    public abstract class ButtonData(string name, string text) : RibbonItemData(name)
    {
        private ContextualHelp _help;
        public string Text { get; set; } = text;
        public object Image { get; set; }
        public object LargeImage { get; set; }
        public void SetContextualHelp(ContextualHelp contextualHelp) => _help = contextualHelp;
    }

    public class PushButtonData : ButtonData
    {
        /// <summary>
        /// The assembly and class names are ignored here, while in Revit they name the command that
        /// a click on the button runs.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { }
    }

    public class PulldownButtonData(string name, string text) : ButtonData(name, text) { }

    public class RibbonItem
    {
        internal RibbonItem(ButtonData data) { Name = data.Name; ToolTip = data.ToolTip; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data) { }
    }

    // Item names are unique across a panel and its drop-downs.
    public class PulldownButton : RibbonItem
    {
        private readonly RibbonPanel _panel;
        internal PulldownButton(PulldownButtonData data, RibbonPanel panel) : base(data) => _panel = panel;
        public PushButton AddPushButton(PushButtonData buttonData) => new PushButton(_panel.Claim(buttonData));
    }

    public class RibbonPanel
    {
        private readonly HashSet<string> _names = new();
        internal RibbonPanel(string name) => Name = name;
        public string Name { get; set; }
        internal T Claim<T>(T data) where T : RibbonItemData
            => !string.IsNullOrWhiteSpace(data.Name) && _names.Add(data.Name) ? data : throw new RevitArgumentException("The item name is empty or already in use in this panel.");
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            RibbonItem item = Claim(itemData) switch
            {
                PushButtonData push => new PushButton(push),
                PulldownButtonData pulldown => new PulldownButton(pulldown, this),
                _ => throw new RevitArgumentException("This kind of item cannot be added."),
            };
            return item;
        }
        public void AddSeparator() { }
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) => new[] { item1, item2, item3 }.Select(AddItem).ToList();
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        private readonly Document _doc;
        private List<ElementId> _ids = new();
        internal Selection(Document doc) => _doc = doc;
        // The stand-in's user: what is picked next, in order. Nothing left to pick is the user pressing Esc.
        public Queue<ElementId> Picks { get; } = new();
        public ICollection<ElementId> GetElementIds() => _ids.Where(id => _doc.GetElement(id) != null).ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();
        public Reference PickObject(ObjectType objectType, string statusPrompt) => PickObject(objectType, null, statusPrompt);
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) => new(Take(selectionFilter, 1)[0]);
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
            => Take(selectionFilter, int.MaxValue).Select(e => new Reference(e)).ToList();
        public IList<Element> PickElementsByRectangle(ISelectionFilter selectionFilter, string statusPrompt) => Take(selectionFilter, int.MaxValue);

        // Elements the filter refuses cannot be picked and are passed over.
        private List<Element> Take(ISelectionFilter filter, int most)
        {
            var picked = new List<Element>();
            while (picked.Count < most && Picks.TryDequeue(out var id))
                if (_doc.GetElement(id) is { } e && (filter == null || filter.AllowElement(e))) picked.Add(e);
            return picked.Count > 0 ? picked : throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");
        }
    }
}
