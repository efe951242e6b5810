using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Nice3point.Revit.Toolkit.External;
using WELROVO.BIM.Core;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.Core;
using WELROVO.BIM.Core.UI.ViewModels;
using WELROVO.BIM.Revit.Commands;
using WELROVO.BIM.Revit.Services;
using WELROVO.BIM.Revit.UI;

namespace WELROVO.BIM.Revit;

/// <summary>
/// The add-in's entry point, loaded by Revit through ObneTix.addin: starts logging, builds the
/// services that commands ask Host for, and adds the ribbon button that opens ObneTix.
/// </summary>
public class App : ExternalApplication
{
    public override void OnStartup()
    {
        LogProvider.Initialize();
        Host.Start(BuildServices());

        var panel = Application.CreateRibbonPanel("ObneTix");
        panel.AddItem(new PushButtonData("ObneTix", "ObneTix", typeof(StartupCommand).Assembly.Location, typeof(StartupCommand).FullName)
        {
            ToolTip = "Create ObneTix projects and apply their steel connections"
        });
    }

    /// <summary>
    /// Each service is a single instance: StartupCommand reuses the window and its view model on
    /// every run. The window is registered by its key alone, so building the services loads none
    /// of its WPF types; they load when the window is first asked for.
    /// </summary>
    private static IServiceProvider BuildServices() =>
        new ServiceCollection()
            .AddSingleton<IBimService, RevitBimService>()
            .AddSingleton<AuthenticatorApiService>()
            .AddSingleton<AccountApiService>()
            .AddSingleton<ProjectApiService>()
            .AddSingleton<StorageApiService>()
            .AddSingleton<ConnectionApiService>()
            .AddSingleton<MainWindowViewModel>()
            .AddKeyedSingleton<object>("HostWindow", (services, _) => new HostWindow(services.GetRequiredService<MainWindowViewModel>()))
            .BuildServiceProvider();
}
