/*
 * Drives the client's login flows end to end. Each test starts a client process from the StandIns
 * fixture and attaches as its UI over a websocket JSON-RPC link. It picks an identity provider
 * through a rebuilt profile link, then issues login calls and waits for setModel pushes showing
 * the expected view or message. Certificate logins first get a PKCS#12 file in the client's data
 * folder, optionally re-wrapped under a PIN with hand-built ASN.1. Two tests instead run the FIDO2
 * handler directly against a scripted key and a counting controller API.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Communication.Rpc.Factory;
using Shared.Websocket;
using StreamJsonRpc;
using Shared.Client.Resources;
using SdpClient.Tests.Ui;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.FIDO2;
using Stubs.Controller;

namespace SdpClient.Tests.Program;

public class LoginTests : IClassFixture<StandIns>
{
    private readonly StandIns _standIns;

    public LoginTests(StandIns standIns)
    {
        _standIns = standIns;
    }

    /// <summary>
    /// Acts as the UI side of one client process. The client's setModel, samlLink and webLink calls
    /// land in blocking queues that the test then drains. prepare runs before the websocket
    /// connects, so files it writes are in place before any UI call, and ready is sent before the
    /// profile is set.
    /// </summary>
    public sealed class UiClient : IDisposable
    {
        private readonly StandIns _standIns;
        private readonly StandIn _process;
        private readonly WebsocketClientConnection _websocket;
        private readonly BlockingCollection<JsonElement> _models = new();
        private readonly BlockingCollection<string> _links = new();
        private readonly JsonRpc _rpc;

        /// <summary>
        /// Passing a null identityProvider skips setMimeUrl, leaving the client with no profile.
        /// </summary>
        public UiClient(StandIns standIns, string identityProvider = "local", Action<string> prepare = null)
        {
            _standIns = standIns;
            _process = standIns.StartClient("", out var port);
            prepare?.Invoke(_process.DataFolder);
            _websocket = new WebsocketClientConnection(TestPorts.Connect(port, "ui-test"), "ui");
            _websocket.ConnectWebsocket(new Uri($"ws://127.0.0.1:{port}/"));
            _rpc = JsonRpcFactory.CreateJsonRpc(_websocket, "ui", this);
            _rpc.StartListening();
            Call("ready", new { autoLogin = false });
            if (identityProvider != null) SetProfile(identityProvider);
        }

        public JsonElement SetProfile(string identityProvider) => Call("setMimeUrl", new { url = Link(_standIns, identityProvider), autoLogin = false });

        [JsonRpcMethod("setModel", UseSingleObjectParameterDeserialization = true)]
        public void SetModel(JsonElement model) => _models.Add(model);

        [JsonRpcMethod("samlLink", UseSingleObjectParameterDeserialization = true)]
        public void SamlLink(JsonElement link) => _links.Add(link.GetProperty("url").GetString());

        [JsonRpcMethod("webLink", UseSingleObjectParameterDeserialization = true)]
        public void WebLink(JsonElement link) => _links.Add(link.GetProperty("url").GetString());

        /// <summary>
        /// Blocks on the RPC reply; a remote error surfaces wrapped in an AggregateException from
        /// Result.
        /// </summary>
        public JsonElement Call(string method, object parameters) => _rpc.InvokeWithParameterObjectAsync<JsonElement>(method, parameters).Result;

        /// <summary>
        /// Takes models in arrival order until one matches, within 60 seconds overall. Models that
        /// do not match are dropped, so a later WaitFor only sees newer ones.
        /// </summary>
        public JsonElement WaitFor(Func<JsonElement, bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (_models.TryTake(out var model, deadline - DateTime.UtcNow))
            {
                if (done(model)) return model;
            }
            throw new TimeoutException("The client did not reach the expected model.");
        }

        public JsonElement WaitForView(string view) => WaitFor(model => model.GetProperty("view").GetString() == view);

        /// <summary>
        /// Waits up to 60 seconds for a URL delivered by either samlLink or webLink.
        /// </summary>
        public string NextLink() => _links.TryTake(out var link, TimeSpan.FromSeconds(60)) ? link : throw new TimeoutException("No sign-in link.");

        public void Dispose()
        {
            _rpc.Dispose();
            _websocket.Dispose();
            _process.Dispose();
        }

        private static string Link(StandIns standIns, string identityProvider)
        {
            var link = standIns.Controller.ProfileLink;
            var payload = link[(link.LastIndexOf('/') + 1)..].Replace('-', '+').Replace('_', '/');
            var json = JsonNode.Parse(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')))!;
            return ProfileLink.Create(new Uri(link.Replace("sdp://", "https://")).Authority, json["profileName"]!.GetValue<string>(),
                json["caFingerprint"]!.GetValue<string>(), identityProvider);
        }
    }

    /// <summary>
    /// Yields the certificates offered under viewData.loginView.certificateLogin, or nothing when
    /// the model has no login view or no certificate login.
    /// </summary>
    private static IEnumerable<JsonElement> Certificates(JsonElement model) =>
        model.GetProperty("viewData").TryGetProperty("loginView", out var login) && login.TryGetProperty("certificateLogin", out var certificates)
            ? certificates.GetProperty("certificates").EnumerateArray()
            : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Repackages an unprotected PKCS#12 so its private key is encrypted under the PIN. It writes a
    /// certBag with the DER certificate and a pkcs8ShroudedKeyBag using AES-256-CBC, SHA-256 and
    /// 2048 iterations, both with the same localKeyId. The bags form a SafeContents inside a data
    /// ContentInfo, listed in an AuthenticatedSafe, itself wrapped in another data ContentInfo
    /// after version 3.
    /// </summary>
    private static byte[] PinProtected(byte[] pkcs12, string pin)
    {
        using var certificate = X509CertificateLoader.LoadPkcs12(pkcs12, null, X509KeyStorageFlags.Exportable);
        using var key = certificate.GetRSAPrivateKey()!;
        var contents = new AsnWriter(AsnEncodingRules.DER);
        using (contents.PushSequence())
        {
            Bag(contents, "1.2.840.113549.1.12.10.1.3", value =>
            {
                using var bag = value.PushSequence();
                value.WriteObjectIdentifier("1.2.840.113549.1.9.22.1");
                using var explicitValue = value.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
                value.WriteOctetString(certificate.RawData);
            });
            Bag(contents, "1.2.840.113549.1.12.10.1.2", value => value.WriteEncodedValue(key.ExportEncryptedPkcs8PrivateKey(pin,
                new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 2048))));
        }
        var pfx = new AsnWriter(AsnEncodingRules.DER);
        using (pfx.PushSequence())
        {
            pfx.WriteInteger(3);
            Data(pfx, Data(new AsnWriter(AsnEncodingRules.DER), contents.Encode(), wrapInSequence: true).Encode());
        }
        return pfx.Encode();
    }

    /// <summary>
    /// Writes a ContentInfo of type data whose explicit [0] content is the given bytes as an OCTET
    /// STRING. With wrapInSequence it is also enclosed in an outer SEQUENCE, which yields a
    /// one-element AuthenticatedSafe. Returns the same writer so the caller can Encode it.
    /// </summary>
    private static AsnWriter Data(AsnWriter writer, byte[] content, bool wrapInSequence = false)
    {
        using (wrapInSequence ? writer.PushSequence() : default(AsnWriter.Scope?))
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier("1.2.840.113549.1.7.1");
            using var explicitContent = writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
            writer.WriteOctetString(content);
        }
        return writer;
    }

    /// <summary>
    /// Writes one SafeBag: its type OID, the value under an explicit [0] tag, and a single
    /// localKeyId attribute holding the byte 01. The attribute scopes stay open until the method
    /// returns, so they close innermost first.
    /// </summary>
    private static void Bag(AsnWriter writer, string type, Action<AsnWriter> value)
    {
        using var bag = writer.PushSequence();
        writer.WriteObjectIdentifier(type);
        using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0))) value(writer);
        using var attributes = writer.PushSetOf();
        using var attribute = writer.PushSequence();
        writer.WriteObjectIdentifier("1.2.840.113549.1.9.21");
        using var values = writer.PushSetOf();
        writer.WriteOctetString(new byte[] { 1 });
    }

    [Theory]
    [InlineData(null)]
    [InlineData("1234")]
    public void CertificateUserLogsInWithTheCertificateFromTheDataFolder(string pin)
    {
        // With a PIN the copied file is rewritten so loading its key needs the PIN; without one
        // the controller's carol.p12 is copied unchanged.
        using var client = new UiClient(_standIns, identityProvider: "certificate", prepare: dataFolder =>
        {
            var pkcs12 = File.ReadAllBytes(Path.Combine(_standIns.Controller.Process.DataFolder, "carol.p12"));
            Directory.CreateDirectory(Path.Combine(dataFolder, "certificates"));
            File.WriteAllBytes(Path.Combine(dataFolder, "certificates", "carol.p12"), pin == null ? pkcs12 : PinProtected(pkcs12, pin));
        });
        var certificate = client.WaitFor(model => Certificates(model).Any()).GetProperty("viewData").GetProperty("loginView")
            .GetProperty("certificateLogin").GetProperty("certificates")[0];
        Assert.Equal("carol", certificate.GetProperty("name").GetString());
        client.Call("loginCertificate", new { thumbprint = certificate.GetProperty("thumbprint").GetString() });
        if (pin != null)
        {
            client.WaitFor(model => Shows(model, "\"requirePin\":true"));
            client.Call("loginCertificatePin", new { pin });
        }
        client.WaitForView("connected");
    }

    /// <summary>
    /// TOTP code for the current 30-second time step of the given secret.
    /// </summary>
    private static string Code(string secret) => Authentication.Totp(secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);

    /// <summary>
    /// Matches against the model's raw JSON text, so it finds values anywhere, including quoted
    /// key-value pairs such as "requirePin":true.
    /// </summary>
    private static bool Shows(JsonElement model, string text) => model.ToString().Contains(text);

    /// <summary>
    /// Completes an identity-provider sign-in as a browser would. Automatic redirects are off so
    /// the Location header of the credential request can be asserted and then fetched, and any
    /// server certificate is accepted. The link must already carry a query string, since the
    /// credentials are appended with '&amp;'.
    /// </summary>
    private static void SignIn(string link, string username, string password)
    {
        using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        var signIn = http.GetAsync($"{link}&username={username}&password={password}").Result;
        Assert.NotNull(signIn.Headers.Location);
        Assert.True(http.GetAsync(signIn.Headers.Location).Result.IsSuccessStatusCode);
    }

    [Theory]
    [InlineData("saml", "dave")]
    [InlineData("oidc", "erin")]
    public void ExternalUserSignsInThroughTheLinkTheClientSends(string identityProvider, string username)
    {
        using var client = new UiClient(_standIns, identityProvider: identityProvider);
        client.WaitForView("login");
        // Both SAML and OIDC start through loginSaml, and the client answers by calling samlLink
        // or webLink with the sign-in URL.
        client.Call("loginSaml", new { });
        SignIn(client.NextLink(), username, $"{username}-password");
        client.WaitForView("connected");
    }

    [Fact]
    public void OnBoardingWithTheAuthenticatorCodeRefusesAWrongCode()
    {
        using var client = new UiClient(_standIns);
        client.WaitForView("login");
        client.Call("loginCredentials", new { username = "bob", password = "bob-password" });
        // Bob's model carries the authenticator secret, which the test reuses to compute a valid
        // code after the wrong one is refused.
        client.WaitFor(model => Shows(model, "JBSWY3DPEHPK3PXP"));
        client.Call("loginMfaCode", new { pin = "000000" });
        client.WaitFor(model => Shows(model, DisplayMessages.InvalidOtp));
        client.Call("loginMfaCode", new { pin = Code("JBSWY3DPEHPK3PXP") });
        client.WaitForView("connected");
    }

    [Fact]
    public void OnBoardingWithPushConnectsOnceTheControllerAnswers()
    {
        using var client = new UiClient(_standIns);
        client.WaitForView("login");
        client.Call("loginCredentials", new { username = "frank", password = "frank-password" });
        client.WaitForView("connected");
    }

    [Fact]
    public void RadiusChallengeIsRenewedAfterAWrongCodeAndAcceptsTheNextOne()
    {
        using var client = new UiClient(_standIns);
        client.WaitForView("login");
        client.Call("loginCredentials", new { username = "henry", password = "henry-password" });
        client.WaitFor(model => Shows(model, "RADIUS challenge"));
        client.Call("loginMfaCode", new { pin = "000000" });
        // After the re-enter message, a fresh TOTP from Henry's secret answers the renewed
        // challenge.
        client.WaitFor(model => Shows(model, DisplayMessages.RadiusReEnter));
        client.Call("loginMfaCode", new { pin = Code("KRUGKIDROVUWG2ZAMJZG653O") });
        client.WaitForView("connected");
    }

    [Fact]
    public void OnBoardingWithFido2ReportsThatNoSecurityKeyCanBeUsed()
    {
        using var client = new UiClient(_standIns);
        client.WaitForView("login");
        client.Call("loginCredentials", new { username = "grace", password = "grace-password" });
        // With no security key usable from the test process, loginMfaFido2 has to end with the
        // FIDO2 internal error message.
        client.WaitFor(model => Shows(model, "mfaFido2"));
        client.Call("loginMfaFido2", new { });
        client.WaitFor(model => Shows(model, DisplayMessages.FIDO2InternalError));
    }

    [Fact]
    public void CancelledFido2OperationBecomesInactive()
    {
        // The key's answer is delayed 200 ms, so Cancel lands while the request is still pending.
        var handler = new Fido2Handler(new Fido2Key(new Fido2Result(Fido2ErrorCode.NoError, "signed")));
        handler.Initiate(new FIDO2Otp("challenge", isRegistrationFlow: false));
        using var changed = new ManualResetEventSlim();
        handler.OnStateChange += changed.Set;

        handler.Cancel();

        Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(Fido2Status.Inactive, handler.Status);
        Assert.False(handler.IsActive());
    }

    /// <summary>
    /// Scripted security key: each register or authenticate call waits 200 ms and returns the next
    /// queued answer in order. A call beyond the queued answers throws from Dequeue, and the
    /// cancellation token is ignored.
    /// </summary>
    private class Fido2Key(params Fido2Result[] answers) : IFido2Communication
    {
        private readonly Queue<Fido2Result> _answers = new(answers);

        public async Task<Fido2Result> RegisterAsync(string request, CancellationToken token)
        {
            await Task.Delay(200);
            return _answers.Dequeue();
        }

        public Task<Fido2Result> AuthenticateAsync(string request, CancellationToken token) => RegisterAsync(request, token);
        public bool IsNull() => false;
    }

    /// <summary>
    /// Controller login API that only counts onboarding OTP logins. The members that throw
    /// NotSupportedException make the test fail if the handler reaches for them.
    /// </summary>
    private class OnBoardingApi : IControllerLoginApi
    {
        public int OtpLogins;
        public void LoginWithOnBoardingOtp(LoginData loginData, string otp, Func<bool> isCanceled) => OtpLogins++;
        public bool IsControllerInitialized() => true;
        public void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint,
            out IdentityProvider identityProvider, out string newCertificate, out string newCertificateFingerprint) => throw new NotSupportedException();
        public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages) => throw new NotSupportedException();
        public IOtpSeed InitializeOnBoardingOtpSeed() => throw new NotSupportedException();
        public void CleanUp() { }
        public ProviderNameObject GetProviderDetails(string providerName) => throw new NotSupportedException();
        public void ResetConnection() { }
        public void Dispose() { }
    }

    [Fact]
    public void Fido2OnBoardingRetriedAfterACancelledKeyLogsInOnce()
    {
        var api = new OnBoardingApi();
        // The first key answer is a user cancel and the second a signature, so only the retry can
        // produce a login.
        var fido2 = new Fido2Handler(new Fido2Key(new Fido2Result(Fido2ErrorCode.UserCancelled, null), new Fido2Result(Fido2ErrorCode.NoError, "signed")));
        var handler = new OnboardingOtpFido2LoginHandler(new ActionCenter(new ActionCenterTests.NoShortcuts()), null, api, fido2,
            new LoginData { OnBoardingOtpSeed = new FIDO2Otp("challenge", true) });
        handler.StartAsync();

        handler.ProcessAsync();
        // Polls for up to 10 seconds until the FIDO2 handler reports the first attempt as
        // cancelled, before retrying.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!fido2.IsCanceled() && DateTime.UtcNow < deadline) Thread.Sleep(20);
        var loggedIn = handler.ProcessAsync();

        Assert.True(loggedIn.Wait(TimeSpan.FromSeconds(10)));
        // Leaves time for any extra login to arrive before checking that exactly one happened.
        Thread.Sleep(500);
        Assert.Equal(1, api.OtpLogins);
    }

    [Fact]
    public void WrongPasswordIsReportedOnTheLoginView()
    {
        using var client = new UiClient(_standIns);
        client.WaitForView("login");
        client.Call("loginCredentials", new { username = "alice", password = "wrong" });
        Assert.Equal("login", client.WaitFor(model => Shows(model, new AuthenticationDisplayMessages().AuthenticationFailed)).GetProperty("view").GetString());
    }

    [Fact]
    public void CancelledOnBoardingReturnsToTheCredentials()
    {
        using var client = new UiClient(_standIns);
        client.WaitForView("login");
        client.Call("loginCredentials", new { username = "bob", password = "bob-password" });
        client.WaitFor(model => Shows(model, "JBSWY3DPEHPK3PXP"));
        client.Call("cancelLogin", new { });
        // Cancelling during onboarding sends the login view back to the credentials form.
        client.WaitFor(model => model.GetProperty("viewData").GetProperty("loginView").GetProperty("type").GetString() == "credentials");
    }

    [Fact]
    public void ProfileLinkNamingAnUnknownIdentityProviderIsRefused()
    {
        using var client = new UiClient(_standIns, identityProvider: null);
        // The refusal comes back as an RPC error wrapped by Result, and its base exception carries
        // the client's message.
        var refused = Assert.ThrowsAny<Exception>(() => client.SetProfile("nonexistent"));
        Assert.Equal(DisplayMessages.InvalidIdentityProvider, refused.GetBaseException().Message);
    }
}
