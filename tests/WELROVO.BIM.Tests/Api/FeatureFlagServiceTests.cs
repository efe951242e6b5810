/*
 * Sets a flag through the fixture's SetFlag and reads it with one FeatureFlagService, checking
 * that each change shows on the next read without building a new service.
 */
using WELROVO.BIM.Core.Api;
using WELROVO.BIM.Tests.Support;
using Xunit;

namespace WELROVO.BIM.Tests.Api;

[Collection(ServiceCollection.Name)]
public class FeatureFlagServiceTests(ServiceFixture service)
{
    private const string Flag = "welrovo-web-2-d-to-3-d-enable";

    [Fact]
    public void A_flag_turned_on_then_off_is_seen_at_once_and_a_user_target_wins()
    {
        using var flags = new FeatureFlagService();

        service.SetFlag(Flag, true);
        Assert.True(flags.IsEnabled(Flag, false));

        service.SetFlag(Flag, false);
        service.SetFlag(Flag, true, userId: "user-1");
        // With only a user-1 target on, a call without a user, or for user-2, gets false even with
        // a true fallback; an unknown flag returns the fallback.
        Assert.False(flags.IsEnabled(Flag, true));
        Assert.False(flags.IsEnabled(Flag, "user-2", fallback: true));
        Assert.True(flags.IsEnabled(Flag, "user-1", fallback: false));
        Assert.True(flags.IsEnabled("unknown-flag", "user-1", fallback: true));
    }
}
