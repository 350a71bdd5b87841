/*
 * Turns a password remedy into an enter-password prompt built by the identity provider's handler,
 * then checks the answer the user gives. Consume asks Logic for a provider handler for the
 * remedy's provider id and lets it build the prompt. Process then branches on the prompt type:
 * typed credentials, certificate signing with or without a PIN, or an external SAML or OIDC login.
 * Each path builds an EnterPasswordInfo and passes it to ValidateEnterPassword, which either shows
 * a success check or puts the error on the action and shows the prompt again. The _providerHandler
 * field serves only the external path, and CleanUpProviderHandler releases it, also when the
 * prompt is cancelled.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.Logic.Components.UserAction;

public class PasswordRemedyHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// Handler kept alive while an external token renewal is running; null when no renewal is in
    /// flight.
    /// </summary>
    private ProviderHandler _providerHandler;

    public PasswordRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override void Consume(IConsumable action, ConsumableProperties props)
    {
        if (action is RemedyEnterPassword remedyEnterPassword)
        {
            var providerHandler = Logic.CreateProviderHandler(remedyEnterPassword.RemedyProperties.ProviderId);
            // If Logic cannot create a handler for this provider id, the remedy is dropped and no
            // prompt is shown.
            if (providerHandler == null)
            {
                return;
            }

            // The provider handler picks the concrete prompt type, which later reaches Process as
            // a credentials, certificate, certificate PIN or external action.
            var enterPasswordAction = providerHandler.CreateEnterPasswordAction(
                remedyEnterPassword.ActionIdentifier,
                remedyEnterPassword.Message,
                remedyEnterPassword.RemedyProperties,
                remedyEnterPassword.GroupId
            );
            RequestAction(enterPasswordAction, props);
            // Cancelling the prompt releases whatever handler the external path has stored.
            enterPasswordAction.OnCancel += CleanUpProviderHandler;
        }
    }

    /// <summary>
    /// Calling this when no handler is stored does nothing, so it can be called repeatedly.
    /// </summary>
    public void CleanUpProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }

    private void HandleEnterPasswordExternalResult(EnterPasswordExternalAction action)
    {
        // Releases any handler left from an earlier attempt before a fresh one is created for this
        // provider.
        CleanUpProviderHandler();
        _providerHandler = Logic.CreateProviderHandler(action.RemedyProperties.ProviderId);

        try
        {
            // The delegate runs when the renewal finishes and releases the handler in both
            // branches. If Logic returns no handler, the renewal is skipped, and only the final
            // RequestNewInput runs.
            _providerHandler?.RenewToken(delegate
            {
                var samlProvider = _providerHandler?.Provider as SamlProvider;
                var oidcProvider = _providerHandler?.Provider as OidcProvider;
                // For SAML the renewal failed when there is no SAML token. Otherwise it failed
                // only when an OIDC provider reports HasTokens false. For any other provider type
                // the test is false, because null == false is false.
                if (samlProvider != null ? samlProvider.SamlToken == null : oidcProvider?.HasTokens == false)
                {
                    CleanUpProviderHandler();
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                    Logic.RequestNewInput(action);
                }
                else
                {
                    EnterPasswordInfo enterPasswordInfo = null;
                    if (samlProvider != null)
                    {
                        enterPasswordInfo =
                            EnterPasswordInfo.Saml(action.RemedyProperties, samlProvider.SamlToken);
                    }
                    else if (oidcProvider != null)
                    {
                        enterPasswordInfo =
                            EnterPasswordInfo.Oidc(action.RemedyProperties, oidcProvider.IdToken);
                    }

                    // The handler is released before validation, so ValidateEnterPassword runs
                    // without it.
                    CleanUpProviderHandler();

                    // This case is reached when the provider is neither SAML nor OIDC: nothing is
                    // validated and the prompt is left as it is.
                    if (enterPasswordInfo == null)
                    {
                        return;
                    }

                    // Shows the action in its processing state while the token is validated.
                    Logic.RequestNewInput(action, true);
                    ValidateEnterPassword(action, enterPasswordInfo);
                }
            });
        }
        catch (ErrorMessageException e)
        {
            // A renewal error from RenewToken is logged and attached to the action; the
            // RequestNewInput below shows it.
            Log.Warn("SAML token renewal failed '" + e.Message + "'");
            action.ErrorMessage = e.ErrorMessage;
        }

        // Runs after RenewToken returns, whether or not it threw, so the prompt is refreshed in
        // either case.
        Logic.RequestNewInput(action);
    }

    private void HandleEnterPasswordCredentialResult(EnterPasswordCredentialsAction credentialsAction)
    {
        var enterPasswordInfo =
            EnterPasswordInfo.Credentials(credentialsAction.RemedyProperties, credentialsAction.Password);
        ValidateEnterPassword(credentialsAction, enterPasswordInfo);
    }

    private void HandleEnterPasswordCertificateResult(
        EnterPasswordCertificateAction certificationAction)
    {
        try
        {
            // Building the signed data can throw the cryptographic exceptions handled below; in
            // that case validation is never reached.
            var enterPasswordInfo = EnterPasswordInfo.Certificate(certificationAction.RemedyProperties,
                certificationAction.CreateSignedDataFunction());
            ValidateEnterPassword(certificationAction, enterPasswordInfo);
        }
        catch (CryptographicCachedPinException e)
        {
            Log.Info("Failed to authenticate using PIN with reason '" + e.Message + "'");
            certificationAction.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidCertificatePinError);
            Logic.RequestNewInput(certificationAction);
        }
        catch (CryptographicException e)
        {
            certificationAction.ErrorMessage = new ErrorMessage(e.Message);
            Logic.RequestNewInput(certificationAction);
        }
    }

    /// <summary>
    /// Same flow as the certificate path, except the PIN the user typed is passed to the signing
    /// function.
    /// </summary>
    private void HandleEnterPasswordCertificatePinResult(EnterPasswordCertificatePinAction certificationAction)
    {
        try
        {
            var enterPasswordInfo = EnterPasswordInfo.Certificate(certificationAction.RemedyProperties,
                certificationAction.CreateSignedDataFunction(certificationAction.Pin));
            ValidateEnterPassword(certificationAction, enterPasswordInfo);
        }
        catch (CryptographicCachedPinException e)
        {
            Log.Info("Failed to authenticate using PIN with reason '" + e.Message + "'");
            certificationAction.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidCertificatePinError);
            Logic.RequestNewInput(certificationAction);
        }
        catch (CryptographicException e)
        {
            certificationAction.ErrorMessage = new ErrorMessage(e.Message);
            Logic.RequestNewInput(certificationAction);
        }
    }

    /// <summary>
    /// Logic decides validity. On success the check is shown and the request is removed later; on
    /// failure the returned error goes onto the action, which is shown again for new input.
    /// </summary>
    private void ValidateEnterPassword(IUserAction enterPasswordAction, EnterPasswordInfo enterPasswordInfo)
    {
        if (Logic.ValidateEnterPassword(enterPasswordInfo, out var errorMessage))
        {
            ShowSuccessfulFeedback(enterPasswordAction);
            return;
        }

        enterPasswordAction.ErrorMessage = errorMessage;
        Logic.RequestNewInput(enterPasswordAction);
    }

    /// <summary>
    /// The type checks are separate ifs rather than else-ifs, and an action matching none of them
    /// is ignored.
    /// </summary>
    public override void Process(IUserAction action)
    {
        if (action is EnterPasswordCredentialsAction credentialsAction)
        {
            HandleEnterPasswordCredentialResult(credentialsAction);
        }

        if (action is EnterPasswordExternalAction externalAction)
        {
            HandleEnterPasswordExternalResult(externalAction);
        }

        if (action is EnterPasswordCertificateAction certificationAction)
        {
            HandleEnterPasswordCertificateResult(certificationAction);
        }

        if (action is EnterPasswordCertificatePinAction certificatePinAction)
        {
            HandleEnterPasswordCertificatePinResult(certificatePinAction);
        }
    }
}
