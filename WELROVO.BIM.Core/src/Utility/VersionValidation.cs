using System.Windows;
using System.Windows.Threading;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.UI.ViewModels;
using WELROVO.BIM.Core.UI.Views;
using Serilog;

namespace WELROVO.BIM.Core.Utility;

public static class VersionValidation
{
    private static readonly ILogger Logger = LogProvider.GetLogger(typeof(VersionValidation));
    private static readonly HttpClient Client = new();
    private static int _hasRun;

    /// <summary>
    /// Checks for a newer release once per session, in the background. Stale downloads are
    /// cleaned first; when a newer version is published, the update dialog opens on the given
    /// dispatcher, owned by the given window. Any failure is logged and the plugin goes on.
    /// </summary>
    public static void RunOnce(PluginHost host, Dispatcher dispatcher, Window owner)
    {
        if (Interlocked.Exchange(ref _hasRun, 1) != 0) return;

        _ = Task.Run(async () =>
        {
            try
            {
                var config = UpdateConfig.Current();
                var installed = typeof(VersionValidation).Assembly.GetName().Version ?? new Version(0, 0);
                UpdateCache.Cleanup(installed);

                var text = await Client.GetStringAsync(config.VersionFileUrl).ConfigureAwait(false);
                if (!Version.TryParse(text.Trim(), out var latest))
                {
                    Logger.Warning("Version file at {Url} holds no version", config.VersionFileUrl);
                    return;
                }

                if (!UpdateVersion.IsNewer(installed, latest)) return;

                var viewModel = new UpdateViewModel(host, installed, latest, config.InstallerUrl(host));
                await dispatcher.InvokeAsync(() => new UpdateWindow(viewModel) { Owner = owner }.Show());
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Update check failed");
            }
        });
    }
}
