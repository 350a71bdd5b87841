/*
 * Fixed English user-facing texts kept as const strings. Const values are copied into calling code
 * at compile time, so changing one needs its callers rebuilt. These texts do not pass through
 * I18NHelper.
 */
namespace Shared.Client.Resources;

public static class DisplayMessages
{
    public const string AdditionalAuthenticationFailed = "Additional authentication failed.";
    public const string ApiIncompatibleError = "The client is not compatible with the server's API version. Please update the client.";
    public const string CertificateFailed = "Sign-in with the certificate failed.";
    public const string CertificateLibraryError = "The certificate library could not be used.";
    public const string CertificateNotSupported = "The certificate is not supported.";
    public const string ControllerConnectionError = "The connection to the controller failed.";
    /// <summary>
    /// Same wording as the I18NHelper entry Exception.ConnectionFail. The two are separate strings,
    /// so editing one leaves the other unchanged.
    /// </summary>
    public const string CouldNotEstablishConnection = "The connection could not be established.";
    public const string DefaultOnBoardingOtpMessage = "Enter the one-time password to complete the on-boarding.";
    public const string DefaultOnBoardingOtpPushMessage = "Confirm the sign-in on your device to complete the on-boarding.";
    public const string FIDO2InternalError = "The security key could not be used.";
    public const string InternalError = "An internal error occurred.";
    /// <summary>
    /// Same wording as the I18NHelper entry Exception.InvalidCert, kept as a separate string.
    /// </summary>
    public const string InvalidCertificateError = "The certificate is invalid.";
    public const string InvalidCertificatePinError = "The certificate PIN is wrong.";
    public const string InvalidClaimsToken = "The sign-in token is invalid.";
    public const string InvalidConfigurationUpdate = "The profile configuration update is invalid.";
    /// <summary>
    /// InvalidConfigurationUpdate followed by the sentence in PleaseContactYourAdministrator,
    /// written out as one literal.
    /// </summary>
    public const string InvalidConfigurationUpdateContactAdmin = "The profile configuration update is invalid. Please contact your administrator.";
    /// <summary>
    /// UrlFormatter uses InvalidControllerUrl for every malformed profile link. It uses
    /// ProfilesControlledByAdmin when the link's CA fingerprint is among the configuring
    /// collectives.
    /// </summary>
    public const string InvalidControllerUrl = "The profile link is invalid.";
    public const string InvalidIdentityProvider = "The identity provider is invalid.";
    public const string InvalidOtp = "The one-time password is wrong.";
    public const string InvalidPassword = "The password is wrong.";
    public const string LicenseError = "No valid license is available. Please contact your administrator.";
    public const string LoginFailed = "Sign-in failed.";
    public const string NoEntitlementToken = "You are not entitled to any site.";
    public const string NotAController = "The profile link does not point to a controller.";
    public const string OnBoardingFailedError = "On-boarding failed.";
    public const string OnBoardingLoginFailed = "Sign-in during on-boarding failed.";
    public const string PleaseContactYourAdministrator = "Please contact your administrator.";
    public const string ProcessFailedToStart = "The process could not be started.";
    public const string ProfilesControlledByAdmin = "The profiles are controlled by your administrator.";
    public const string RadiusReEnter = "Enter the next code.";
    public const string SamlFailed = "Sign-in with the identity provider failed.";
}
