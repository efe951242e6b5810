/*
 * Backs the plugin's main window. It signs the user in through the authenticator service and loads
 * their projects. It then drives two workflows: exporting the open model as IFC and uploading it
 * as a new project, and downloading a project's published connection JSON, validating it and
 * applying it to the model through IBimService. Within this class, ApplyState changes only through
 * TransitionApply and CreateProjectState only through TransitionCreate, so error details are
 * filled in before bound views react to a state change. Selecting a project starts un-awaited
 * loads whose results land in ConnectionMetrics, ConnectionStatistics and JsonString, which the
 * apply command later reuses. A feature flag gates a third workflow that imports a stick model
 * from a project's parts data, or from a CSV file when the dev panel is visible.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.Core;
using WELROVO.BIM.Core.Data;
using WELROVO.BIM.Core.UI.States;
using WELROVO.BIM.Core.UI.Theming;
using Microsoft.Identity.Client;
using Microsoft.Win32;
using Serilog;

namespace WELROVO.BIM.Core.UI.ViewModels
{
    public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Resolved through LogProvider on every access instead of being cached in a field.
        /// </summary>
        private static ILogger Logger => LogProvider.GetLogger(typeof(MainWindowViewModel));
        /// <summary>
        /// The constructor replaces this with a placeholder whose FullName shows while account
        /// details load; GetAccountAsync and Logout replace it again.
        /// </summary>
        [ObservableProperty] private UserModel _user = new UserModel();

        /// <summary>
        /// Set true by GetAccountAsync and WaitAfterLogin and false by Logout; Login's finally
        /// block reads it to decide whether IsLoggingIn is cleared.
        /// </summary>
        [ObservableProperty] private bool _isLoggedIn;

        [ObservableProperty] private string _version = string.Empty;

        [ObservableProperty] private string _statusMessage = string.Empty;

        [ObservableProperty] private bool _isNoFile;

        [ObservableProperty] private bool _isFileUploaded;

        [ObservableProperty] private object _currentView;

        /// <summary>
        /// Percentage shown while a project is being created; it is fed first by the host's
        /// PercentageComplete callback during IFC export, then by the blob upload progress.
        /// </summary>
        [ObservableProperty] private int _exportProgress;

        [ObservableProperty] private string _message = string.Empty;

        /// <summary>
        /// Full project list, replaced as a whole on each load and ordered newest-modified first.
        /// </summary>
        [ObservableProperty] private ObservableCollection<ProjectModel> _projects = new();

        /// <summary>
        /// List the project dropdown binds to; after a load it is the same instance as Projects,
        /// and after each search it is a new filtered copy.
        /// </summary>
        [ObservableProperty] private ObservableCollection<ProjectModel> _filteredProjects = new();

        [ObservableProperty] private string _activeModelName = string.Empty;

        [ObservableProperty] private ProjectModel _selectedProject;

        [ObservableProperty] private bool _isBusy;

        [ObservableProperty] private bool _isLoading;

        /// <summary>
        /// Position of SelectedProject in FilteredProjects, with -1 meaning nothing selected or the
        /// project is not in the filtered list.
        /// </summary>
        [ObservableProperty] private int _selectedIndex = -1;

        [ObservableProperty] private string _userName = string.Empty;

        /// <summary>
        /// Stays empty until a project is created; OpenProjectInWeb does nothing while it is empty,
        /// and CreateAnother empties it again.
        /// </summary>
        [ObservableProperty] private string _createdProjectGuid = string.Empty;

        /// <summary>
        /// Access token used by CreateProject and the apply download; GetAccountAsync sets it and
        /// EnsureAuthenticatedAsync refreshes it. SetDataModel reloads projects only once it is
        /// non-null.
        /// </summary>
        [ObservableProperty] private string _token;

        [ObservableProperty] private AuthenticationResult _authenticationResult;

        /// <summary>
        /// CanLogin is the negation of this flag, and the attribute makes LoginCommand re-query
        /// CanExecute whenever it changes.
        /// </summary>
        [ObservableProperty][NotifyCanExecuteChangedFor(nameof(LoginCommand))] private bool _isLoggingIn;

        [ObservableProperty] private string _projectCreatedDate = string.Empty;

        [ObservableProperty] private string _doNotCloseMessage = string.Empty;
        
        [ObservableProperty] private string _exportMessage = string.Empty;

        [ObservableProperty] private string _createProjectErrorMessage = string.Empty;

        [ObservableProperty] private string _createProjectErrorType = string.Empty;

        [ObservableProperty] private string _searchText = string.Empty;

        /// <summary>
        /// Drives the apply panel; ApplyConnectionsCommand is enabled only in ReadyToApply, and the
        /// attribute re-queries that on each change.
        /// </summary>
        [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ApplyConnectionsCommand))]
        private ApplyState _applyState;

        /// <summary>
        /// Drives the create-project panel through Ready, Working, Created and Error.
        /// </summary>
        [ObservableProperty] private CreateProjectState _createProjectState;
        
        /// <summary>
        /// Cancellation source for the current interactive sign-in; Login replaces it per attempt
        /// and CancelPendingLogin cancels it.
        /// </summary>
        private CancellationTokenSource _loginCts;
        /// <summary>
        /// 0 while no Login is running and 1 while one is; it is changed only through Interlocked
        /// calls.
        /// </summary>
        private int _loginGate;

        /// <summary>
        /// When true, ApplyConnectionsAsync first removes connections found in the JSON and then
        /// creates them again.
        /// </summary>
        [ObservableProperty] private bool _removeExistingConnections;

        /// <summary>
        /// Holds the last Current value reported by validation or import progress; on success it is
        /// copied to AppliedConnections and NoOfConnections.
        /// </summary>
        [ObservableProperty] private int _currentConnection = 1;

        /// <summary>
        /// Set both by validation progress and by the callback installed in MonitorProgress.
        /// </summary>
        [ObservableProperty] private int _progress;

        /// <summary>
        /// Published JSON cached for the selected project; ApplyConnectionsAsync reuses it instead
        /// of downloading again, and a selection change clears it.
        /// </summary>
        [ObservableProperty] private string _jsonString;

        [ObservableProperty] private ConnectionMetricsModel _connectionMetrics;

        [ObservableProperty] private ConnectionStatistics _connectionStatistics;

        /// <summary>
        /// Placeholder shown in the project dropdown until the first LoadProjectsAsync sets the
        /// loading text and then the selection text.
        /// </summary>
        [ObservableProperty] private string _preSelectionText = "Initialising...";

        [ObservableProperty] private bool _isLoadingProjects;

        [ObservableProperty] private bool _isDropDownOpen;

        [ObservableProperty] private bool _isProjectSelect;

        /// <summary>
        /// Connection count shown after apply; ApplyConnectionsAsync and OnImportError both rewrite
        /// it.
        /// </summary>
        [ObservableProperty] private int _noOfConnections;

        [ObservableProperty] private int _progressPercentage;

        [ObservableProperty] private string _progressMessage;

        /// <summary>
        /// Fallback count OnImportError uses for duplicate errors that carry no ConnectionCount;
        /// SetDataModel resets it to 0.
        /// </summary>
        [ObservableProperty] private int _duplicateConnections;

        [ObservableProperty] private string _errorMessage;

        [ObservableProperty] private string _errorTypeMessage;

        /// <summary>
        /// Count shown beside InvalidText; ApplyErrorDetails sets it only for error types outside
        /// the fixed-copy group.
        /// </summary>
        [ObservableProperty] private int _noOfInvalidConnections;

        /// <summary>
        /// ApplyErrorDetails hides it for exploded-connection errors and shows it again whenever an
        /// error carries a count.
        /// </summary>
        [ObservableProperty] private bool _isInvalidConnectionsVisible = true;

        /// <summary>
        /// Each of these three flags also raises a change for IsFixedCopyError, so bindings to the
        /// computed property refresh.
        /// </summary>
        [ObservableProperty][NotifyPropertyChangedFor(nameof(IsFixedCopyError))]
        private bool _isInvalidConnectionData;

        [ObservableProperty][NotifyPropertyChangedFor(nameof(IsFixedCopyError))]
        private bool _isMemberNotFound;

        [ObservableProperty][NotifyPropertyChangedFor(nameof(IsFixedCopyError))]
        private bool _isDuplicateConnections;

        [ObservableProperty] private string _fileName;

        [ObservableProperty] private string _invalidText;

        [ObservableProperty] private int _appliedConnections;

        /// <summary>
        /// The dev panel is visible only when this and IsDevEnvironment are both true; see the two
        /// change handlers below.
        /// </summary>
        [ObservableProperty] private bool _isDevModeActive;

        [ObservableProperty] private bool _isDevEnvironment;

        [ObservableProperty] private bool _isDarkTheme = true;

        /// <summary>
        /// With the dev panel visible, CreateProject skips the session check and the API calls,
        /// exports the IFC and reports a fake project.
        /// </summary>
        [ObservableProperty] private bool _devDoNotCreateProject;

        /// <summary>
        /// With the dev panel visible, apply reads the file chosen in DevSelectJsonFile instead of
        /// the project's published JSON.
        /// </summary>
        [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ApplyConnectionsCommand))]
        private bool _devApplyFromJson;

        /// <summary>
        /// When on, the published JSON is shown indented in DevJsonDisplay, both on toggle and
        /// after each apply download.
        /// </summary>
        [ObservableProperty] private bool _devShowPublishedData;

        /// <summary>
        /// With the dev panel visible, the stick model import reads StickModelCsvFilePath instead
        /// of downloading parts data.
        /// </summary>
        [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ImportStickModelProjectCommand))]
        private bool _devStickModelUseCsv;

        [ObservableProperty] private string _devIfcFilePath;

        [ObservableProperty] private string _devJsonDisplay;

        [ObservableProperty] private string _devSelectedJsonFilePath;

        [ObservableProperty] private bool _isDevPanelVisible;

        /// <summary>
        /// The constructor evaluates this flag with no user; GetAccountAsync evaluates it again for
        /// the signed-in user.
        /// </summary>
        [ObservableProperty] private bool _isStickModelImportEnabled;

        private const string StickModelImportFlagKey = "welrovo-web-2-d-to-3-d-enable";

        /// <summary>
        /// Changing the path makes the import command re-query CanImportStickModel.
        /// </summary>
        [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ImportStickModelProjectCommand))]
        private string _stickModelCsvFilePath;

        [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ImportStickModelProjectCommand))]
        private bool _isImportingStickModel;

        [ObservableProperty] private int _stickModelImportProgress;

        [ObservableProperty] private string _stickModelImportStatusMessage = string.Empty;

        /// <summary>
        /// Changing the selection makes the import command re-query CanImportStickModel; the change
        /// handler also closes the dropdown.
        /// </summary>
        [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ImportStickModelProjectCommand))]
        private ProjectModel _selectedStickModelProject;

        [ObservableProperty] private ObservableCollection<ProjectModel> _stickModelProjects = new();

        [ObservableProperty] private ObservableCollection<ProjectModel> _filteredStickModelProjects = new();

        [ObservableProperty] private bool _isLoadingStickModelProjects;

        [ObservableProperty] private bool _isStickModelProjectDropDownOpen;

        [ObservableProperty] private string _stickModelProjectSearchText = string.Empty;

        [ObservableProperty] private int _stickModelProjectSelectedIndex = -1;

        [ObservableProperty] private string _stickModelProjectPreSelectionText = "Select a project";
        
        /// <summary>
        /// All services below except _featureFlagService come from the constructor;
        /// _featureFlagService is created here and disposed in Dispose.
        /// </summary>
        private readonly AccountApiService _accountApiService;
        private readonly IBimService _bimService;
        private readonly StorageApiService _storageApiService;
        private readonly ConnectionApiService _connectionApiService;
        private readonly ProjectApiService _projectApiService;
        private readonly AuthenticatorApiService _authenticatorApiService;
        /// <summary>
        /// Chosen once in the constructor from the BIM service's text and passed to every storage
        /// download-link request.
        /// </summary>
        private readonly PluginHost _pluginHost;
        private readonly FeatureFlagService _featureFlagService;

        /// <summary>
        /// True when the current error belongs to a group whose on-screen copy is fixed;
        /// ApplyErrorDetails then leaves the invalid-connection count untouched.
        /// </summary>
        public bool IsFixedCopyError => IsInvalidConnectionData || IsMemberNotFound || IsDuplicateConnections;

        /// <summary>
        /// Raised by CloseWindow after any pending login has been cancelled.
        /// </summary>
        public event EventHandler Close;
        public event Action OnApplyStarted;
        /// <summary>
        /// Plain delegate field rather than an event, invoked once the import reports success and
        /// no error was raised.
        /// </summary>
        public Action OnApplyConnectionsComplete;
        /// <summary>
        /// Carries failures from project, metrics and authentication loads, which do not change
        /// ApplyState.
        /// </summary>
        public event Action<ErrorResult> OnError;

        public MainWindowViewModel(IBimService bimService, ConnectionApiService connectionApiService,
            AccountApiService accountApiService, ProjectApiService projectApiService,
            StorageApiService storageApiService, AuthenticatorApiService authenticatorApiService)
        {
            // Placeholder name shown until GetAccountAsync replaces User with the account data.
            User = new UserModel { FullName = "Loading..." };

            // Dev Environment Check
            ApiConfiguration apiConfiguration = new ();
            // Any base URL containing "dev" anywhere counts as the dev environment, which also
            // enables the dev panel toggle.
            this.IsDevEnvironment = apiConfiguration.BaseUrl.Contains("dev");
            _connectionApiService = connectionApiService;
            _projectApiService = projectApiService;
            _storageApiService = storageApiService;
            _bimService = bimService;
            _accountApiService = accountApiService;
            _authenticatorApiService = authenticatorApiService;
            // The host is PluginHost.Revit when the service's ToString text contains "Revit"; any
            // other text yields PluginHost.Tekla.
            _pluginHost = _bimService.ToString().Contains("Revit") ? PluginHost.Revit : PluginHost.Tekla;
            var modelType = _pluginHost == PluginHost.Revit ? "Revit" : "Tekla";

            // The warning names the host that was detected, so the user knows which session must
            // stay open.
            DoNotCloseMessage = $"While processing, please do not close your {modelType} session";

            _featureFlagService = new FeatureFlagService();
            try
            {
                // This first check passes no user id; if it throws, the feature stays off until
                // GetAccountAsync checks again for the signed-in user.
                IsStickModelImportEnabled = _featureFlagService.IsEnabled(StickModelImportFlagKey, false);
            }
            catch (Exception)
            {
                IsStickModelImportEnabled = false;
            }

            // Falls back to "0.0.0" when the assembly carries no version.
            Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
            // The authenticator has to be built before any of the token calls below.
            _authenticatorApiService.BuildAuthenticator();
            AuthenticationResult result;

            try
            {
                // Task.Run with .Result blocks the constructor until the silent attempt finishes,
                // and running it on a pool thread means the awaited continuations do not need the
                // calling thread. Failures arrive wrapped in AggregateException, which the general
                // catch handles.
                result = Task.Run(async () => await _authenticatorApiService.GetTokenSilentlyAsync()).Result;
            }
            catch (Exception)
            {
                result = null;

                // Only the PluginHost.Tekla host falls back to an interactive sign-in inside the
                // constructor; the other host starts LoginCommand further down instead.
                if (_pluginHost == PluginHost.Tekla)
                {
                    try
                    {
                        result = Task.Run(async () => await _authenticatorApiService.SignInAsync()).Result;
                    }
                    catch (Exception)
                    {
                        result = null;
                    }
                }
            }

            if (result != null)
            {
                AuthenticationResult = result;
                // These three tasks start concurrently and are not awaited, so the constructor
                // returns before the account details, projects or welcome message arrive.
                _ = Task.Run(async () =>
                {
                    await GetAccountAsync(AuthenticationResult);
                });
                _ = Task.Run(async () =>
                {
                    await LoadProjectsAsync();
                });
                _ = Task.Run(async () =>
                {
                    await WaitAfterLogin(this.AuthenticationResult.AccessToken);
                });
                // Set at once from the token's account so the name is available before
                // GetAccountAsync sets it again.
                this.UserName = this.AuthenticationResult.Account.Username;
            }
            else
            {
                this.Message = "Log in to access your published projects to get started";
                if (_pluginHost == PluginHost.Revit)
                {
                    // The command runs without being awaited, so the sign-in prompt opens while
                    // construction completes.
                    _ = this.LoginCommand.ExecuteAsync(null);
                }
            }

            // Read once here and then kept current by the subscription below; CreateProject uses
            // it as the new project's name.
            ActiveModelName = this._bimService.GetActiveModelName();

            _bimService.ActiveModelChanged += (modelName) =>
            {
                ActiveModelName = modelName; // Update the property when NewValue changes
            };
        }

        /// <summary>
        /// Error details are applied before the state changes, so views reacting to
        /// ApplyState.Error already see the new text and counts. An Error transition without an
        /// ErrorResult keeps whatever details were shown last.
        /// </summary>
        private void TransitionApply(ApplyState next, ErrorResult? error = null)
        {
            if (next == ApplyState.Error && error != null)
                ApplyErrorDetails(error);
            ApplyState = next;
        }

        /// <summary>
        /// With no texts supplied, an Error shows the generic type and message shown here; any
        /// other state leaves the previous error texts in place.
        /// </summary>
        private void TransitionCreate(CreateProjectState next, string? errorType = null, string? errorMessage = null)
        {
            if (next == CreateProjectState.Error)
            {
                CreateProjectErrorType  = errorType    ?? "An unexpected error occured";
                CreateProjectErrorMessage = errorMessage ?? "Oops! Something went wrong. Please restart the ObneTix Plugin.";
            }
            CreateProjectState = next;
        }

        /// <summary>Formats JSON with indentation for readability; returns the raw string if parsing fails.</summary>
        private static string FormatJson(string json)
        {
            try
            {
                // Parses into a JsonElement and writes it back indented, so {"a":1} becomes a
                // multi-line block. Any failure, including null or invalid input, lands in the
                // catch and returns the input as it was.
                var parsed = JsonSerializer.Deserialize<JsonElement>(json);
                return JsonSerializer.Serialize(parsed, new JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                return json;
            }
        }

        [RelayCommand]
        private async Task RefreshProjectList()
        {
            // Ignored while a load is already running, so repeated clicks do not start overlapping
            // loads.
            if (IsLoadingProjects) return;
            // Clearing the project also runs OnSelectedProjectChanged, which moves ApplyState to
            // NoProjectSelected before the explicit transition below.
            SelectedProject = null;
            JsonString = null;
            ConnectionMetrics = null;
            ConnectionStatistics = null;
            SelectedIndex = -1;
            // Clearing the search copies the old Projects into FilteredProjects until
            // LoadProjectsAsync replaces both.
            SearchText = string.Empty;
            TransitionApply(ApplyState.NoProjectSelected);
            await LoadProjectsAsync();
        }

        [RelayCommand]
        private void DevSelectJsonFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select a connection JSON file",
                Multiselect = false,
                CheckFileExists = true,
                DefaultExt = "json",
                Filter = "JSON files (*.json)|*.json"
            };

            // ShowDialog returns a nullable bool, so only an explicit true counts as a pick.
            if (dialog.ShowDialog() == true)
            {
                DevSelectedJsonFilePath = dialog.FileName;
                // A chosen file makes apply available straight away, without a selected project;
                // ApplyConnectionsAsync reads it when DevApplyFromJson is on and the dev panel is
                // visible.
                TransitionApply(ApplyState.ReadyToApply);
            }
        }

        [RelayCommand]
        private void SelectStickModelCsvFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select a stick model parts CSV file",
                Multiselect = false,
                CheckFileExists = true,
                DefaultExt = "csv",
                Filter = "CSV files (*.csv)|*.csv",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };

            if (dialog.ShowDialog() == true)
            {
                // The new path re-evaluates the import command, and the status and progress from
                // any earlier import are cleared.
                StickModelCsvFilePath = dialog.FileName;
                StickModelImportStatusMessage = string.Empty;
                StickModelImportProgress = 0;
            }
        }

        private async Task LoadStickModelProjectsAsync()
        {
            IsLoadingStickModelProjects = true;
            StickModelProjectPreSelectionText = "Loading Projects...";
            try
            {
                // A fresh silent token is requested for each load instead of reusing Token.
                var token = await this._authenticatorApiService.GetTokenSilentlyAsync();
                if (token == null)
                {
                    OnError?.Invoke(new ErrorResult(ErrorType.AuthenticationFailed));
                    return;
                }

                // Requests only projects whose status id is 1102, newest inserted first; null
                // entries sort through the null-conditional key.
                var projects = await this._projectApiService.GetProjectsByStatusAsync(token.AccessToken, 1102);
                if (projects.IsSuccess && projects.Data?.Projects != null)
                {
                    this.StickModelProjects = new ObservableCollection<ProjectModel>(
                        projects.Data.Projects.OrderByDescending(p => p?.InsertTimestamp));
                    // The filtered list starts as the same instance as the full list until a
                    // search replaces it.
                    this.FilteredStickModelProjects = this.StickModelProjects;
                }
                else
                {
                    OnError?.Invoke(new ErrorResult(ErrorType.ProjectsFetchFailed, errorMessage: projects.ErrorMessage));
                }
            }
            catch (Exception)
            {
                OnError?.Invoke(new ErrorResult(ErrorType.ProjectsFetchFailed));
            }
            finally
            {
                // The finally block restores the placeholder and clears the loading flag even
                // after an early return or a failure.
                StickModelProjectPreSelectionText = "Select a project";
                IsLoadingStickModelProjects = false;
            }
        }

        [RelayCommand]
        private async Task RefreshStickModelProjects()
        {
            // Skipped while a stick model project load is still running.
            if (IsLoadingStickModelProjects) return;

            await LoadStickModelProjectsAsync();
        }

        [RelayCommand(CanExecute = nameof(CanImportStickModel))]
        private async Task ImportStickModelProjectAsync()
        {
            // The CSV source needs both the visible dev panel and the toggle, the same condition
            // CanImportStickModel uses, so the command state and the body agree.
            var useCsv = IsDevPanelVisible && this.DevStickModelUseCsv;
            if (useCsv)
            {
                // The file is checked again here because it may have been moved or deleted after
                // it was picked.
                if (string.IsNullOrEmpty(this.StickModelCsvFilePath) || !File.Exists(this.StickModelCsvFilePath))
                {
                    this.StickModelImportStatusMessage = "Select a CSV file first.";
                    return;
                }
            }
            else if (SelectedStickModelProject == null)
            {
                return;
            }

            // The dialog defaults to No, so pressing Enter cancels the import.
            var confirm = MessageBox.Show(
                "Importing a stick model creates a new Tekla model. If you have unsaved changes in the model that's currently open, they will be discarded.\n\nContinue with the import?",
                "Import Model",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes) return;

            // Setting this flag disables the import command for the whole run; the finally block
            // re-enables it.
            this.IsImportingStickModel = true;
            this.StickModelImportProgress = 0;
            this.StickModelImportStatusMessage = "Starting import...";

            // Progress<T> captures the synchronization context it is created on, so these
            // callbacks update bound properties on that context.
            var progress = new Progress<(int Percentage, string Status)>(p =>
            {
                this.StickModelImportProgress = p.Percentage;
                this.StickModelImportStatusMessage = p.Status;
            });

            try
            {
                bool success;
                if (useCsv)
                {
                    // Developer testing — import from a user-selected CSV file, skipping the API download.
                    success = await this._bimService.ImportStickModelCsv(this.StickModelCsvFilePath, progress);
                }
                else
                {
                    // A missing token leaves the import with a session message; the finally block
                    // still clears the importing flag.
                    var token = await this._authenticatorApiService.GetTokenSilentlyAsync();
                    if (token == null)
                    {
                        this.StickModelImportStatusMessage = "Your session has expired. Please log in again.";
                        return;
                    }

                    this.StickModelImportStatusMessage = "Requesting download link...";
                    // Requests a download link for the selected project's parts data, using the
                    // detected host.
                    var downloadUrlResult = await this._storageApiService.GetPartsDownloadUrlAsync(
                        token.AccessToken, SelectedStickModelProject.ProjectGuid, this._pluginHost);

                    if (!downloadUrlResult.IsSuccess || downloadUrlResult.Data?.SasUrl == null)
                    {
                        this.StickModelImportStatusMessage = "Failed to get a download link for this project's parts data.";
                        return;
                    }

                    this.StickModelImportStatusMessage = "Downloading parts data...";
                    var downloadProgress = new Progress<(long BytesReceived, long TotalBytes, int Percentage)>(p =>
                    {
                        this.StickModelImportProgress = p.Percentage;
                        // Byte counts are shown in kilobytes with integer division, so 2,560,000
                        // of 5,120,000 bytes reads "2,500 KB / 5,000 KB".
                        this.StickModelImportStatusMessage = $"Downloading... {p.BytesReceived / 1024:N0} KB / {p.TotalBytes / 1024:N0} KB";
                    });

                    var partsJson = await this._storageApiService.DownloadJsonStringAsync(downloadUrlResult.Data.SasUrl, downloadProgress);
                    // A project with no name is imported under "StickModel".
                    success = await this._bimService.ImportStickModelFromProject(partsJson,
                        SelectedStickModelProject.ProjectName ?? "StickModel", progress);
                }

                // The bar is forced to 100 once the import returns, whether or not it succeeded.
                if (this.StickModelImportProgress < 100) this.StickModelImportProgress = 100;
                // On success the importer's last status is kept. On failure the last status is
                // also kept unless it is empty, in which case the generic text is shown.
                this.StickModelImportStatusMessage = success
                    ? this.StickModelImportStatusMessage
                    : string.IsNullOrEmpty(this.StickModelImportStatusMessage)
                        ? "Import finished with errors — check the log."
                        : this.StickModelImportStatusMessage;
            }
            catch (Exception ex)
            {
                // The exception is logged and its message shown; the finally block still
                // re-enables the command.
                Logger.Error(ex, "Stick model import failed");
                this.StickModelImportStatusMessage = "Import failed: " + ex.Message;
            }
            finally
            {
                this.IsImportingStickModel = false;
            }
        }

        private bool CanImportStickModel()
        {
            // No import can start while one is running, whatever the source.
            if (this.IsImportingStickModel) return false;
            if (IsDevPanelVisible && this.DevStickModelUseCsv)
                return !string.IsNullOrEmpty(this.StickModelCsvFilePath);

            return SelectedStickModelProject != null;
        }

        [RelayCommand]
        private void DevOpenIfcFolder()
        {
            // Does nothing unless the last exported IFC path points to an existing file.
            if (string.IsNullOrEmpty(DevIfcFilePath) || !File.Exists(DevIfcFilePath))
                return;

            // explorer.exe with /select opens the containing folder with the file highlighted; the
            // quotes keep paths with spaces intact.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select, \"{DevIfcFilePath}\"",
                UseShellExecute = true
            });
        }

        [RelayCommand]
        private void DevSaveJsonToFile()
        {
            // Nothing is saved until published JSON has been cached.
            if (string.IsNullOrEmpty(JsonString))
                return;

            var dialog = new SaveFileDialog
            {
                Title = "Save published JSON data",
                DefaultExt = "json",
                Filter = "JSON files (*.json)|*.json",
                FileName = "published-data.json"
            };

            if (dialog.ShowDialog() == true)
                File.WriteAllText(dialog.FileName, JsonString);
        }

        /// <summary>
        /// Resets every piece of per-model state to its start values and reloads projects when a
        /// token exists.
        /// </summary>
        public void SetDataModel()
        {
            ConnectionMetrics        = null;
            ConnectionStatistics     = null;
            CurrentConnection        = 0;
            DuplicateConnections     = 0;
            // Moving the state before clearing the project keeps it NoProjectSelected; the
            // SelectedProject change below transitions to it again.
            TransitionApply(ApplyState.NoProjectSelected);
            SelectedProject          = null;
            // After a load Projects and FilteredProjects share one instance, so this also empties
            // the dropdown; after a search the filtered copy is left as it was.
            Projects.Clear();
            SelectedIndex            = -1;
            // The reload runs on a pool thread without being awaited and only after
            // GetAccountAsync has stored a token.
            if (Token != null) _ = Task.Run(async () => await LoadProjectsAsync());
            ActiveModelName          = _bimService.GetActiveModelName();
            DevIfcFilePath           = null;
            DevJsonDisplay           = null;
            DevSelectedJsonFilePath  = null;
            // The create-project panel returns to Ready, leaving any earlier guid and date as they
            // were.
            TransitionCreate(CreateProjectState.Ready);
        }

        [RelayCommand]
        private async Task SelectProject(ProjectModel project)
        {
            // All selection work happens in OnSelectedProjectChanged, which the generated setter
            // calls.
            SelectedProject = project;
        }

        [RelayCommand]
        private async Task Logout()
        {
            // SignOutAsync is called on the type itself, not on the injected instance.
            await AuthenticatorApiService.SignOutAsync();
            this.UserName = "";
            this.Message = "Log in to access your published projects to get started";
            this.IsLoggedIn = false;
            // A fresh, empty user replaces the loaded account details.
            this.User = new UserModel();
        }

        /// <summary>
        /// Refreshes the session silently and stores the new result and token, returning true. A
        /// null token or an exception logs the user out, sets the expiry message and returns false,
        /// and callers turn false into their own error state.
        /// </summary>
        private async Task<bool> EnsureAuthenticatedAsync()
        {
            try
            {
                var refreshed = await this._authenticatorApiService.GetTokenSilentlyAsync();
                if (refreshed != null)
                {
                    AuthenticationResult = refreshed;
                    Token = refreshed.AccessToken;
                    return true;
                }
            }
            catch (Exception)
            {
                /* token expired and silent refresh failed */
            }

            await Logout();
            Message = "Your session has expired. Please log in again.";
            return false;
        }

        [RelayCommand]
        private async Task<string> CreateProject()
        {
            // In dev mock mode the session check is skipped entirely; otherwise an expired session
            // ends the flow with a session error and an empty string.
            if (!(IsDevPanelVisible && DevDoNotCreateProject) && !await EnsureAuthenticatedAsync())
            {
                TransitionCreate(CreateProjectState.Error, "Session Expired",
                    "Your session has expired. Please log in again to create a project.");
                return string.Empty;
            }

            // Export progress reaches ExportProgress through this event. The Progress instance
            // passed to ExportIfc has no handler. Removing first keeps one subscription when an
            // earlier attempt returned before its own removal.
            this._bimService.PercentageComplete -= OnPercentageCompleteChanged;
            this._bimService.PercentageComplete += OnPercentageCompleteChanged;
            // Success paths return the project guid, a failed session returns an empty string, and
            // every other failure returns null.
            var projectGuid = string.Empty;
            TransitionCreate(CreateProjectState.Working);
            ExportProgress = 0;
            var ifcFilePath = string.Empty;
            ExportMessage = "Processing your model...";

            try
            {
                // Exports the whole model; any exception or empty path ends in the generic create
                // error.
                ifcFilePath = await this._bimService.ExportIfc(new Progress<(int Percentage, string Status)>(), new IfcExportOptions { ExportType = IfcExportTypeEnum.AllModel });
            }
            catch (Exception ex)
            {
                TransitionCreate(CreateProjectState.Error);
                return null;
            }

            if (string.IsNullOrEmpty(ifcFilePath))
            {
                TransitionCreate(CreateProjectState.Error);
                return null;
            }

            // Check model size
            var fileInfo = new FileInfo(ifcFilePath);
            // The limit is 500 × 1024 × 1024 = 524,288,000 bytes, checked before any API call is
            // made.
            if (fileInfo.Length > 500 * 1024 * 1024)
            {
                TransitionCreate(CreateProjectState.Error, "The model file is too large",
                    "Please try again or contact ObneTix team for assistance.");
                return null;
            }

            // Mock-project dev flow: skip API calls and surface a fake guid + date.
            if (IsDevPanelVisible && DevDoNotCreateProject)
            {
                DevIfcFilePath = ifcFilePath;
                // The mock guid is "dev-mock-" followed by the first 8 hex characters of a new
                // dashless Guid.
                CreatedProjectGuid = "dev-mock-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
                // Formatted as day, short month name and four-digit year in the current culture.
                ProjectCreatedDate = System.DateTime.Now.ToString("d MMM yyyy");
                TransitionCreate(CreateProjectState.Created);
                try { this._bimService.PercentageComplete -= OnPercentageCompleteChanged; } catch { }
                return CreatedProjectGuid;
            }

            ExportMessage = "Uploading your model...";
            // The project is named after the active model with an empty description; the account
            // object id and the correlation id from the sign-in result go with the request.
            var createProjectResult = await this._projectApiService.CreateProjectAsync(Token, new CreateProjectRequest
            {
                ProjectDescription = "",
                ProjectName = ActiveModelName
            }, AuthenticationResult.Account.HomeAccountId.ObjectId, AuthenticationResult.CorrelationId.ToString());
            if (!createProjectResult.IsSuccess)
            {
                TransitionCreate(CreateProjectState.Error);
                return null;
            }

            // Uses the guid just created and only the file name of the export; its SasUrl is the
            // upload target used below.
            var storageResult = await this._storageApiService.UploadIfcAsync(Token, createProjectResult?.Data?.ProjectGuid, Path.GetFileName(ifcFilePath), AuthenticationResult.CorrelationId.ToString(), AuthenticationResult.Account.HomeAccountId.ObjectId);

            if (!storageResult.IsSuccess)
            {
                TransitionCreate(CreateProjectState.Error);
                return null;
            }

            // The using declaration keeps the stream open until the method returns, which covers
            // the whole upload.
            using var fileStream = File.OpenRead(ifcFilePath);

            var uploadProgress = new Progress<(long BytesReceived, long TotalBytes, int Percentage)>(p =>
            {
                // Upload progress overwrites the export percentage, so the bar continues from the
                // upload's own percentage.
                ExportProgress = p.Percentage;
                ExportMessage = "Uploading your model...";
            });

            var uploadResult = await this._storageApiService.UploadToBlobAsync(storageResult.Data.SasUrl, fileStream, AuthenticationResult.Account.HomeAccountId.ObjectId, uploadProgress);

            if (!uploadResult.IsSuccess)
            {
                TransitionCreate(CreateProjectState.Error);
                return null;
            }
            ExportMessage = "Validating your model...";

            // The returned guid comes from the create response, not from the upload results.
            projectGuid = createProjectResult.Data.ProjectGuid;
            CreatedProjectGuid = projectGuid;
            ProjectCreatedDate = DateTime.Now.ToString("d MMM yyyy");

            TransitionCreate(CreateProjectState.Created);

            try
            {
                // The handler is detached only here and on the mock path; the failure paths leave
                // it attached until the next attempt removes it first.
                if (this._bimService != null)
                    this._bimService.PercentageComplete -= OnPercentageCompleteChanged;
            }
            catch (Exception ex)
            {
            }
            return projectGuid;
        }

        private void OnPercentageCompleteChanged(int percentage)
        {
            ExportProgress = percentage;
        }

        [RelayCommand]
        private async Task OpenProjectInWeb()
        {
            if (string.IsNullOrEmpty(this.CreatedProjectGuid))
                return;

            // The portal is chosen by substring order: "dev" is checked before "stg", so a base
            // URL containing both resolves to the dev portal, and any other URL goes to the
            // default portal.
            var baseUrl = new ApiConfiguration() switch
            {
                var config when config != null && config.BaseUrl.Contains("dev") => "https://portal2-dev.example/",
                var config when config != null && config.BaseUrl.Contains("stg") => "https://portal2-stg.example/",
                _ => "https://portal.example/",
            };

            var url = $"{baseUrl}project/{this.CreatedProjectGuid}";

            try
            {
                // UseShellExecute lets the shell open the URL in the default browser; any failure
                // is shown through Message instead of being thrown.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception)
            {
                this.Message = "Unable to open project in web browser. Please try again.";
            }
        }

        [RelayCommand]
        private async Task CreateProjectRetry()
        {
            // A retry keeps the last guid and date and only returns the panel to Ready.
            TransitionCreate(CreateProjectState.Ready);
        }

        [RelayCommand]
        private async Task CreateAnother()
        {
            // Unlike a retry, this also clears the progress, guid and date left by the previous
            // project.
            TransitionCreate(CreateProjectState.Ready);
            ExportProgress = 0;
            CreatedProjectGuid = string.Empty;
            ProjectCreatedDate = string.Empty;
        }

        /// <summary>
        /// Cancels an in-flight login.
        /// </summary>
        public void CancelPendingLogin()
        {
            // Safe to call before any login has started, since the source is null then; it cancels
            // without disposing.
            _loginCts?.Cancel();
        }

        [RelayCommand]
        private void CloseWindow()
        {
            // Cancelling first stops a pending sign-in before the window's Close handlers run.
            CancelPendingLogin();
            this.Close?.Invoke(this, EventArgs.Empty);
        }

        [RelayCommand(CanExecute = nameof(CanLogin))]
        private async Task Login()
        {
            // Interlocked gate so a keyboard re-press during the async AcquireToken can't kick
            // off a second silent acquire or queue a duplicate interactive prompt.
            if (Interlocked.CompareExchange(ref _loginGate, 1, 0) != 0) return;

            // Dispose any prior login CTS and create a fresh one for THIS login attempt.
            _loginCts?.Dispose();
            _loginCts = new CancellationTokenSource();

            try
            {
                // The token lets CancelPendingLogin abort the sign-in, which surfaces as the
                // OperationCanceledException caught below.
                var result = await this._authenticatorApiService.SignInAsync(_loginCts.Token);

                if (result != null)
                {
                    // Unlike the constructor path, these steps are awaited in order, so projects
                    // load only after the account details.
                    this.AuthenticationResult = result;
                    await GetAccountAsync(this.AuthenticationResult);
                    await LoadProjectsAsync();
                    await WaitAfterLogin(this.AuthenticationResult.AccessToken);
                    this.UserName = this.AuthenticationResult.Account.Username;
                }
                else
                {
                    this.StatusMessage = "Sign-in was cancelled or failed. Please try again.";
                }
            }
            catch (OperationCanceledException)
            {
                // User closed the window or cancelled — handled by the Close event path.
            }
            finally
            {
                // IsLoggingIn is cleared only when the login did not succeed, while the gate is
                // released on every exit so the next press can run.
                if (!IsLoggedIn) IsLoggingIn = false;
                Interlocked.Exchange(ref _loginGate, 0);
            }
        }

        private bool CanLogin() => !IsLoggingIn;

        private async Task GetAccountAsync(AuthenticationResult authResult)
        {
            // A null result leaves every property as it was.
            if (authResult is not null)
            {
                this.UserName = authResult.Account.Username;
                this.Message = "Login successful! Welcome: " + this.UserName;
                // The one-second pause keeps the welcome message on screen; Token is stored only
                // after it, so SetDataModel cannot reload projects before then.
                await Task.Delay(1000);
                this.Token = authResult.AccessToken;
                var user = await this._accountApiService.GetCurrentUserAsync(authResult.AccessToken);
                // A failed user fetch only sets a message, and the user is still marked logged in
                // below.
                if (!user.IsSuccess)
                {
                    this.Message = "Failed to get user details. Please try again.";
                }
                else
                {
                    this.User = user?.Data;
                    if (this.User != null)
                        this.User.FullName = this.User.GivenName + " " + this.User.FamilyName;

                    try
                    {
                        // The flag is evaluated again with the user's id; if that throws, the
                        // value from the constructor stays.
                        this.IsStickModelImportEnabled = this._featureFlagService.IsEnabled(
                            StickModelImportFlagKey,
                            this.User?.UserId,
                            fallback: false);
                    }
                    catch (Exception)
                    {
                    }

                    if (this.IsStickModelImportEnabled)
                    {
                        // Stick model projects load in the background without being awaited, only
                        // when the feature is enabled.
                        _ = this.LoadStickModelProjectsAsync();
                    }
                }

                this.IsLoggedIn = true;
            }
        }

        private async Task WaitAfterLogin(string token)
        {
            // Marks the user logged in and shows the welcome message; the token parameter is not
            // read.
            IsLoggedIn = true;
            Message = "Login successful! Welcome: " + this.UserName;
            await Task.Delay(1000);
        }

        [RelayCommand]
        private void ReturnToProjectList()
        {
            ConnectionStatistics = null;
            JsonString           = null;
            SelectedIndex        = -1;
            // Clearing the project runs OnSelectedProjectChanged, which moves ApplyState to
            // NoProjectSelected; ConnectionMetrics is kept.
            SelectedProject      = null;
        }

        private void ApplyErrorDetails(ErrorResult error)
        {
            // Copies the error's display name and message, then sets the three fixed-copy flags so
            // that at most one of them is true.
            ErrorTypeMessage = error.ErrorDisplayName;
            ErrorMessage = error.ErrorMessage;
            this.IsInvalidConnectionData = error.ErrorType == ErrorType.InvalidConnections;
            this.IsMemberNotFound = error.ErrorType == ErrorType.MemberNotFound;
            this.IsDuplicateConnections = error.ErrorType == ErrorType.DuplicateConnections;

            if (error.ErrorType == ErrorType.ExplodedConnections)
            {
                // An exploded-connection error hides the count; the count check below shows it
                // again when the error carries a count.
                IsInvalidConnectionsVisible = false;
            }

            // Error types not listed keep the previous label.
            InvalidText = error.ErrorType switch
            {
                ErrorType.ExplodedConnections => "Exploded Connections:",
                ErrorType.MemberNotFound => "Failed Connections:",
                ErrorType.DuplicateConnections => "Duplicate Connections:",
                ErrorType.InvalidConnections => "Invalid Connections:",
                ErrorType.ConnectionCreationFailed => "Failed Connections:",
                _ => InvalidText,
            };

            // If part of it then fix copy
            if (IsFixedCopyError) return;

            // A count is taken only for errors outside the fixed-copy group; for example
            // ConnectionCreationFailed with a count of 3 sets the number to 3 and shows it.
            if (error.ConnectionCount.HasValue)
            {
                NoOfInvalidConnections = error.ConnectionCount.Value;
                IsInvalidConnectionsVisible = true;
            }
        }

        [RelayCommand(CanExecute = nameof(CanApply))]
        private async Task ApplyConnectionsAsync()
        {
            // Evaluated once, so toggling the dev options during an apply does not change the
            // source.
            var useDevJson = IsDevPanelVisible && DevApplyFromJson;

            // Verify/refresh the session before doing any apply work.
            if (!useDevJson)
            {
                // The session is checked only for the project source; the dev file needs no token.
                if (!await EnsureAuthenticatedAsync())
                {
                    TransitionApply(ApplyState.Error, new ErrorResult(ErrorType.AuthenticationFailed,
                        errorMessage: "Your session has expired. Please log in again to apply connections."));
                    return;
                }

                // A missing project ends the command without a state change.
                if (SelectedProject == null)
                    return;
            }

            // Service errors reach OnImportError only during this run; the finally block detaches
            // the handler, including on the early returns inside the try.
            this._bimService.OnError += OnImportError;

            try
            {
                string jsonData;

                // The data source is chosen in this order: the dev file, then JSON cached by the
                // selection load, then a fresh download.
                if (useDevJson)
                {
                    // Read directly from local file, skip backend.
                    if (string.IsNullOrEmpty(DevSelectedJsonFilePath) || !File.Exists(DevSelectedJsonFilePath))
                    {
                        TransitionApply(ApplyState.Error, new ErrorResult(ErrorType.NoConnectionData, errorMessage: "No JSON file selected. Please select a file first."));
                        return;
                    }
                    using var sr = new StreamReader(DevSelectedJsonFilePath);
                    jsonData = await sr.ReadToEndAsync();
                }
                else if (!string.IsNullOrEmpty(JsonString))
                {
                    jsonData = this.JsonString;
                }
                else
                {
                    // A fresh download is needed only when the background statistics load has not
                    // cached the JSON.
                    TransitionApply(ApplyState.Downloading);
                    var downloadUrlResult = await this._storageApiService.GetDownloadUrlAsync(
                        this.Token, SelectedProject.ProjectGuid, this._pluginHost);

                    if (!downloadUrlResult.IsSuccess || downloadUrlResult.Data?.SasUrl == null)
                    {
                        TransitionApply(ApplyState.Error, new ErrorResult(ErrorType.DownloadFailed));
                        return;
                    }

                    StatusMessage = "Downloading connection data...";
                    ProgressPercentage = 0;
                    var downloadProgress = new Progress<(long BytesReceived, long TotalBytes, int Percentage)>(p =>
                    {
                        ProgressPercentage = p.Percentage;
                        StatusMessage = $"{p.BytesReceived / 1024:N0} KB / {p.TotalBytes / 1024:N0} KB";
                    });

                    jsonData = await this._storageApiService.DownloadJsonStringAsync(downloadUrlResult.Data.SasUrl, downloadProgress);
                }

                if (!string.IsNullOrEmpty(jsonData))
                {
                    // The JSON is cached and its statistics are computed before applying, so the
                    // detail card matches the data being applied.
                    JsonString = jsonData;
                    ConnectionStatistics = this._bimService.GetConnectionStatistics(jsonData);

                    TransitionApply(ApplyState.Applying);

                    if (this.DevShowPublishedData)
                    {
                        DevJsonDisplay = FormatJson(jsonData);
                    }

                    StatusMessage = "Validating connection data...";

                    // The same progress object serves validation and import, so CurrentConnection
                    // ends at the last Current value the import reports.
                    var validationProgress = new Progress<(int Current, int Total, int Percentage, string Operation)>(p =>
                    {
                        Progress = p.Current;
                        ProgressPercentage = p.Percentage;
                        StatusMessage = $"{p.Current} / {p.Total} connections";
                        CurrentConnection = p.Current;
                    });

                    // A false result returns without a transition here; only OnImportError can
                    // have moved the state.
                    var validationResult = await this._bimService.ValidateJson(jsonData, validationProgress);
                    if (validationResult)
                    {
                        // Optionally wipe connections created earlier before re-applying.
                        if (this.RemoveExistingConnections)
                        {
                            StatusMessage = "Removing existing connections...";
                            ProgressPercentage = 0;

                            var removalProgress = new Progress<(int Current, int Total, int Percentage, string Operation)>(p =>
                            {
                                ProgressPercentage = p.Percentage;
                                StatusMessage = p.Total > 0
                                    ? $"Removing {p.Current} / {p.Total} connections"
                                    : "Removing existing connections...";
                            });

                            // Removal uses the same JSON, and the number removed is only logged.
                            var removedCount = await this._bimService.RemoveAppliedConnections(jsonData, removalProgress);
                            Logger.Information("Removed {Removed} existing connection(s) before re-applying.", removedCount);
                            // An error raised during removal stops the run before any connections
                            // are created.
                            if (ApplyState == ApplyState.Error)
                                return;
                            ProgressPercentage = 0;
                        }

                        StatusMessage = "Creating connections...";
                        var applyResult = await this._bimService.Import(jsonData, validationProgress);
                        // Success needs a true result and no error raised through OnImportError in
                        // the meantime.
                        if (applyResult && ApplyState != ApplyState.Error)
                        {
                            StatusMessage = "Connections applied successfully!";
                            this.AppliedConnections = this.CurrentConnection;
                            // Invoked before the state reaches Success, which happens after the
                            // try block.
                            this.OnApplyConnectionsComplete?.Invoke();
                        }
                        else if (ApplyState != ApplyState.Error)
                        {
                            TransitionApply(ApplyState.Error, new ErrorResult(ErrorType.ConnectionCreationFailed));
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    TransitionApply(ApplyState.Error, new ErrorResult(ErrorType.NoConnectionData));
                }
            }
            catch (Exception ex)
            {
                // Any exception turns into a creation failure, and the whole expected count is
                // reported as invalid.
                Console.WriteLine(ex.StackTrace);
                TransitionApply(ApplyState.Error, new ErrorResult(ErrorType.ConnectionCreationFailed));
                this.NoOfInvalidConnections = this.NoOfConnections;
            }
            finally
            {
                this._bimService.OnError -= OnImportError;
            }

            // The error state is checked only after the handler is detached, so an error from any
            // step skips the success summary.
            if (ApplyState == ApplyState.Error)
                return;

            // The final count is the last progress value, for example 42 after the import reports
            // 42 of 42.
            NoOfConnections = CurrentConnection;
            TransitionApply(ApplyState.Success);
        }

        /// <summary>
        /// Apply is enabled only in ReadyToApply, which the selection loads or a dev file pick set.
        /// </summary>
        private bool CanApply() => ApplyState == ApplyState.ReadyToApply;

        private async Task LoadProjectsAsync()
        {
            IsLoadingProjects = true;
            PreSelectionText = "Loading Projects...";
            try
            {
                // A fresh silent token is requested instead of using Token, so this works before
                // GetAccountAsync stores one.
                var token = await this._authenticatorApiService.GetTokenSilentlyAsync();
                if (token == null)
                {
                    OnError?.Invoke(new ErrorResult(ErrorType.AuthenticationFailed));
                    return;
                }

                var projects = await this._projectApiService.GetProjectsAsync(token.AccessToken);
                if (projects.IsSuccess && projects.Data?.Projects != null)
                {
                    // Sorted newest-modified first; null entries sort through the null-conditional
                    // key.
                    this.Projects = new ObservableCollection<ProjectModel>(
                        projects.Data.Projects.OrderByDescending(p => p?.ModifyTimestamp));
                    this.FilteredProjects = this.Projects;

                    // Load connection statistics for all projects asynchronously
                    await LoadConnectionMetricsForProjectsAsync(token.AccessToken);
                }
                else
                {
                    OnError?.Invoke(new ErrorResult(ErrorType.ProjectsFetchFailed,
                        errorMessage: projects.ErrorMessage));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                OnError?.Invoke(new ErrorResult(ErrorType.ProjectsFetchFailed));
            }
            finally
            {
                // The placeholder and loading flag are reset even after an early return or a
                // failure.
                PreSelectionText = "Select a project";
                IsLoadingProjects = false;
            }
        }

        /// <summary>
        /// Loads connection statistics for all projects in parallel.
        /// </summary>
        private async Task LoadConnectionMetricsForProjectsAsync(string token)
        {
            // One task per project, all running concurrently and all writing their results onto
            // the shared project objects.
            var tasks = this.Projects.Select(async project =>
            {
                try
                {
                    // Only projects with status id 902 get remote checks; all others are marked In
                    // Progress directly.
                    if (project?.ProjectStatusId != null && project.ProjectStatusId == 902)
                    {
                        var downloadUrlTask = this._storageApiService.GetDownloadUrlAsync(
                            token, project.ProjectGuid, this._pluginHost);
                        var metricsTask = this._connectionApiService.GetConnectionMetricsAsync(token, project.ProjectGuid);

                        // Both requests run together; awaiting the finished tasks afterwards just
                        // reads their results.
                        await Task.WhenAll(downloadUrlTask, metricsTask);

                        var downloadResult = await downloadUrlTask;
                        var metricsResult = await metricsTask;

                        // Metrics are stored whenever data came back, even when the download link
                        // failed.
                        if (metricsResult.Data != null)
                        {
                            project.ConnectionMetrics = metricsResult.Data;
                        }

                        // A download link means Published, a document-not-found message means In
                        // Progress, and any other failure means Unknown.
                        if (downloadResult.IsSuccess)
                        {
                            project.StatusText = "Published";
                        }
                        else if (Is404DocumentNotFound(downloadResult?.Exception?.Message))
                        {
                            project.StatusText = "In Progress";
                        }
                        else
                        {
                            project.StatusText = "Unknown";
                        }
                    }
                    else
                    {
                        project.StatusText = "In Progress";
                    }
                }
                catch (Exception ex)
                {
                    // Each project's exception is caught inside its own task, so one failure does
                    // not fault the WhenAll below.
                    Console.WriteLine(ex.StackTrace);
                }
            });

            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Loads connection-count metrics for the selected project if found like from the project list
        /// </summary>
        private async Task LoadConnectionMetricsForSelectedProjectAsync()
        {
            try
            {
                // A fresh silent token is requested; a null token raises an authentication error
                // and leaves the project as it was.
                var token = await this._authenticatorApiService.GetTokenSilentlyAsync();
                if (token == null)
                {
                    OnError?.Invoke(new ErrorResult(ErrorType.AuthenticationFailed));
                    return;
                }

                var metrics = await this._connectionApiService.GetConnectionMetricsAsync(
                    token.AccessToken, SelectedProject?.ProjectGuid);

                if (metrics.IsSuccess && metrics.Data != null)
                {
                    // Metrics go onto both the view model and the project, so re-selecting the
                    // project reuses them without another fetch.
                    ConnectionMetrics = metrics.Data;

                    if (SelectedProject != null)
                        SelectedProject.ConnectionMetrics = metrics.Data;

                    if (SelectedProject != null)
                        SelectedProject.StatusText = "Published";

                    // The state advances only if it is still LoadingMetrics, so a state set
                    // meanwhile by the statistics load or an apply is not overwritten.
                    if (ApplyState == ApplyState.LoadingMetrics)
                        TransitionApply(ApplyState.ReadyToApply);
                }
                else if (Is404DocumentNotFound(metrics.ErrorMessage))
                {
                    // A document-not-found reply marks the project In Progress without raising an
                    // error.
                    if (SelectedProject != null)
                        SelectedProject.StatusText = "In Progress";
                }
                else
                {
                    // Any other failure marks the project Unknown and raises a fetch error
                    // carrying the service's message.
                    if (SelectedProject != null)
                        SelectedProject.StatusText = "Unknown";
                    OnError?.Invoke(new ErrorResult(ErrorType.ProjectsFetchFailed,
                                                    errorMessage: metrics.ErrorMessage));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                OnError?.Invoke(new ErrorResult(ErrorType.ProjectsFetchFailed,
                                                errorMessage: "Could not retrieve connection metrics for the selected project."));
            }
        }

        /// <summary>
        /// Download the published JSON so the detail card can show the connection-type breakdown.
        /// </summary>
        private async Task LoadConnectionStatisticsForSelectedProjectAsync(ProjectModel project)
        {
            try
            {
                // A project without a guid ends the load before any state change.
                if (project?.ProjectGuid == null) return;

                TransitionApply(ApplyState.Downloading);
                ProgressPercentage = 0;
                StatusMessage = "Downloading connection data...";

                var token = await this._authenticatorApiService.GetTokenSilentlyAsync();
                if (token == null)
                {
                    // Each failure returns to ReadyToApply only while this project is still
                    // selected, so a newer selection's state is left alone.
                    if (SelectedProject == project) TransitionApply(ApplyState.ReadyToApply);
                    return;
                }

                var downloadUrlResult = await this._storageApiService.GetDownloadUrlAsync(
                    token.AccessToken, project.ProjectGuid, this._pluginHost);

                if (!downloadUrlResult.IsSuccess || downloadUrlResult.Data?.SasUrl == null)
                {
                    if (SelectedProject == project) TransitionApply(ApplyState.ReadyToApply);
                    return;
                }

                var downloadProgress = new Progress<(long BytesReceived, long TotalBytes, int Percentage)>(p =>
                {
                    ProgressPercentage = p.Percentage;
                    StatusMessage = $"{p.BytesReceived / 1024:N0} KB / {p.TotalBytes / 1024:N0} KB";
                });

                var json = await this._storageApiService.DownloadJsonStringAsync(
                    downloadUrlResult.Data.SasUrl, downloadProgress);

                if (SelectedProject != project) return; // user moved on

                // Empty JSON leaves the statistics cleared, but apply is still enabled below and
                // will then download on its own.
                if (!string.IsNullOrEmpty(json))
                {
                    JsonString = json;
                    ConnectionStatistics = this._bimService.GetConnectionStatistics(json);
                }

                // After a selection this is the step that enables apply, even when metrics are
                // still loading.
                TransitionApply(ApplyState.ReadyToApply);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                if (SelectedProject == project) TransitionApply(ApplyState.ReadyToApply);
            }
        }

        private bool Is404DocumentNotFound(string errorMessage)
        {
            // Null or empty messages never count as not-found.
            if (string.IsNullOrEmpty(errorMessage))
                return false;

            // Matches either of the two exact messages as a case-sensitive substring; any other
            // wording is treated as a different failure.
            return errorMessage.Contains("Document not found for the specified project and type 'revit'") ||
                   errorMessage.Contains("Document not found for the specified project and type 'tekla'");
        }

        public void MonitorProgress()
        {
            // Plain assignment replaces every handler already attached to PercentageComplete,
            // including the one CreateProject adds.
            this._bimService.PercentageComplete = currentNumber =>
            {
                this.Progress = currentNumber;
            };
        }

        private void OnImportError(ErrorResult error)
        {
            // A creation failure reduces the expected count by the failed count, for example 10
            // expected with 3 failed leaves 7; when nothing is counted yet, the failed count is
            // used.
            if (error.ErrorType == ErrorType.ConnectionCreationFailed)
            {
                TransitionApply(ApplyState.Error, error);
                NoOfConnections = NoOfConnections <= 0
                    ? error.ConnectionCount.Value
                    : NoOfConnections - error.ConnectionCount.Value;
            }
            else if (error.ErrorType == ErrorType.DuplicateConnections)
            {
                // Duplicates take the error's count or, failing that, DuplicateConnections, and
                // the kept count comes from the current metrics or 0.
                TransitionApply(ApplyState.Error, error);
                NoOfInvalidConnections = error.ConnectionCount ?? DuplicateConnections;
                NoOfConnections        = ConnectionMetrics?.KeptConnections ?? 0;
            }
            else
            {
                // All other error types only move the state and apply their details.
                TransitionApply(ApplyState.Error, error);
            }
        }

        private bool _disposedValue = false;

        /// <summary>
        /// The feature flag service is disposed on the first call only; later calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _featureFlagService?.Dispose();
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        /// Disposes the ViewModel and releases unmanaged resources
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            this.Dispose(disposing: true);
            // Tells the runtime not to run any finalizer for this object, as the standard dispose
            // pattern does.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The generated setter calls this after SelectedProject changes, so every way of selecting
        /// a project runs through it.
        /// </summary>
        partial void OnSelectedProjectChanged(ProjectModel value)
        {
            try
            {
                if (value == null)
                {
                    TransitionApply(ApplyState.NoProjectSelected);
                    return;
                }
                // A project without a guid returns here and leaves the previous state in place.
                if (value.ProjectGuid == null) return;

                this.IsDropDownOpen = false;

                // Cached JSON and statistics from the previous project are cleared so apply cannot
                // use them.
                ConnectionStatistics = null;
                JsonString = null;
                // IndexOf gives -1 when the project is not in the current filtered list.
                SelectedIndex = FilteredProjects.IndexOf(value);

                // Metrics cached on the project from the list load are reused; otherwise they are
                // fetched.
                if (value.ConnectionMetrics != null)
                {
                    ConnectionMetrics = value.ConnectionMetrics;
                }
                else
                {
                    // Fetch metrics when a new project is selected
                    _ = LoadConnectionMetricsForSelectedProjectAsync();
                }

                // Download published JSON for a richer breakdown
                _ = LoadConnectionStatisticsForSelectedProjectAsync(value);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                OnError?.Invoke(new ErrorResult(ErrorType.ProjectsFetchFailed, errorMessage: "Could not retrieve connection metrics for the selected project."));
            }
        }

        partial void OnSearchTextChanged(string value)
        {
            // A blank or whitespace search shows a copy of the full list.
            if (string.IsNullOrWhiteSpace(value))
            {
                FilteredProjects = new ObservableCollection<ProjectModel>(this.Projects);
                return;
            }

            // Case-insensitive substring match on the name, so "tower" matches "North Tower";
            // projects with a null name fail the lifted comparison and drop out.
            var filtered = this.Projects
                .Where(p => p != null && p.ProjectName?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            FilteredProjects = new ObservableCollection<ProjectModel>(filtered);
        }

        // Push the visibility of Dev Panel.
        partial void OnIsDevModeActiveChanged(bool value)
        {
            // Either flag changing recomputes the same AND, so the panel shows only when both are
            // true.
            IsDevPanelVisible = IsDevEnvironment && value;
        }

        // Push the visibility of Dev Panel.
        partial void OnIsDevEnvironmentChanged(bool value)
        {
            IsDevPanelVisible = value && IsDevModeActive;
        }

        // Raised when the theme toggle changes.
        public event Action<ThemeMode> ThemeRequested;

        partial void OnIsDarkThemeChanged(bool value)
        {
            // A true value requests the dark theme and false the light one; the initial field
            // value raises no request.
            ThemeRequested?.Invoke(value ? ThemeMode.Dark : ThemeMode.Light);
        }

        /// <summary>
        /// Turning the toggle on changes nothing here; the state moves only when DevSelectJsonFile
        /// picks a file.
        /// </summary>
        partial void OnDevApplyFromJsonChanged(bool value)
        {
            if (!value)
            {
                // Toggling off returns state to NoProjectSelected unless a real project is selected.
                DevSelectedJsonFilePath = null;
                if (SelectedProject == null)
                    TransitionApply(ApplyState.NoProjectSelected);
            }
        }

        partial void OnDevShowPublishedDataChanged(bool value)
        {
            // The indented view is filled only when the toggle is on and JSON is cached; every
            // other case clears it.
            if (value && !string.IsNullOrEmpty(JsonString))
            {
                DevJsonDisplay = FormatJson(JsonString);
            }
            else
            {
                DevJsonDisplay = null;
            }
        }

        partial void OnSelectedStickModelProjectChanged(ProjectModel value)
        {
            // The dropdown closes on every change, including when the selection is cleared.
            this.IsStickModelProjectDropDownOpen = false;
            if (value != null)
            {
                // IndexOf gives -1 when the project is not in the current filtered list.
                this.StickModelProjectSelectedIndex = FilteredStickModelProjects.IndexOf(value);
            }
        }

        partial void OnStickModelProjectSearchTextChanged(string value)
        {
            // A blank search shows a copy of the full stick model list; otherwise the same
            // case-insensitive name match as the project search applies.
            if (string.IsNullOrWhiteSpace(value))
            {
                FilteredStickModelProjects = new ObservableCollection<ProjectModel>(StickModelProjects);
                return;
            }

            var filtered = this.StickModelProjects
                .Where(p => p != null && p.ProjectName?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            FilteredStickModelProjects = new ObservableCollection<ProjectModel>(filtered);
        }
    }
}
