// Stand-in for the Nice3point Revit toolkit and extensions (Nice3point.Revit.Toolkit, .External,
// Nice3point.Revit.Extensions.UI), written for this project from the add-in's calls; not the toolkit's code.
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Nice3point.Revit.Toolkit
{
    /// <summary>The running Revit session as the add-in sees it (the stand-in's last created UIApplication).</summary>
    public static class Context
    {
        public static UIApplication UiApplication =>
            UIApplication.Running ?? throw new InvalidOperationException("No Revit session: create a UIApplication first.");

        public static Document? ActiveDocument => UIApplication.Running?.ActiveUIDocument.Document;

        /// <summary>True on the Revit main thread while it runs an external event handler or a command.</summary>
        public static bool IsRevitInApiMode => ApiContext.IsCurrentThreadInApiMode();
    }
}

namespace Nice3point.Revit.Toolkit.External
{
    public abstract class ExternalCommand : IExternalCommand
    {
        public UIApplication UiApplication { get; private set; } = null!;

        public abstract void Execute();

        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UiApplication = commandData.Application;
            Execute();
            return Result.Succeeded;
        }
    }

    public abstract class ExternalApplication : IExternalApplication
    {
        public UIControlledApplication Application { get; private set; } = null!;

        public abstract void OnStartup();

        public virtual void OnShutdown()
        {
        }

        Result IExternalApplication.OnStartup(UIControlledApplication application)
        {
            Application = application;
            OnStartup();
            return Result.Succeeded;
        }

        Result IExternalApplication.OnShutdown(UIControlledApplication application)
        {
            OnShutdown();
            return Result.Succeeded;
        }
    }

    /// <summary>A handler that owns its external event; Raise queues Execute for the API context.</summary>
    public abstract class ExternalEventHandler : IExternalEventHandler
    {
        private readonly ExternalEvent _externalEvent;

        protected ExternalEventHandler() => _externalEvent = ExternalEvent.Create(this);

        public abstract void Execute(UIApplication uiApplication);

        public string GetName() => GetType().Name;

        public void Raise() => _externalEvent.Raise();
    }
}

namespace Nice3point.Revit.Extensions.UI
{
    public static class WindowExtensions
    {
        /// <summary>Shows the window as an owned window of the given native window (Revit's main window).</summary>
        public static void Show(this Window window, IntPtr handle)
        {
            new WindowInteropHelper(window) { Owner = handle };
            window.Show();
        }
    }
}
