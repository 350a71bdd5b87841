using System.Text.Json;
using SdpClient.Tests.Program;
using Stubs.Controller;

namespace SdpClient.Tests.UserActions;

public class UserActionTests : IClassFixture<StandIns>
{
    private const string LocalProvider = "6b1a4c1e-1d3f-4a55-9c2e-0a7d5e3f1b01";
    private readonly StandIns _standIns;

    public UserActionTests(StandIns standIns)
    {
        _standIns = standIns;
    }

    private static string Id(JsonElement action) => action.GetProperty("id").GetString();

    private static string BobsCode() => Authentication.Totp("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);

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
        _standIns.Vpnd.Send("reason site-a access-wiki Why do you need the wiki?");

        var reason = ui.WaitForUserAction("reason");
        ui.Call("respondReason", new { id = Id(reason), reason = "release notes" });

        _standIns.Vpnd.WaitForOutput(mark, "[Site A] tokens updated", "\"reason\":{\"access-wiki\":\"release notes\"}");
    }

    [Fact]
    public void OtpRemedyRefusesAWrongCodeAndGivesTheGatewayANewClaimsTokenForTheRightOne()
    {
        using var ui = new UiClient(_standIns);
        ui.Call("ready", new { autoLogin = false });
        ui.Call("setMimeUrl", new { url = _standIns.Controller.ProfileLink, autoLogin = false });
        ui.WaitForModel(model => UiClient.View(model) == "login");
        ui.Call("loginCredentials", new { username = "bob", password = "bob-password" });
        ui.WaitForModel(model => UiClient.View(model) == "login" &&
                                 model.GetProperty("viewData").GetProperty("mfa").GetProperty("otpSecret").GetString() == "JBSWY3DPEHPK3PXP");
        ui.Call("loginMfaCode", new { pin = BobsCode() });
        ui.WaitForModel(model => UiClient.View(model) == "connected");
        var mark = _standIns.Vpnd.OutputMark;
        _standIns.Vpnd.Send($"otp-authentication site-a {LocalProvider} mfa Enter the code of your authenticator app");

        var otp = ui.WaitForUserAction("mfaCode", action => !action.GetProperty("initializing").GetBoolean());
        ui.Call("respondMfaCode", new { id = Id(otp), pin = "000000" });
        ui.WaitForUserAction("mfaCode", action => action.GetProperty("errorMessage").ValueKind == JsonValueKind.String);
        ui.Call("respondMfaCode", new { id = Id(otp), pin = BobsCode() });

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

        ui.WaitForModel(model => UiClient.View(model) == "connected" &&
            !UiClient.UserActions(model).Any(action => action.GetProperty("type").GetString() == "displayMessage"));
    }

    [Fact]
    public void AppUpdateBecomesAShortcutWhoseRemedyIsAskedWhenTriggered()
    {
        using var ui = LoggedIn();
        _standIns.Vpnd.Send("app-update site-a site-a-access Remedy Wiki");

        var model = ui.WaitForModel(m => UiClient.View(m) == "connected" && m.GetProperty("viewData").GetProperty("appShortcuts").GetArrayLength() == 1);
        var shortcut = model.GetProperty("viewData").GetProperty("appShortcuts")[0];
        Assert.Equal("https://wiki.site-a.example/", shortcut.GetProperty("uri").GetString());
        ui.Call("appTriggered", new { id = shortcut.GetProperty("id").GetString() });

        Assert.Equal("Why do you need Wiki?", ui.WaitForUserAction("reason").GetProperty("message").GetString());
    }

    [Fact]
    public void SendLogsUploadsALogPackageToTheController()
    {
        using var ui = LoggedIn();
        var logs = Path.Combine(_standIns.Controller.Process.DataFolder, "logs");
        _standIns.Vpnd.Send("send-logs site-a support-host");

        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!(Directory.Exists(logs) && Directory.GetFiles(logs, "support-host-*.zip").Any(f => new FileInfo(f).Length > 0)) && DateTime.UtcNow < deadline)
            Thread.Sleep(500);
        Assert.Single(Directory.GetFiles(logs, "support-host-*.zip"));
    }
}
