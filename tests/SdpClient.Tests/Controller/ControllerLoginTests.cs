/*
 * Drives the controller login API against the shared ControllerStandIn fixture, using in-memory
 * settings and secure storage, and checks the resulting tokens, certificate and error messages.
 * Every test builds its login data through Initialize, which parses the fixture's profile link,
 * initializes the controller and puts a username and password on the identity provider. Some tests
 * reach private fields by reflection, to swap the core API's fetcher, or reinitialize the
 * controller API with a higher version. Results are read back from the TokenProvider and
 * CertificateProvider that the APIs were built with.
 */
using System.Reflection;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Communication.Rpc.Fetcher.Factory;
using SdpClient.Tests.Domain;
using CertificateProvider = Shared.Client.Logic.Provider.CertificateProvider;

namespace SdpClient.Tests.Controller;

public class ControllerLoginTests : IClassFixture<ControllerStandIn>
{
    private readonly ControllerStandIn _controller;
    private readonly InMemorySecureStorage _storage = new();
    private readonly TokenProvider _tokenProvider = new();
    private readonly CertificateProvider _certificateProvider;
    private readonly ControllerApi _controllerApi;
    private readonly ControllerLoginApi _loginApi;

    public ControllerLoginTests(ControllerStandIn controller)
    {
        _controller = controller;
        var settings = new InMemorySettingsManager();
        var setup = new Setup(settings, _storage);
        _certificateProvider = new CertificateProvider(_storage, _tokenProvider);
        var deviceClaims = new DeviceClaimsHandler(setup, new AppConfiguration(settings, _storage), ClientType.Headless);
        _controllerApi = new ControllerApi(_storage, new NullSystemInformationProvider(), _certificateProvider, _tokenProvider,
            setup, deviceClaims, new OverrideSrcIpProvider(), 10);
        _loginApi = new ControllerLoginApi(_controllerApi, _certificateProvider, _storage, _tokenProvider, false);
    }

    private LoginData Initialize(string username, string password)
    {
        var url = UrlFormatter.ValidateControllerUrl(_controller.ProfileLink, null, out var config);
        var controllerUrl = new ControllerUrl(url, config.Spa);
        _loginApi.InitializeController(controllerUrl, config.CaFingerprint, config.IdentityProviderName, null,
            out var identityProvider, out _, out _);
        ((CredentialProvider)identityProvider).Credentials = new Credentials(username, password);
        return new LoginData { ControllerUrl = controllerUrl, IdentityProvider = identityProvider };
    }

    [Fact]
    public void CredentialsLoginYieldsClaimsTokenEntitlementsAndVpnCertificate()
    {
        _loginApi.Login(Initialize("alice", "alice-password"), new AuthenticationDisplayMessages());

        Assert.Equal("alice", _tokenProvider.ClaimsToken.Info.Username);
        Assert.Equal(new[] { "Site A", "Site B" }, _tokenProvider.AuthorizationData.Tokens.Select(token => token.SiteInfo.Name));
        Assert.False(string.IsNullOrEmpty(_certificateProvider.VpnCertificate));
    }

    [Fact]
    public void WrongPasswordFailsWithTheAuthenticationMessage()
    {
        var error = Assert.Throws<ErrorMessageException>(() =>
            _loginApi.Login(Initialize("alice", "wrong"), new AuthenticationDisplayMessages()));
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, error.Message);
        // A rejected login must leave no claims token behind.
        Assert.Null(_tokenProvider.ClaimsToken);
    }

    [Fact]
    public void ClaimsRequestRetriedWithTheNextCaFailsWithTheAuthenticationMessage()
    {
        var loginData = Initialize("alice", "wrong");
        // The current CA is saved as the host's next CA, so a retry with the next CA can succeed
        // at the TLS level.
        _storage.StoreNextCaCertificate(loginData.ControllerUrl.Url.Host, _certificateProvider.CaCertificate);
        // The reflection depends on the private field names _coreApi and _fetcher; renaming either
        // makes this line throw NullReferenceException.
        var coreApi = (ControllerCoreApi)typeof(ControllerApi).GetField("_coreApi", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_controllerApi)!;
        coreApi.CleanUp();
        // The replacement fetcher trusts a newly generated CA rather than the stored one; per the
        // test name the claims request is then retried with the next CA, and the wrong password
        // must still surface as the authentication message.
        typeof(ControllerCoreApi).GetField("_fetcher", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(coreApi, new RestFetcher(loginData.ControllerUrl.Url,
            TestCertificates.CreateCa("Previous CA").ExportCertificatePem(), loginData.ControllerUrl.Spa, ControllerCoreApi.ApiVersion, null, 10));

        var error = Assert.Throws<ErrorMessageException>(() => _loginApi.Login(loginData, new AuthenticationDisplayMessages()));
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, error.Message);
    }

    [Fact]
    public void OnBoardingOtpIsRequiredAndAcceptsTheTotpCode()
    {
        var loginData = Initialize("bob", "bob-password");
        // bob needs onboarding OTP, and the exception carries his username for the next step.
        var required = Assert.Throws<OnBoardingOtpException>(() => _loginApi.Login(loginData, new AuthenticationDisplayMessages()));
        Assert.Equal("bob", required.Username);

        // The seed has to be set on the login data before LoginWithOnBoardingOtp is called.
        loginData.OnBoardingOtpSeed = _loginApi.InitializeOnBoardingOtpSeed();
        // A wrong code fails with an error message instead of completing the login.
        Assert.Throws<ErrorMessageException>(() => _loginApi.LoginWithOnBoardingOtp(loginData, "000000", () => false));

        // The counter is Unix seconds divided by 30, a 30-second step; at 1 700 000 000 seconds it
        // is 56 666 666.
        var code = Stubs.Controller.Authentication.Totp("JBSWY3DPEHPK3PXP", DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        _loginApi.LoginWithOnBoardingOtp(loginData, code, () => false);
        Assert.Single(_tokenProvider.AuthorizationData.Tokens);
    }

    [Fact]
    public void UnsupportedApiVersionIsReported()
    {
        var loginData = Initialize("alice", "alice-password");
        // Requesting one version above the client's own API version must be reported as
        // incompatible rather than as a login failure.
        _controllerApi.Reinitialize(loginData.ControllerUrl, ControllerCoreApi.ApiVersion + 1);

        var error = Assert.Throws<ErrorMessageException>(() => _loginApi.Login(loginData, new AuthenticationDisplayMessages()));
        Assert.Equal(DisplayMessages.ApiIncompatibleError, error.Message);
    }
}
