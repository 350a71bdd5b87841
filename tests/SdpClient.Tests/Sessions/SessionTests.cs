/*
 * Runs end-to-end session tests against the shared controller and Vpnd processes, logging in
 * through UiClient and waiting for Vpnd output lines after a mark. One further test checks
 * IdleTimeAggregator in process. Taking OutputMark before each action stops earlier lines,
 * including those from other tests, from satisfying a wait.
 */
using SdpClient.Tests.Program;
using Shared.Client.Logic.Components.ClientIdle;

namespace SdpClient.Tests.Sessions;

public class SessionTests : IClassFixture<StandIns>
{
    private readonly StandIns _standIns;

    public SessionTests(StandIns standIns)
    {
        _standIns = standIns;
    }

    /// <summary>
    /// Returns the text between "claims '" and the next quote. A line without that marker throws
    /// IndexOutOfRangeException.
    /// </summary>
    private static string ClaimsId(string gatewayLine) => gatewayLine.Split("claims '")[1].Split('\'')[0];

    [Theory]
    [InlineData("token-renewal-notification site-a - 30")]
    [InlineData("token-revocation site-a - 0 revoked by the administrator")]
    public void GatewayTokenNoticeLeadsToNewTokensTheGatewayAccepts(string notice)
    {
        var vpnd = _standIns.Vpnd;
        var mark = vpnd.OutputMark;
        using var ui = new UiClient(_standIns);
        ui.Login(_standIns.Controller.ProfileLink, "alice", "alice-password");
        var loggedIn = vpnd.WaitForOutput(mark, "[Site A] logged in");

        mark = vpnd.OutputMark;
        vpnd.Send(notice);

        var updated = vpnd.WaitForOutput(mark, "[Site A] tokens updated");
        // A changed claims id shows that new tokens reached the gateway.
        Assert.NotEqual(ClaimsId(loggedIn), ClaimsId(updated));
    }

    [Fact]
    public void DroppedGatewayConnectionLogsInAgain()
    {
        var vpnd = _standIns.Vpnd;
        var mark = vpnd.OutputMark;
        using var ui = new UiClient(_standIns);
        ui.Login(_standIns.Controller.ProfileLink, "alice", "alice-password");
        vpnd.WaitForOutput(mark, "[Site B] logged in");

        mark = vpnd.OutputMark;
        // The mark is taken again, so only a login after the drop satisfies the wait.
        vpnd.Send("drop site-b");

        vpnd.WaitForOutput(mark, "[Site B] logged in");
    }

    [Fact]
    public void UserWithOneMinuteInactivityTimeoutIsSignedOutWhenTheNetworkIsIdle()
    {
        using var ui = new UiClient(_standIns);
        ui.Login(_standIns.Controller.ProfileLink, "ivan", "ivan-password");

        // Allows up to 120 seconds for the one-minute inactivity timeout to return the UI to the
        // login view.
        ui.WaitForModel(model => UiClient.View(model) == "login", 120);
        Assert.Contains("after network traffic (to collective) being inactive", ui.Log());
    }

    [Fact]
    public void IdleTimeStartsAgainAfterAnInteraction()
    {
        var idle = new IdleTimeAggregator();
        // Reports 5 seconds idle, then lets 1.1 seconds pass; a report of 0 afterwards must give
        // 0.
        idle.GetSecondsIdle(5);
        Thread.Sleep(1100);

        Assert.Equal(0, idle.GetSecondsIdle(0));
    }
}
