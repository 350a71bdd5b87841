/*
 * End-to-end tests that drive the client through UiClient calls while the fixture's gateway
 * process (Vpnd) pushes commands and the controller process serves logins. Each check on process
 * output first takes an output mark and then waits for text written after that mark, so lines from
 * earlier tests never match. Waits poll the UI model or the file system until a deadline. The last
 * test drives UserActionLifeCycleLogic and ActionCenter directly, pumping Process by hand to
 * control the order in which two profile configuration pushes are applied.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SdpClient.Tests.Program;
using SdpClient.Tests.Sessions;
using SdpClient.Tests.Ui;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Resources;
using Stubs.Controller;

namespace SdpClient.Tests.UserActions;

public class UserActionTests : IClassFixture<StandIns>
{
    /// <summary>
    /// Identity provider ids passed in gateway commands: the local one for the OTP remedy and the
    /// SAML one for the external password remedy.
    /// </summary>
    private const string LocalProvider = "6b1a4c1e-1d3f-4a55-9c2e-0a7d5e3f1b01";
    private const string SamlProvider = "6b1a4c1e-1d3f-4a55-9c2e-0a7d5e3f1b03";
    private readonly StandIns _standIns;

    public UserActionTests(StandIns standIns)
    {
        _standIns = standIns;
    }

    /// <summary>
    /// Throws if the element has no "id" property, so a malformed action fails the test at once.
    /// </summary>
    private static string Id(JsonElement action) => action.GetProperty("id").GetString();

    /// <summary>
    /// Computes the current TOTP code for the secret the controller shows at MFA login; the time
    /// step is Unix seconds divided by 30, so second 95 falls in step 3.
    /// </summary>
    private static string BobsCode() => Authentication.Totp("JBFHX9CSUMMI2IFV", DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);

    /// <summary>
    /// The mark is taken before Login so that only the gateway's login line for this session
    /// satisfies the wait; the caller disposes the returned client.
    /// </summary>
    private UiClient LoggedIn()
    {
        var ui = new UiClient(_standIns);
        var mark = _standIns.Vpnd.OutputMark;
        ui.Login(_standIns.Controller.ProfileLink, "alice", "alice-password");
        _standIns.Vpnd.WaitForOutput(mark, "[Site A] logged in");
        return ui;
    }

    [Fact]
    public void AnsweredReasonIsSentToTheGatewayAsAReasonClaim()
    {
        using var ui = LoggedIn();
        var mark = _standIns.Vpnd.OutputMark;
        // Command arguments are site, claim key and question; the answer must come back under that
        // claim key.
        _standIns.Vpnd.Send("reason site-a access-wiki Why do you need the wiki?");

        var reason = ui.WaitForUserAction("reason");
        ui.Call("respondReason", new { id = Id(reason), reason = "release notes" });

        // Both strings must appear after the mark: the token update, and the reason claim mapping
        // "access-wiki" to the typed answer.
        _standIns.Vpnd.WaitForOutput(mark, "[Site A] tokens updated", "\"reason\":{\"access-wiki\":\"release notes\"}");
    }

    [Fact]
    public void SamlPasswordRemedyThatEndsWithoutATokenIsReportedAsAnError()
    {
        using var ui = LoggedIn();
        _standIns.Vpnd.Send($"password-authentication site-a {SamlProvider} remedy Sign in with SAML again");
        var remedy = ui.WaitForUserAction("enterPasswordExternal");
        ui.Call("respondEnterPasswordExternal", new { id = Id(remedy) });
        // Polls the UI log for up to 30 seconds until the SAML relay has logged its local port.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        Match relay;
        while (!(relay = Regex.Match(ui.Log(), @"relayPort=(\d+)")).Success && DateTime.UtcNow < deadline) Thread.Sleep(200);

        using var http = new System.Net.Http.HttpClient();
        // Hits the relay's /saml path without any SAML response, so the remedy ends without a
        // token.
        http.GetAsync($"http://127.0.0.1:{relay.Groups[1].Value}/saml").Wait();

        // The same action stays shown but now carries an error message equal to the generic
        // internal-error text.
        ui.WaitForUserAction("enterPasswordExternal", action => action.TryGetProperty("errorMessage", out var error) &&
                                                               error.ValueKind == JsonValueKind.String && error.GetString() == DisplayMessages.InternalError);
    }

    [Fact]
    public void OtpRemedyRefusesAWrongCodeAndGivesTheGatewayANewClaimsTokenForTheRightOne()
    {
        using var ui = new UiClient(_standIns);
        // Logs in by hand instead of through LoggedIn, because this user stops at an MFA step that
        // shows the OTP secret.
        ui.Call("ready", new { autoLogin = false });
        ui.Call("setMimeUrl", new { url = _standIns.Controller.ProfileLink, autoLogin = false });
        ui.WaitForModel(model => UiClient.View(model) == "login");
        ui.Call("loginCredentials", new { username = "bob", password = "bob-password" });
        ui.WaitForModel(model => UiClient.View(model) == "login" &&
                                 model.GetProperty("viewData").GetProperty("mfa").GetProperty("otpSecret").GetString() == "JBFHX9CSUMMI2IFV");
        ui.Call("loginMfaCode", new { pin = BobsCode() });
        ui.WaitForModel(model => UiClient.View(model) == "connected");
        var mark = _standIns.Vpnd.OutputMark;
        _standIns.Vpnd.Send($"otp-authentication site-a {LocalProvider} mfa Enter the code of your authenticator app");

        // Waits until the action has finished initializing, so the reply is not sent before the
        // remedy can take it.
        var otp = ui.WaitForUserAction("mfaCode", action => !action.GetProperty("initializing").GetBoolean());
        // A wrong code must leave the action open with an error message, so the retry below reuses
        // the same id.
        ui.Call("respondMfaCode", new { id = Id(otp), pin = "000000" });
        ui.WaitForUserAction("mfaCode", action => action.GetProperty("errorMessage").ValueKind == JsonValueKind.String);
        ui.Call("respondMfaCode", new { id = Id(otp), pin = BobsCode() });

        // Success on the action alone is not enough; the gateway must also report new tokens after
        // the mark.
        ui.WaitForUserAction("mfaCode", action => action.GetProperty("success").GetBoolean());
        _standIns.Vpnd.WaitForOutput(mark, "[Site A] tokens updated");
    }

    [Fact]
    public void DismissedDisplayMessageLeavesTheConnectedView()
    {
        using var ui = LoggedIn();
        _standIns.Vpnd.Send("display-message site-a Call the help desk");

        var message = ui.WaitForUserAction("displayMessage");
        ui.Call("respondMessage", new { id = Id(message) });

        // Requires the connected view and no remaining displayMessage action, so dismissal must
        // not leave the session.
        ui.WaitForModel(model => UiClient.View(model) == "connected" &&
            !UiClient.UserActions(model).Any(action => action.GetProperty("type").GetString() == "displayMessage"));
    }

    [Fact]
    public void AppUpdateBecomesAShortcutWhoseRemedyIsAskedWhenTriggered()
    {
        using var ui = LoggedIn();
        // Arguments are site, access claim key and app name; the shortcut's URI comes from the
        // controller's app entry.
        _standIns.Vpnd.Send("app-update site-a site-a-access Remedy Wiki");

        // Waits for exactly one shortcut so that index 0 below is the one just pushed.
        var model = ui.WaitForModel(m => UiClient.View(m) == "connected" && m.GetProperty("viewData").GetProperty("appShortcuts").GetArrayLength() == 1);
        var shortcut = model.GetProperty("viewData").GetProperty("appShortcuts")[0];
        Assert.Equal("https://wiki.site-a.example/", shortcut.GetProperty("uri").GetString());
        ui.Call("appTriggered", new { id = shortcut.GetProperty("id").GetString() });

        // Triggering the shortcut raises a reason request whose question names the app.
        Assert.Equal("Why do you need Wiki?", ui.WaitForUserAction("reason").GetProperty("message").GetString());
    }

    [Fact]
    public void SendLogsUploadsALogPackageToTheController()
    {
        using var ui = LoggedIn();
        // The controller stores uploaded log packages under its data folder.
        var logs = Path.Combine(_standIns.Controller.Process.DataFolder, "logs");
        _standIns.Vpnd.Send("send-logs site-a support-host");

        // Polls for up to 60 seconds until a non-empty zip named after the given host exists; then
        // exactly one such file must be there.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!(Directory.Exists(logs) && Directory.GetFiles(logs, "support-host-*.zip").Any(f => new FileInfo(f).Length > 0)) && DateTime.UtcNow < deadline)
            Thread.Sleep(500);
        Assert.Single(Directory.GetFiles(logs, "support-host-*.zip"));
    }

    /// <summary>
    /// Returns a default JsonElement, whose ValueKind is Undefined, when no action of that type
    /// exists; Shows relies on this.
    /// </summary>
    private static JsonElement Action(JsonElement model, string type) => UiClient.UserActions(model).FirstOrDefault(action => action.GetProperty("type").GetString() == type);

    private static bool Shows(JsonElement model, string type) => Action(model, type).ValueKind == JsonValueKind.Object;

    [Fact]
    public void MessageOfTheDayIsShownAndDismissedBesideThePasswordWarning()
    {
        using var ui = new UiClient(_standIns);
        // This Login overload returns the first model that matches the predicate, so both actions
        // are present in it.
        var model = ui.Login(_standIns.Controller.ProfileLink, "kate", "kate-password", m => Shows(m, "messageOfTheDay") && Shows(m, "passwordExpiration"));
        Assert.Equal("Maintenance of Site A on Sunday from 02:00 to 04:00.", Action(model, "messageOfTheDay").GetProperty("message").GetString());
        Assert.Equal("Your password expires on 1 January 2030: change it in the portal.", Action(model, "passwordExpiration").GetProperty("message").GetString());

        ui.Call("respondMotd", new { id = Id(Action(model, "messageOfTheDay")) });

        // Dismissing the message of the day must leave the password warning in place.
        ui.WaitForModel(m => UiClient.View(m) == "connected" && !Shows(m, "messageOfTheDay") && Shows(m, "passwordExpiration"));
    }

    [Fact]
    public void PushedProfileConfigurationIsAppliedAndTheControllersProfilesCanNoLongerBeAdded()
    {
        using var ui = new UiClient(_standIns);
        var model = ui.Login(_standIns.Controller.ProfileLink, "liam", "liam-password", m => Shows(m, "profileConfigurationUpdate"));

        ui.Call("respondProfileConfigurationUpdate", new { id = Id(Action(model, "profileConfigurationUpdate")) });

        // Waits until both pushed profiles are present and each is marked as configured by the
        // administrator.
        var profiles = ui.WaitForModel(m => m.GetProperty("appSettings").GetProperty("profiles") is var list && list.GetArrayLength() == 2 &&
                                            list.EnumerateArray().All(profile => profile.GetProperty("configuredByAdmin").GetBoolean()))
            .GetProperty("appSettings").GetProperty("profiles").EnumerateArray();
        Assert.Equal(new[] { "certificate", "local" }, profiles.Select(profile => profile.GetProperty("idp").GetString()).OrderBy(idp => idp));
        // Once profiles are admin-controlled, adding one by URL is refused; the call surfaces the
        // refusal as an AggregateException whose inner message is asserted.
        var refused = Assert.Throws<AggregateException>(() => ui.Call("setMimeUrl", new { url = _standIns.Controller.ProfileLink, autoLogin = false }));
        Assert.Equal("The profiles are controlled by your administrator.", refused.InnerException!.Message);
    }

    [Fact]
    public void SetProfileSwitchesTheLoginToTheOtherControllerAndBack()
    {
        using var other = new ControllerStandIn("--host localhost");
        using var ui = new UiClient(_standIns);
        var first = $"127.0.0.1:{_standIns.Controller.Process.Port}-local";
        var second = $"localhost:{other.Process.Port}-local";
        ui.Login(_standIns.Controller.ProfileLink, "alice", "alice-password");
        ui.Call("setMimeUrl", new { url = other.ProfileLink, autoLogin = false });
        ui.WaitForModel(m => UiClient.View(m) == "login" && Selected(m) == second);
        LoginAt(ui, other.Process, second);

        // For each profile in turn: select it, expect it Active in the connected view, log out,
        // then log in again against its own controller.
        foreach (var (profile, controller) in new[] { (first, _standIns.Controller.Process), (second, other.Process) })
        {
            ui.Call("setProfile", new { profile });
            ui.WaitForModel(m => UiClient.View(m) == "connected" && m.GetProperty("appSettings").GetProperty("profiles").EnumerateArray()
                .Any(p => p.GetProperty("id").GetString() == profile && p.GetProperty("state").GetString() == "Active"));
            ui.Call("logout", new { });
            ui.WaitForModel(m => UiClient.View(m) == "login");
            LoginAt(ui, controller, profile);
        }
    }

    /// <summary>
    /// The mark is taken on the given controller, so its "Device claims" line proves that this
    /// controller served the login.
    /// </summary>
    private static void LoginAt(UiClient ui, StandIn controller, string profile)
    {
        var mark = controller.OutputMark;
        ui.Call("loginCredentials", new { username = "alice", password = "alice-password" });
        ui.WaitForModel(m => UiClient.View(m) == "connected" && Selected(m) == profile);
        controller.WaitForOutput(mark, "Device claims of alice");
    }

    private static string Selected(JsonElement model) => model.GetProperty("appSettings").GetProperty("selectedProfile").GetString();

    [Fact]
    public void ProfileConfigurationPushedWhileTheLastIsAppliedIsOfferedAgainAndApplied()
    {
        // The nulls are services these two consumables do not touch; only the action center and
        // token source are used.
        var center = new ActionCenter(new ActionCenterTests.NoShortcuts());
        var logic = new UserActionLifeCycleLogic(null, center, null, null, null, null, new ControlChannelClientTests.Tokens());
        var firstStarted = new TaskCompletionSource();
        var firstApplying = new TaskCompletionSource();
        var applied = new List<string>();
        // The first apply signals that it has started, then blocks until firstApplying is
        // completed.
        logic.Consume(new ProfileConfigurationUpdateConsumable(async () => { firstStarted.SetResult(); await firstApplying.Task; applied.Add("first"); }));
        var action = (ProfileConfigurationUpdateAction)Assert.Single(center.GetPendingConsumerActions());
        // Pumps Process every 10 ms until the condition holds or 10 seconds pass.
        void ProcessUntil(Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (!done() && DateTime.UtcNow < deadline)
            {
                logic.Process();
                Thread.Sleep(10);
            }
        }

        // Submitting and then processing once starts the first apply, which the wait below
        // confirms.
        action.Submit();
        logic.Process();
        Assert.True(firstStarted.Task.Wait(TimeSpan.FromSeconds(10)));
        // The second push arrives while the first is still being applied.
        logic.Consume(new ProfileConfigurationUpdateConsumable(() => { applied.Add("second"); return Task.CompletedTask; }));
        firstApplying.SetResult();
        // Waits until the action stops processing or the queue empties, whichever comes first.
        ProcessUntil(() => !action.Processing || center.GetPendingConsumerActions().Count == 0);
        // The action is still pending, so the second push is offered again instead of being
        // dropped.
        Assert.Contains(action, center.GetPendingConsumerActions());

        action.Submit();
        ProcessUntil(() => center.GetPendingConsumerActions().Count == 0);
        // Both applied in push order once the second submit has been processed.
        Assert.Equal(["first", "second"], applied);
    }
}
