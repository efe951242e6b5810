using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.UI.ViewModels;
using WELROVO.BIM.Core.Utility;
using WELROVO.BIM.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Nice3point.Revit.Extensions.UI;

namespace WELROVO.BIM.Revit.Commands;
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class StartupCommand : Nice3point.Revit.Toolkit.External.ExternalCommand
{

    public override void Execute()
    {
        // The IsVisible check below relies on this returning the same window instance on every
        // run.
        var configWindow = Host.GetKeyedService<HostWindow>("HostWindow");

        // Keep VM on the DataContext so Show() can always find it
        var viewModel = Host.GetService<MainWindowViewModel>();
        configWindow.DataContext = viewModel;

        // Do not rebind if already open
        if (configWindow.IsVisible)
            return;

        viewModel.SetDataModel();                        // hydrate only when opening
        configWindow.Show(UiApplication.MainWindowHandle);

        // Called only after Show, so the window and dispatcher passed in belong to an open window.
        VersionValidation.RunOnce(
            PluginHost.Revit,
            configWindow.Dispatcher,
            configWindow);
    }
}
