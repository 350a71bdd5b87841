/*
 * Builds the login data contract from the pending login action. GetContract combines the shared
 * setup block, a login-view block and an MFA block. The login-view type comes from the action's
 * runtime type; when no case matches, it falls back to the identity provider of the selected
 * profile in the setup.
 */
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data;

public class LoginView(Logic.Components.Setup.Setup setup)
{
    private LoginViewContract CreateLoginContract(ILoginAction loginAction)
    {
        // Value is the string sent as the view type, e.g. "mfaFido2Pin".
        var contractType = ViewFromAction(loginAction).Value;

        return new LoginViewContract
        {
            RememberMe = GetRememberMe(loginAction),
            Type = contractType,
            CertificateLogin = GetCertificateLogin(loginAction),
            ExternalProcessing = GetExternalProcessing(loginAction),
            ExternalErrorMessage = GetExternalErrorMessage(loginAction),
            LogoutMessage = GetLogoutMessage(loginAction),
            UseStoredCredentials = GetUseStoredCredentials(loginAction),
            Provider = GetProviderName(loginAction),
            Username = GetUsername(loginAction),
            AutoLoginOngoing = GetAutoLoginOngoing(loginAction)
        };
    }

    /// <summary>
    /// True only for an IAuthenticationsAction whose RememberMe is true; every other action type
    /// gives false.
    /// </summary>
    private static bool GetRememberMe(ILoginAction loginAction) =>
        loginAction is IAuthenticationsAction { RememberMe: true };

    private static string GetLogoutMessage(ILoginAction loginAction) => loginAction.LogoutErrorMessage?.Message;

    /// <summary>
    /// False for any action that is not a CredentialsLoginAction.
    /// </summary>
    private static bool GetUseStoredCredentials(ILoginAction loginAction) =>
        loginAction is CredentialsLoginAction { UseStoredCredentials: true };

    /// <summary>
    /// Only credentials and external actions carry a username; every other type yields null.
    /// </summary>
    private static string GetUsername(ILoginAction loginAction) => loginAction switch
    {
        CredentialsLoginAction action => action.Username,
        ExternalLoginAction action => action.Username,
        _ => null
    };

    private static string GetProviderName(ILoginAction loginAction) => loginAction switch
    {
        ExternalLoginAction action => action.Provider,
        _ => null
    };

    /// <summary>
    /// Matches any action implementing IProcessingAction, not only external ones, despite the
    /// property name.
    /// </summary>
    private static bool GetExternalProcessing(ILoginAction loginAction) =>
        loginAction is IProcessingAction { Processing: true };

    private static string GetExternalErrorMessage(ILoginAction loginAction) => loginAction.ErrorMessage?.Message;

    /// <summary>
    /// Requires the concrete AuthenticationLoginAction type; other actions report false.
    /// </summary>
    private static bool GetAutoLoginOngoing(ILoginAction loginAction) =>
        loginAction is AuthenticationLoginAction action && action.AutoLoginOngoing;

    /// <summary>
    /// Case order is checked top to bottom, so a type matching more than one case takes the first.
    /// </summary>
    private ViewType ViewFromAction(ILoginAction loginAction)
    {
        switch (loginAction)
        {
            case ExternalLoginAction:
                return ViewType.Saml;
            case CredentialsLoginAction:
                return ViewType.Credentials;
            case CertificateLoginAction:
                return ViewType.Certificate;
            // Example: FIDO2 true and FIDO2PinRequired false gives mfaFido2. FIDO2 false and Push
            // true gives mfaPush. FIDO2 false and Push false gives mfaCode.
            case OnBoardingOtpAction onBoardingAction:
                if (onBoardingAction.FIDO2)
                {
                    if (onBoardingAction.FIDO2PinRequired)
                    {
                        return ViewType.MfaFido2Pin;
                    }

                    return ViewType.MfaFido2;
                }
                else
                {
                    return onBoardingAction.Push ? ViewType.MfaPush : ViewType.MfaCode;
                }
            default:
                // An unmatched action, including a null one, falls back to the selected profile's
                // provider. With no selected profile, provider is null.
                var provider = setup.SelectedProfile?.IdentityProvider;
                return ViewFromStoredConfig(provider);
        }
    }

    private ViewType ViewFromStoredConfig(IdentityProvider provider)
    {
        switch (provider)
        {
            case CredentialProvider:
                return ViewType.Credentials;
            case CertificateProvider:
                return ViewType.Certificate;
            case SamlProvider:
                return ViewType.Saml;
            // A null or unrecognized provider yields the setup view.
            default:
                return ViewType.Setup;
        }
    }

    /// <summary>
    /// Null for anything but a certificate action. Inside it, Certificates is null when the action
    /// has none, and Pin is converted with ToSystemString into a plain string.
    /// </summary>
    private static CertificateLoginContract GetCertificateLogin(ILoginAction loginAction) =>
        loginAction is CertificateLoginAction action
            ? new CertificateLoginContract
            {
                Certificates = action.Certificates?.Select(ConvertCertToContract).ToList(),
                SelectedCertificate = action.SelectedCertificate == null
                    ? null
                    : ConvertCertToContract(action.SelectedCertificate),
                RequirePin = action.ShowPinUi,
                Pin = action.Pin?.ToSystemString()
            }
            : null;

    /// <summary>
    /// ValidFrom and ValidTo are formatted with the current culture, so the same certificate's
    /// dates can produce different strings on differently configured machines.
    /// </summary>
    private static CertificateContract ConvertCertToContract(SecureCertificate certificate) => new()
    {
        Name = certificate.Name,
        Thumbprint = certificate.Id,
        Issuer = certificate.Issuer,
        SubjectAlternativeName = certificate.SubjectAlternativeName,
        ValidFrom = certificate.ValidFrom.ToString(System.Globalization.CultureInfo.CurrentCulture),
        ValidTo = certificate.ValidTo.ToString(System.Globalization.CultureInfo.CurrentCulture),
        HasPriority = certificate.HasPriority
    };

    private static MfaContract CreateMfaContract(ILoginAction loginAction)
    {
        // Non-onboarding actions produce a contract of empty strings, not nulls; values taken from
        // an onboarding action pass through as they are, null or not.
        var message = "";
        var barcode = "";
        var secret = "";
        var authUrl = "";
        var inputType = "";

        if (loginAction is OnBoardingOtpAction action)
        {
            message = action.Message;
            barcode = action.Barcode;
            secret = action.Secret;
            authUrl = action.OtpAuthUrl;
            inputType = action.InputType;
        }

        return new MfaContract
        {
            OtpBarcode = barcode,
            OtpMessage = message,
            OtpSecret = secret,
            OtpAuthUrl = authUrl,
            InputType = inputType
        };
    }

    /// <summary>
    /// The login action goes to both CreateLoginContract and CreateMfaContract, so the view type
    /// and the MFA fields describe the same action.
    /// </summary>
    public LoginDataContract GetContract(Types.ModelData model, ILoginAction loginAction) => new()
    {
        Setup = EmpowerOutgoingContractLogic.CreateSetupContract(setup, model),
        LoginView = CreateLoginContract(loginAction),
        Mfa = CreateMfaContract(loginAction)
    };

    /// <summary>
    /// The constructor is private, so the static getters below are the only values. Each getter
    /// returns a new instance, so two ViewType values must be compared by Value, not by reference.
    /// </summary>
    public class ViewType
    {
        private ViewType(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static ViewType Setup => new("setup");
        public static ViewType Credentials => new("credentials");
        public static ViewType Saml => new("saml");
        public static ViewType Certificate => new("certificate");
        public static ViewType MfaFido2 => new("mfaFido2");
        public static ViewType MfaFido2Pin => new("mfaFido2Pin");
        public static ViewType MfaPush => new("mfaPush");
        public static ViewType MfaCode => new("mfaCode");
    }
}
