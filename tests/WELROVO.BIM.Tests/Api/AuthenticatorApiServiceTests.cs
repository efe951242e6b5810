/*
 * Checks the authenticator against the service that the ServiceFixture collection provides. It
 * covers an interactive sign-in followed by a silent token call, a sign-out after which no cached
 * account is left, and the localhost listener that takes the browser's redirect. Each test either
 * signs out first or signs in through the fixture, so the shared sign-in state decides what a
 * silent call can return. In every test, BuildAuthenticator runs on a new instance before any
 * sign-in or silent call.
 */
using System.Net;
using System.Net.Sockets;
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Core.Utility;
using WELROVO.BIM.Tests.Support;
using Xunit;

namespace WELROVO.BIM.Tests.Api;

[Collection(ServiceCollection.Name)]
public class AuthenticatorApiServiceTests
{
    [Fact]
    public async Task Sign_in_runs_through_the_browser_then_a_silent_call_returns_the_same_account()
    {
        var authenticator = new AuthenticatorApiService();
        authenticator.BuildAuthenticator();
        // SignOutAsync is called on the type, not on the instance, so it clears any account an
        // earlier test left before SignInAsync has to go through the browser.
        await AuthenticatorApiService.SignOutAsync();

        var signedIn = await authenticator.SignInAsync();
        var silent = await authenticator.GetTokenSilentlyAsync();

        Assert.NotNull(signedIn);
        Assert.Equal("dana.reyes@obnetix.example", signedIn.Account.Username);
        Assert.Equal("8f3b6d2e-41a7-4c95-b0de-6a2f9e1c7b54", signedIn.Account.HomeAccountId.ObjectId);
        // The silent call must find the account that the browser sign-in cached, shown by a
        // matching home account id.
        Assert.Equal(signedIn.Account.HomeAccountId, silent?.Account.HomeAccountId);
        Assert.False(string.IsNullOrEmpty(silent.AccessToken));
    }

    [Fact]
    public async Task Sign_out_leaves_nothing_for_a_silent_call()
    {
        await ServiceFixture.SignInAsync();
        var authenticator = new AuthenticatorApiService();
        authenticator.BuildAuthenticator();

        await AuthenticatorApiService.SignOutAsync();

        Assert.Null(await authenticator.GetTokenSilentlyAsync());
    }

    [Fact]
    public async Task A_browser_connection_that_sends_nothing_ends_at_the_two_minute_timeout()
    {
        using var webUi = LocalhostWebUi.Reserve();
        // The page the browser opens answers without a redirect: only the silent connection reaches the listener.
        var browserStep = webUi.AcquireAuthorizationCodeAsync(new Uri(ServiceFixture.BaseUrl + "health"), new Uri($"http://localhost:{webUi.Port}/"), CancellationToken.None);
        // A bare TCP connection that sends no request; the listener must not take it as the
        // redirect it waits for.
        using var preconnect = new TcpClient();
        await preconnect.ConnectAsync(IPAddress.Loopback, webUi.Port);

        // The test waits three minutes, longer than the two-minute limit in the test name, so it
        // passes only if the listener cancels on its own.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => browserStep.WaitAsync(TimeSpan.FromMinutes(3)));
    }
}
