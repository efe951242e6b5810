using System.Net.Http;
using WELROVO.BIM.Core.Data;

namespace WELROVO.BIM.Core.Api;

/// <summary>
/// The signed-in user's account at the ObneTix service.
/// </summary>
public class AccountApiService
{
    private readonly ApiClient _api = new(typeof(AccountApiService));

    /// <summary>
    /// The user the access token was issued to. FullName is not sent; the caller builds it.
    /// </summary>
    public Task<ApiResult<UserModel>> GetCurrentUserAsync(string token) =>
        _api.SendAsync<UserModel>(HttpMethod.Get, "v1/account/me", token);
}
