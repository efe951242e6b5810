using System.Net.Http;
using WELROVO.BIM.Core.Data;

namespace WELROVO.BIM.Core.Api;

/// <summary>
/// Connection figures the ObneTix service computes from a project's published connection data.
/// </summary>
public class ConnectionApiService
{
    private readonly ApiClient _api = new(typeof(ConnectionApiService));

    /// <summary>
    /// Kept, dropped and total connections. A project with nothing published fails with the
    /// service's text "Document not found for the specified project and type '…'" as
    /// ErrorMessage.
    /// </summary>
    public Task<ApiResult<ConnectionMetricsModel>> GetConnectionMetricsAsync(string token, string projectGuid) =>
        _api.SendAsync<ConnectionMetricsModel>(HttpMethod.Get,
            $"v1/connections/projects/{Uri.EscapeDataString(projectGuid ?? string.Empty)}/metrics", token);
}
