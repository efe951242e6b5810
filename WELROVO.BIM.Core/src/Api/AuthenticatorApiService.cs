using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Serilog;
using WELROVO.BIM.Core.Utility;

namespace WELROVO.BIM.Core.Api;

/// <summary>
/// Sign-in to the ObneTix service with MSAL against its Azure AD B2C authority, all read from
/// settings.json: "Authority" (the B2C policy URL), "ClientId" and "Scopes" (space-separated).
/// Interactive sign-in runs in the default browser through <see cref="LocalhostWebUi"/>. Tokens
/// live in one in-memory cache for the process, so every application built here sees the same
/// accounts and a static sign-out clears them all.
/// </summary>
public class AuthenticatorApiService
{
    private static ILogger Logger => LogProvider.GetLogger(typeof(AuthenticatorApiService));

    private static readonly object CacheLock = new();

    /// <summary>
    /// The MSAL cache, serialized, shared by the applications built here: each sign-in needs an
    /// application of its own because its redirect URI carries that sign-in's port.
    /// </summary>
    private static byte[]? _tokenCache;

    /// <summary>
    /// The application for silent calls and sign-out, set by <see cref="BuildAuthenticator"/>.
    /// </summary>
    private static IPublicClientApplication? _application;

    private readonly string _clientId = SettingsConfig.GetValue("ClientId") ?? string.Empty;
    private readonly string _authority = SettingsConfig.GetValue("Authority") ?? string.Empty;
    private readonly string[] _scopes = (SettingsConfig.GetValue("Scopes") ?? string.Empty)
        .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Builds the application used by <see cref="GetTokenSilentlyAsync"/> and
    /// <see cref="SignOutAsync"/>; call it before either.
    /// </summary>
    public void BuildAuthenticator()
    {
        _application = Build("http://localhost");
    }

    /// <summary>
    /// A token for the first cached account, refreshed if needed; null when there is no account
    /// or it can no longer be used without the user (MsalUiRequiredException). Other failures
    /// are thrown.
    /// </summary>
    public async Task<AuthenticationResult?> GetTokenSilentlyAsync()
    {
        var application = _application ?? throw new InvalidOperationException("BuildAuthenticator was not called.");
        var account = (await application.GetAccountsAsync().ConfigureAwait(false)).FirstOrDefault();
        if (account is null) return null;

        try
        {
            return await application.AcquireTokenSilent(_scopes, account).ExecuteAsync().ConfigureAwait(false);
        }
        catch (MsalUiRequiredException ex)
        {
            Logger.Information("Silent sign-in needs the user: {Reason}", ex.ErrorCode);
            return null;
        }
    }

    /// <summary>
    /// Interactive sign-in in the browser; null when it fails. Cancelling
    /// <paramref name="cancellationToken"/> throws OperationCanceledException.
    /// </summary>
    public async Task<AuthenticationResult?> SignInAsync(CancellationToken cancellationToken = default)
    {
        using var webUi = LocalhostWebUi.Reserve();
        // LocalhostWebUi answers only on its reserved port, so the redirect URI must name it.
        var application = Build($"http://localhost:{webUi.Port}");
        try
        {
            var result = await application.AcquireTokenInteractive(_scopes)
                .WithCustomWebUi(webUi)
                .ExecuteAsync(cancellationToken)
                .ConfigureAwait(false);
            Logger.Information("Signed in as {User}", result.Account?.Username);
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException("Sign-in was cancelled.", ex, cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Interactive sign-in failed");
            return null;
        }
    }

    /// <summary>
    /// Removes every cached account, so the next silent call returns null.
    /// </summary>
    public static async Task SignOutAsync()
    {
        var application = _application;
        if (application is null) return;
        foreach (var account in await application.GetAccountsAsync().ConfigureAwait(false))
        {
            await application.RemoveAsync(account).ConfigureAwait(false);
        }
        Logger.Information("Signed out");
    }

    private IPublicClientApplication Build(string redirectUri)
    {
        var application = PublicClientApplicationBuilder.Create(_clientId)
            .WithB2CAuthority(_authority)
            .WithRedirectUri(redirectUri)
            .Build();

        application.UserTokenCache.SetBeforeAccess(args =>
        {
            lock (CacheLock) args.TokenCache.DeserializeMsalV3(_tokenCache);
        });
        application.UserTokenCache.SetAfterAccess(args =>
        {
            if (!args.HasStateChanged) return;
            lock (CacheLock) _tokenCache = args.TokenCache.SerializeMsalV3();
        });
        return application;
    }
}
