// Stand-in for the Revit API (Autodesk.Revit.UI, .ApplicationServices, .Attributes, .Exceptions), written for this
// project from the add-in's calls; not Autodesk's code.
using System.Collections.Concurrent;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>Curves shorter than this (in feet) are too short to model.</summary>
        public double ShortCurveTolerance => 0.00256;

        public string SharedParametersFilename { get; set; } = string.Empty;

        public Autodesk.Revit.Creation.Application Create { get; } = new();

        public event EventHandler<FileExportedEventArgs>? FileExported;

        /// <summary>The file named by SharedParametersFilename; null when there is no such file.</summary>
        public DefinitionFile? OpenSharedParameterFile() =>
            File.Exists(SharedParametersFilename) ? DefinitionFile.Open(SharedParametersFilename) : null;

        internal void OnFileExported() => FileExported?.Invoke(this, new FileExportedEventArgs());
    }
}

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// The running Revit session. The stand-in keeps one: creating a UIApplication makes it the one that external
    /// events and the toolkit's Context see.
    /// </summary>
    public class UIApplication
    {
        private static UIApplication? _running;

        /// <summary>Stand-in: a Revit session with this document open and active.</summary>
        public UIApplication(Document activeDocument)
        {
            Application = activeDocument.Application;
            ActiveUIDocument = new UIDocument(activeDocument);
            _running = this;
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument { get; private set; }

        /// <summary>There is no main window here.</summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<ViewActivatedEventArgs>? ViewActivated;

        internal static UIApplication? Running => _running;

        /// <summary>Stand-in: makes another document active, as the user switching to it; raises ViewActivated.</summary>
        public void ActivateDocument(Document document)
        {
            var previous = ActiveUIDocument.ActiveView;
            ActiveUIDocument = new UIDocument(document);
            ViewActivated?.Invoke(this, new ViewActivatedEventArgs(document, previous));
        }
    }

    public class UIDocument
    {
        internal UIDocument(Document document) => Document = document;

        public Document Document { get; }

        public View ActiveView => Document.DefaultView;
    }

    public enum UITheme
    {
        Light,
        Dark,
    }

    public static class UIThemeManager
    {
        /// <summary>Settable in the stand-in, to play either theme.</summary>
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    /// <summary>
    /// Raise queues the handler's Execute for the Revit main thread, which takes it up when idle, as Revit does.
    /// </summary>
    public class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);

        public void Raise() => ApiContext.Queue(() => _handler.Execute(UIApplication.Running!));
    }

    /// <summary>
    /// The API context: a dedicated "Revit main thread" that runs raised external events and commands one at a
    /// time, with the API mode flag set while each runs. Like Revit's UI thread it has a synchronization context:
    /// awaits on it resume on it, outside the API context, and continuations of other threads are not run inline
    /// inside a handler.
    /// </summary>
    internal static class ApiContext
    {
        /// <summary>
        /// Revit runs external events when it is next idle, never within the Raise call; callers rely on reading
        /// their own state after Raise returns, so a raised event waits this long before it runs.
        /// </summary>
        private static readonly TimeSpan IdleDelay = TimeSpan.FromMilliseconds(20);

        private static readonly BlockingCollection<(Action Work, DateTime RunAfter, bool InApiMode)> Pending = new();
        private static readonly ManualResetEventSlim NoHandlerRunning = new(true);
        private static readonly Thread RevitThread = StartRevitThread();

        [ThreadStatic]
        private static bool _inApiMode;

        /// <summary>
        /// Whether this thread is in the API context. Asked on another thread, it first waits for the Revit main
        /// thread to finish the handler it is running: in Revit the add-in asks from the main thread, where no
        /// handler can be running at the same time, and its handlers rely on that (they clear their state after
        /// completing the caller's task).
        /// </summary>
        internal static bool IsCurrentThreadInApiMode()
        {
            if (Thread.CurrentThread == RevitThread)
                return _inApiMode;

            NoHandlerRunning.Wait();
            return false;
        }

        internal static void Queue(Action work) => Pending.Add((work, DateTime.UtcNow + IdleDelay, true));

        /// <summary>Runs work (a command) on the Revit main thread and waits for it; its exceptions reach the caller.</summary>
        internal static void Run(Action work)
        {
            if (Thread.CurrentThread == RevitThread)
            {
                InApiMode(work);
                return;
            }

            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Pending.Add((() =>
            {
                try
                {
                    work();
                    done.SetResult();
                }
                catch (Exception exception)
                {
                    done.SetException(exception);
                }
            }, DateTime.MinValue, true));
            done.Task.GetAwaiter().GetResult();
        }

        private static Thread StartRevitThread()
        {
            var thread = new Thread(RunPending) { IsBackground = true, Name = "Revit main thread" };
            if (OperatingSystem.IsWindows())
                thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        private static void RunPending()
        {
            SynchronizationContext.SetSynchronizationContext(new RevitSynchronizationContext());
            foreach (var (work, runAfter, inApiMode) in Pending.GetConsumingEnumerable())
            {
                var wait = runAfter - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);

                if (inApiMode)
                    NoHandlerRunning.Reset();
                try
                {
                    if (inApiMode)
                        InApiMode(work);
                    else
                        work();
                }
                catch (Exception exception)
                {
                    // Revit reports a failing handler and carries on.
                    Console.Error.WriteLine($"External event handler failed: {exception}");
                }
                finally
                {
                    NoHandlerRunning.Set();
                }
            }
        }

        private static void InApiMode(Action work)
        {
            var wasInApiMode = _inApiMode;
            _inApiMode = true;
            try
            {
                work();
            }
            finally
            {
                _inApiMode = wasInApiMode;
            }
        }

        private sealed class RevitSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object? state) =>
                Pending.Add((() => callback(state), DateTime.MinValue, false));

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public enum Result
    {
        Succeeded,
        Failed,
        Cancelled,
    }

    public class ElementSet
    {
    }

    public class ExternalCommandData
    {
        /// <summary>Stand-in: Revit builds this when a command runs.</summary>
        public ExternalCommandData(UIApplication application) => Application = application;

        public UIApplication Application { get; }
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

    /// <summary>What an add-in gets at start: panels on the ribbon's Add-Ins tab.</summary>
    public class UIControlledApplication
    {
        private const string AddInsTab = "Add-Ins";

        private readonly List<RibbonPanel> _panels = new();

        /// <summary>Stand-in: Revit starting add-ins in this session.</summary>
        public UIControlledApplication(UIApplication uiApplication) => UiApplication = uiApplication;

        internal UIApplication UiApplication { get; }

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            if (_panels.Any(panel => panel.Name == panelName))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"Panel '{panelName}' exists.");

            var panel = new RibbonPanel(this, panelName);
            _panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => tabName == AddInsTab ? _panels.ToList() : new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        private readonly UIControlledApplication _application;
        private readonly List<RibbonItem> _items = new();

        internal RibbonPanel(UIControlledApplication application, string name)
        {
            _application = application;
            Name = name;
        }

        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            var item = itemData is PushButtonData data
                ? new PushButton(_application, data)
                : throw new Autodesk.Revit.Exceptions.ArgumentException("Only push buttons are supported.");
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) => Name = name;

        public string Name { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Text { get; }

        public string AssemblyName { get; }

        public string ClassName { get; }

        public string? ToolTip { get; set; }
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(string name) => Name = name;

        public string Name { get; }
    }

    public class PushButton : RibbonItem
    {
        private readonly UIControlledApplication _application;

        internal PushButton(UIControlledApplication application, PushButtonData data) : base(data.Name)
        {
            _application = application;
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
        }

        internal string AssemblyName { get; }

        internal string ClassName { get; }

        /// <summary>
        /// Stand-in: the user pressing the button. The command class is found in the loaded assemblies or loaded
        /// from AssemblyName, created, and run on the Revit main thread; Click returns when it has run.
        /// </summary>
        public Result Click()
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                           .Select(assembly => assembly.GetType(ClassName))
                           .FirstOrDefault(found => found is not null)
                       ?? Assembly.LoadFrom(AssemblyName).GetType(ClassName, throwOnError: true)!;
            var command = (IExternalCommand)Activator.CreateInstance(type)!;
            var message = string.Empty;
            var result = Result.Failed;
            ApiContext.Run(() => result = command.Execute(new ExternalCommandData(_application.UiApplication), ref message, new ElementSet()));
            return result;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        internal ViewActivatedEventArgs(Document document, View? previousActiveView)
        {
            Document = document;
            PreviousActiveView = previousActiveView;
        }

        public Document Document { get; }

        public View? PreviousActiveView { get; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException : System.ArgumentException
    {
        public ArgumentException(string message) : base(message)
        {
        }
    }

    public class InvalidObjectException : System.InvalidOperationException
    {
        public InvalidObjectException(string message) : base(message)
        {
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>The add-in imports this namespace but calls nothing in it.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    /// <summary>The add-in imports this namespace but calls nothing in it.</summary>
    internal static class NamespaceMarker
    {
    }
}
