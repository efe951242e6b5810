/*
 * Runs each add-in job as a user would, through the main window view model that Host resolves,
 * against a shared service fixture and a freshly opened model per test. Each test opens its own
 * model, signs in, drives view model properties and commands, and then checks view model state,
 * the model's elements and the service log. Because every test in the collection shares one
 * service fixture, any switch a test flips on that service (storage offline, feature flags) is
 * switched back in a finally block. Async work is awaited by polling view model conditions with
 * Until, not with fixed delays.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.Core;
using WELROVO.BIM.Core.UI.States;
using WELROVO.BIM.Core.UI.ViewModels;
using WELROVO.BIM.Revit;
using WELROVO.BIM.Revit.Helpers;
using WELROVO.BIM.Tests.Support;
using Xunit;
using static WELROVO.BIM.Tests.AddIn.AddInSession;

namespace WELROVO.BIM.Tests.AddIn;

/// <summary>
/// Each add-in job as the user runs it: through the view model Host builds, on the stand-in
/// service and a stand-in model.
/// </summary>
[Collection(ServiceCollection.Name)]
public class AddInJobTests(ServiceFixture service)
{
    /// <summary>
    /// The published connections file for the tower project, read from the test output's Data
    /// folder; the dev-mode test edits copies of this text to provoke specific apply errors.
    /// </summary>
    private static string PublishedJson => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "ObneTix", "published", TowerProject, "connections-revit.json"));

    [Fact]
    public async Task Start_adds_the_button_and_sign_in_goes_interactive_then_silent_and_lists_projects()
    {
        OpenModel("Sign-in model");
        Assert.Equal("ObneTix", Assert.IsType<Autodesk.Revit.UI.PushButton>(Session.GetRibbonPanels("Add-Ins").Single().GetItems().Single()).Name);
        Host.GetService<AuthenticatorApiService>().BuildAuthenticator();
        // Signing out first clears any cached account, so this view model has to sign in
        // interactively; the second view model below is then expected to pick up the cached
        // account silently.
        await AuthenticatorApiService.SignOutAsync();

        var viewModel = Host.GetService<MainWindowViewModel>();
        // Waits for loading to finish and the list to fill, not merely for sign-in, because the
        // project assertions below read the loaded list.
        await Until(() => viewModel.IsLoggedIn && viewModel.Projects.Count > 0 && !viewModel.IsLoadingProjects);

        Assert.Equal("Dana Reyes", viewModel.User.FullName);
        Assert.Equal("Sign-in model", viewModel.ActiveModelName);
        var byName = viewModel.Projects.GroupBy(p => p.ProjectName).ToDictionary(g => g.Key, g => g.First());
        Assert.Equal("Published", byName["Steel Frame Tower"].StatusText);
        Assert.Equal(2, byName["Steel Frame Tower"].ConnectionMetrics.KeptConnections);
        Assert.Equal("In Progress", byName["Harbour Office Annex"].StatusText);
        Assert.Equal("In Progress", byName["Mezzanine Stick Model"].StatusText);

        var silent = NewViewModel();
        Assert.Equal("dana.reyes@obnetix.example", silent.AuthenticationResult?.Account.Username);

        await silent.LogoutCommand.ExecuteAsync(null);
        Assert.False(silent.IsLoggedIn);
        Assert.Null(await Host.GetService<AuthenticatorApiService>().GetTokenSilentlyAsync());
    }

    [Fact]
    public async Task Search_filters_by_name_ignoring_case_and_a_blank_search_shows_all()
    {
        OpenModel("Search model");
        var viewModel = await SignedInViewModel();

        viewModel.SearchText = "FRAME";
        Assert.Equal(new[] { "Steel Frame Tower" }, viewModel.FilteredProjects.Select(p => p.ProjectName));

        // A search of only whitespace must count as no filter, so every project stays visible.
        viewModel.SearchText = " ";
        Assert.Equal(viewModel.Projects.Count, viewModel.FilteredProjects.Count);
    }

    [Fact]
    public async Task Picking_a_published_project_loads_its_metrics_and_connection_statistics()
    {
        OpenModel("Pick model");
        var viewModel = await SignedInViewModel();

        viewModel.SelectedProject = viewModel.Projects.Single(p => p.ProjectGuid == TowerProject);
        await Until(() => viewModel.ApplyState == ApplyState.ReadyToApply && viewModel.ConnectionStatistics != null);

        Assert.Equal(3, viewModel.ConnectionMetrics.TotalConnections);
        var statistics = viewModel.ConnectionStatistics;
        // All four counts are compared as one tuple, so a failure shows the whole set: 3
        // connections in total, of which 2 are kept, 1 is unverified and 1 has only a framing
        // condition.
        Assert.Equal((3, 2, 1, 1), (statistics.TotalConnections, statistics.KeptConnections, statistics.UnverifiedConnections, statistics.FramingConditionOnlyConnections));
    }

    [Fact]
    public async Task Create_project_exports_the_model_with_ifc_guids_uploads_it_and_a_failed_upload_ends_in_error()
    {
        var doc = OpenModel("Create Test Model", withIfcGuids: false);
        var viewModel = await SignedInViewModel();

        await viewModel.CreateProjectCommand.ExecuteAsync(null);

        Assert.Equal(CreateProjectState.Created, viewModel.CreateProjectState);
        // IfcGuid.New always yields 22 characters, and the exporter writes a new GUID back to an
        // element only when the options ask it to store GUIDs; so every instance in a model opened
        // without GUIDs having one of length 22 shows the export stored them.
        Assert.All(new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)),
            member => Assert.Equal(22, member.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString()?.Length));
        var projects = await Host.GetService<ProjectApiService>().GetProjectsAsync(viewModel.Token);
        Assert.Contains(projects.Data!.Projects, p => p.ProjectGuid == viewModel.CreatedProjectGuid && p.ProjectName == "Create Test Model");
        // The space in the model name is escaped as %20 in the upload path, and the name gets
        // ".ifc" because the exporter adds that extension when the name has none.
        Assert.Contains($"PUT /blob/ifc/{viewModel.CreatedProjectGuid}/Create%20Test%20Model.ifc -> 201", service.ServiceLog);

        await viewModel.CreateAnotherCommand.ExecuteAsync(null);
        using var control = new HttpClient();
        (await control.PostAsync(ServiceFixture.BaseUrl + "stub/storage/offline", null)).EnsureSuccessStatusCode();
        try
        {
            await viewModel.CreateProjectCommand.ExecuteAsync(null);
        }
        finally
        {
            await control.PostAsync(ServiceFixture.BaseUrl + "stub/storage/online", null);
        }

        Assert.Equal(CreateProjectState.Error, viewModel.CreateProjectState);
        Assert.Equal("An unexpected error occured", viewModel.CreateProjectErrorType);
    }

    [Fact]
    public async Task Apply_creates_connections_reports_duplicates_and_reapplies_after_removing_them()
    {
        var doc = OpenModel("Apply model");
        var viewModel = await SignedInViewModel();

        await Apply(viewModel);
        Assert.Equal(ApplyState.Success, viewModel.ApplyState);
        var first = Connections(doc);
        Assert.Equal(3, first.Count);
        Assert.Equal(new[] { "Kept", "Kept", "Unverified" }, first.Select(c => Parameter(c, "ObneTix_Status")).Order());
        Assert.Equal(new[] { "Beam to beam", "Shear", "Shear" }, first.Select(c => Parameter(c, "ObneTix_FramingCondition")).Order());

        await Apply(viewModel);
        Assert.Equal(ApplyState.Error, viewModel.ApplyState);
        Assert.True(viewModel.IsDuplicateConnections);
        Assert.Equal(3, viewModel.NoOfInvalidConnections);
        // The rejected apply must leave the model untouched, so the count stays at the 3
        // connections from the first apply.
        Assert.Equal(3, Connections(doc).Count);

        viewModel.RemoveExistingConnections = true;
        await Apply(viewModel);
        Assert.Equal(ApplyState.Success, viewModel.ApplyState);
        var again = Connections(doc);
        Assert.Equal(3, again.Count);
        // With RemoveExistingConnections set, the old connections are replaced rather than kept,
        // so none of the new element ids match the first set.
        Assert.Empty(again.Select(c => c.Id.Value).Intersect(first.Select(c => c.Id.Value)));
    }

    [Fact]
    public async Task Dev_mode_applies_a_local_file_and_reports_missing_members_and_missing_types()
    {
        var doc = OpenModel("Dev model");
        var viewModel = await SignedInViewModel();
        viewModel.IsDevModeActive = true;
        Assert.True(viewModel.IsDevPanelVisible);
        viewModel.DevApplyFromJson = true;

        // Swapping one column's GUID in the file for an unknown one leaves a connection pointing
        // at a member the model cannot find.
        await ApplyFile(viewModel, PublishedJson.Replace(ColumnA, "00000000-0000-4000-8000-0000000000AA"));
        Assert.True(viewModel.IsMemberNotFound);
        Assert.Equal("Unable to Find Steel Elements", viewModel.ErrorTypeMessage);

        // Renaming the connection type in the file asks for a type that the test expects the model
        // not to have.
        await ApplyFile(viewModel, PublishedJson.Replace("\"Shear plate\"", "\"Moment end plate\""));
        Assert.Equal("Missing Steel Connection Types", viewModel.ErrorTypeMessage);
        Assert.False(viewModel.IsFixedCopyError);

        await ApplyFile(viewModel, PublishedJson);
        Assert.Equal(ApplyState.Success, viewModel.ApplyState);
        Assert.Equal(3, Connections(doc).Count);
    }

    [Fact]
    public async Task Stick_model_projects_list_when_the_flag_is_on_and_a_csv_imports_as_framing()
    {
        var doc = OpenModel("Stick model");
        // The flag lives on the shared service, so it is reset in finally whatever the outcome.
        service.SetFlag("welrovo-web-2-d-to-3-d-enable", true);
        try
        {
            var viewModel = await SignedInViewModel();
            await Until(() => viewModel.IsStickModelImportEnabled && viewModel.StickModelProjects.Count > 0);
            Assert.Equal(new[] { "Mezzanine Stick Model" }, viewModel.StickModelProjects.Select(p => p.ProjectName));
        }
        finally
        {
            service.SetFlag("welrovo-web-2-d-to-3-d-enable", false);
        }

        var csv = Path.Combine(Path.GetTempPath(), $"stick-{Guid.NewGuid():N}.csv");
        // The CSV coordinates are in millimetres: 6096 mm is 20 ft and 3657.6 mm is 12 ft, which
        // is why the beam end is later checked as X = 20 and Z = 12.
        File.WriteAllText(csv, "part_guid,name,profile,start_x,start_y,start_z,end_x,end_y,end_z\n" +
                               "p1,BEAM,W12X26,0,0,3657.6,6096,0,3657.6\n" +
                               "p2,COLUMN,HSS6X6X3/8,6096,0,0,6096,0,3657.6\n");
        // The ids present before the import are saved so that only the instances the import adds
        // are checked below.
        var before = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Select(e => e.Id.Value).ToHashSet();

        Assert.True(await Host.GetService<IBimService>().ImportStickModelCsv(csv, new Progress<(int, string)>()));

        var added = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(e => !before.Contains(e.Id.Value)).ToList();
        Assert.Equal(new[] { "HSS6X6X3/8", "W12X26" }, added.Select(e => e.Symbol.Name).Order());
        Assert.Equal(StructuralType.Column, added.Single(e => e.Symbol.Name == "HSS6X6X3/8").StructuralType);
        var beamEnd = ((LocationCurve)added.Single(e => e.Symbol.Name == "W12X26").Location).Curve.GetEndPoint(1);
        Assert.Equal(20, beamEnd.X, 6);
        Assert.Equal(12, beamEnd.Z, 6);
    }

    private static async Task Apply(MainWindowViewModel viewModel)
    {
        // Going back to the project list first lets the tower project be picked again on every
        // call, so each apply starts from a freshly loaded ReadyToApply state.
        viewModel.ReturnToProjectListCommand.Execute(null);
        viewModel.SelectedProject = viewModel.Projects.Single(p => p.ProjectGuid == TowerProject);
        await Until(() => viewModel.ApplyState == ApplyState.ReadyToApply && viewModel.ConnectionStatistics != null);
        await viewModel.ApplyConnectionsCommand.ExecuteAsync(null);
    }

    /// <summary>A local file picked in the dev panel; the file dialog is WPF, so the pick is set directly.</summary>
    private static async Task ApplyFile(MainWindowViewModel viewModel, string json)
    {
        var path = Path.Combine(Path.GetTempPath(), $"connections-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, json);
        viewModel.DevSelectedJsonFilePath = path;
        // Because the file is picked by setting the path directly, the ReadyToApply state that the
        // normal flow would reach is set by hand as well.
        viewModel.ApplyState = ApplyState.ReadyToApply;
        await viewModel.ApplyConnectionsCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Looks up the parameter by the GUID the helper finds for the shared parameter name; it yields
    /// null when the element has no such parameter.
    /// </summary>
    private static string? Parameter(Element element, string name) =>
        element.get_Parameter(SharedParameterHelper.GetParameterGuidByName(name))?.AsString();
}
