using System.Net.Http;
using WELROVO.BIM.Core.Data;

namespace WELROVO.BIM.Core.Api;

/// <summary>
/// Projects of the signed-in user at the ObneTix service.
/// </summary>
public class ProjectApiService
{
    private readonly ApiClient _api = new(typeof(ProjectApiService));

    public Task<ApiResult<ProjectCollection>> GetProjectsAsync(string token) =>
        _api.SendAsync<ProjectCollection>(HttpMethod.Get, "v1/projects", token);

    /// <summary>
    /// Only the projects whose project_status_id is <paramref name="statusId"/> (1102: ready for
    /// stick-model import).
    /// </summary>
    public Task<ApiResult<ProjectCollection>> GetProjectsByStatusAsync(string token, int statusId) =>
        _api.SendAsync<ProjectCollection>(HttpMethod.Get, $"v1/projects?status_id={statusId}", token);

    /// <summary>
    /// Creates an empty project; its IFC is uploaded afterwards through
    /// <see cref="StorageApiService.UploadIfcAsync"/> with the returned ProjectGuid.
    /// </summary>
    public Task<ApiResult<ProjectCreatedModel>> CreateProjectAsync(string token, CreateProjectRequest request,
        string userObjectId, string correlationId) =>
        _api.SendAsync<ProjectCreatedModel>(HttpMethod.Post, "v1/projects", token, request,
            new Dictionary<string, string?>
            {
                [ApiClient.UserObjectIdHeader] = userObjectId,
                [ApiClient.CorrelationIdHeader] = correlationId
            });
}
