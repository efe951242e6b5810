/*
 * Each test signs in through ServiceFixture and passes the access token to the project, storage,
 * connection and account clients. It then checks both the data returned and the success flag and
 * error text of each result. Uploads and downloads use a SAS URL that a storage call hands out
 * first, and progress is read back through LastProgress. The project GUIDs name seeded projects in
 * three states: one with published connection data, one with nothing published, and the only one
 * the status query returns.
 */
using System.Net;
using System.Text;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.Data;
using WELROVO.BIM.Tests.Support;
using Xunit;

namespace WELROVO.BIM.Tests.Api;

/// <summary>
/// The service clients against the stand-in service, seeded from Data/ObneTix.
/// </summary>
[Collection(ServiceCollection.Name)]
public class ServiceApiTests
{
    private const string PublishedProject = "3a7c1e92-5b4d-4f6a-9e08-1c2d3b4a5f60";
    private const string UnpublishedProject = "e51b7c04-2d9a-4c3e-8f16-0a4b5c6d7e89";
    private const string StickModelProject = "9d2e4f71-0c3b-4a58-b6e1-7f8a9b0c1d23";

    /// <summary>
    /// The clients are built without a token; each call is given one, so one instance of each
    /// serves every test in the class.
    /// </summary>
    private readonly ProjectApiService _projects = new();
    private readonly StorageApiService _storage = new();
    private readonly ConnectionApiService _connections = new();

    [Fact]
    public async Task Account_details_are_those_of_the_signed_in_user()
    {
        var auth = await ServiceFixture.SignInAsync();

        var user = await new AccountApiService().GetCurrentUserAsync(auth.AccessToken);

        // The error message is the assertion text, so a failing call shows why it failed.
        Assert.True(user.IsSuccess, user.ErrorMessage);
        Assert.Equal(("Dana", "Reyes"), (user.Data.GivenName, user.Data.FamilyName));
        Assert.Equal(auth.Account.HomeAccountId.ObjectId, user.Data.UserId);
    }

    [Fact]
    public async Task Projects_are_listed_and_listed_by_status()
    {
        var token = (await ServiceFixture.SignInAsync()).AccessToken;

        var all = await _projects.GetProjectsAsync(token);
        // Only the stick model project is expected under status 1102, while the published project
        // shows status 902 in the full list.
        var ready = await _projects.GetProjectsByStatusAsync(token, 1102);

        Assert.True(all.IsSuccess, all.ErrorMessage);
        Assert.Contains(all.Data.Projects, p => p.ProjectGuid == PublishedProject && p.ProjectStatusId == 902);
        Assert.Contains(all.Data.Projects, p => p.ProjectGuid == StickModelProject);
        Assert.Equal(new[] { StickModelProject }, ready.Data.Projects.Select(p => p.ProjectGuid));
    }

    [Fact]
    public async Task A_created_project_takes_its_ifc_and_serves_it_back()
    {
        var auth = await ServiceFixture.SignInAsync();
        var userId = auth.Account.HomeAccountId.ObjectId;
        const string ifc = "ISO-10303-21;\nHEADER;\nFILE_NAME('Level 2.ifc');\nENDSEC;\nEND-ISO-10303-21;\n";

        // Creating a project needs the user id and correlation id as well as the token; the new
        // project's GUID then keys the upload link.
        var created = await _projects.CreateProjectAsync(auth.AccessToken,
            new CreateProjectRequest { ProjectName = "Level 2", ProjectDescription = "" }, userId, auth.CorrelationId.ToString());
        var link = await _storage.UploadIfcAsync(auth.AccessToken, created.Data.ProjectGuid, "Level 2.ifc", auth.CorrelationId.ToString(), userId);
        var sent = new LastProgress();
        var upload = await _storage.UploadToBlobAsync(link.Data.SasUrl, new MemoryStream(Encoding.UTF8.GetBytes(ifc)), userId, sent);
        // The download reads from the same SAS URL the upload wrote to, so the text read back must
        // equal the IFC text sent.
        var back = await _storage.DownloadJsonStringAsync(link.Data.SasUrl, new LastProgress());

        Assert.Equal("Level 2", created.Data.ProjectName);
        Assert.Equal(userId, created.Data.InsertUserGuid);
        Assert.True(upload.IsSuccess, upload.ErrorMessage);
        // Progress is read after the await; LastProgress stores each report at once, so the last
        // one seen is the final 100 percent.
        Assert.Equal(100, sent.Last.Percentage);
        Assert.Equal(ifc, back);
        Assert.Contains((await _projects.GetProjectsAsync(auth.AccessToken)).Data.Projects, p => p.ProjectGuid == created.Data.ProjectGuid);
    }

    [Fact]
    public async Task A_published_project_has_metrics_and_its_connection_data_downloads()
    {
        var token = (await ServiceFixture.SignInAsync()).AccessToken;

        var metrics = await _connections.GetConnectionMetricsAsync(token, PublishedProject);
        var link = await _storage.GetDownloadUrlAsync(token, PublishedProject, PluginHost.Revit);
        var received = new LastProgress();
        var json = await _storage.DownloadJsonStringAsync(link.Data.SasUrl, received);

        // The seeded metrics of the published project are 3 kept, 1 dropped and 5 in total.
        Assert.Equal((3, 1, 5), (metrics.Data.KeptConnections, metrics.Data.DroppedConnections, metrics.Data.TotalConnections));
        Assert.Contains("\"cx_definitions\"", json);
        // BytesReceived is compared with the UTF-8 byte count of the text, not its character
        // count.
        Assert.Equal((Encoding.UTF8.GetByteCount(json), 100), (received.Last.BytesReceived, received.Last.Percentage));
    }

    [Fact]
    public async Task A_stick_model_project_gives_its_parts_data()
    {
        var token = (await ServiceFixture.SignInAsync()).AccessToken;

        var link = await _storage.GetPartsDownloadUrlAsync(token, StickModelProject, PluginHost.Revit);

        Assert.Contains("\"PartGuid\"", await _storage.DownloadJsonStringAsync(link.Data.SasUrl, new LastProgress()));
    }

    [Fact]
    public async Task A_project_with_nothing_published_gives_the_not_found_text_to_both_results()
    {
        const string notFound = "Document not found for the specified project and type 'revit'";
        var token = (await ServiceFixture.SignInAsync()).AccessToken;

        var link = await _storage.GetDownloadUrlAsync(token, UnpublishedProject, PluginHost.Revit);
        var metrics = await _connections.GetConnectionMetricsAsync(token, UnpublishedProject);

        Assert.False(link.IsSuccess);
        // The link result carries the service text in its exception, while the metrics result
        // carries it in ErrorMessage, so each is read from where its client puts it.
        Assert.Contains(notFound, link.Exception?.Message);
        Assert.False(metrics.IsSuccess);
        Assert.Contains(notFound, metrics.ErrorMessage);
    }

    [Fact]
    public async Task A_token_the_service_did_not_issue_is_refused()
    {
        // A token the service never issued; the client must return a failed result holding an
        // HttpRequestException with status 401 instead of throwing.
        var result = await _projects.GetProjectsAsync("eyJhbGciOiJub25lIn0.forged.");

        Assert.False(result.IsSuccess);
        Assert.Equal(HttpStatusCode.Unauthorized, (result.Exception as HttpRequestException)?.StatusCode);
    }

    /// <summary>Keeps the last report, synchronously (Progress&lt;T&gt; would post it later).</summary>
    private sealed class LastProgress : IProgress<(long BytesReceived, long TotalBytes, int Percentage)>
    {
        public (long BytesReceived, long TotalBytes, int Percentage) Last { get; private set; }
        /// <summary>
        /// Report runs on the caller's thread, so Last is already set when the awaited call
        /// returns.
        /// </summary>
        public void Report((long BytesReceived, long TotalBytes, int Percentage) value) => Last = value;
    }
}
