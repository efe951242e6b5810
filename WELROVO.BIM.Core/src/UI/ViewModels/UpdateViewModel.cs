using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.Utility;
using Serilog;
using System;

namespace WELROVO.BIM.Core.UI.ViewModels
{
    // Drives the one-click update flow. The button starts the download. Once
    // the download is done, the installer is scheduled to run after the host
    // closes. A failure re-enables the button so the user can retry.
    public partial class UpdateViewModel : ObservableObject
    {
        /// <summary>
        /// Shared static logger for every instance of this view model.
        /// </summary>
        private static readonly ILogger Logger = LogProvider.GetLogger(typeof(UpdateViewModel));

        private readonly string _installerUrl;

        public PluginHost Host { get; }
        public string HostName => Host.ToString();
        public string InstalledVersion { get; }
        public string LatestVersion { get; }
        public string InstallerFileName { get; }
        public string InstallerPath { get; }

        /// <summary>
        /// Setting State also raises change notices for the four Is* flags and the button text, and
        /// re-queries DownloadCommand, so the button disables itself while a download runs.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsIdle), nameof(IsDownloading), nameof(IsDownloaded), nameof(IsFailed), nameof(DownloadButtonText))]
        [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
        private UpdateState _state = UpdateState.Idle;

        [ObservableProperty]
        private double _progress;

        /// <summary>
        /// True while the download reports no known total size.
        /// </summary>
        [ObservableProperty]
        private bool _isProgressIndeterminate;

        /// <summary>
        /// Failure reason from the last download or scheduling attempt.
        /// </summary>
        [ObservableProperty]
        private string _errorMessage = string.Empty;

        public bool IsIdle => State == UpdateState.Idle;
        public bool IsDownloading => State == UpdateState.Downloading;
        public bool IsDownloaded => State == UpdateState.Downloaded;
        public bool IsFailed => State == UpdateState.Failed;

        public string IdleMessage => $"The installer starts automatically after you close {HostName}.";

        public string DownloadedMessage => $"Downloaded. Close {HostName} to start the installer.";

        public string DownloadButtonText => IsDownloading ? "Downloading…" : "Download Update";

        public UpdateViewModel(PluginHost host, Version installed, Version latest, string installerUrl)
        {
            Host = host;
            InstalledVersion = installed.ToString();
            LatestVersion = latest.ToString();
            _installerUrl = installerUrl;
            InstallerFileName = UpdateConfig.InstallerFileName(host);
            // The install path depends on the latest version, so each release gets its own cached
            // file name location.
            InstallerPath = UpdateCache.InstallerPath(latest, InstallerFileName);
        }

        /// <summary>
        /// Failed counts as startable so the same button retries; Downloading and Downloaded both
        /// block it, which stops a second concurrent download.
        /// </summary>
        private bool CanDownload() => State is UpdateState.Idle or UpdateState.Failed;

        [RelayCommand(CanExecute = nameof(CanDownload))]
        private async Task DownloadAsync()
        {
            // Reset before the await so a retry never shows the previous run's progress,
            // indeterminate flag or error text.
            State = UpdateState.Downloading;
            Progress = 0;
            IsProgressIndeterminate = false;
            ErrorMessage = string.Empty;
            try
            {
                // UpdateDownloader reports on a worker thread, so the
                // Progress<T> captures the dispatcher here, on the UI thread.
                var progress = new Progress<double?>(percent =>
                {
                    // A null percent means the total size is unknown; Progress then keeps its last
                    // value instead of jumping to zero.
                    IsProgressIndeterminate = percent == null;
                    if (percent != null)
                        Progress = percent.Value;
                });
                await UpdateDownloader.DownloadAsync(_installerUrl, InstallerPath, progress);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Update download failed from {Url}", _installerUrl);
                ErrorMessage = "Download failed. Check your connection and try again.";
                State = UpdateState.Failed;
                return;
            }

            // Scheduling is a separate try so a saved installer is still reported with its path
            // even if scheduling fails.
            try
            {
                InstallScheduler.ScheduleAfterHostExit(InstallerPath);
                Logger.Information(
                    "Update {Version} downloaded to {Path}; installer scheduled after {Host} exits",
                    LatestVersion, InstallerPath, HostName);
                State = UpdateState.Downloaded;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to schedule installer {Path}", InstallerPath);
                // Phrased for the user's next step, not as a path to run.
                ErrorMessage = $"Installer saved to {InstallerPath}. Run it after closing {HostName}.";
                State = UpdateState.Failed;
            }
        }
    }
}
