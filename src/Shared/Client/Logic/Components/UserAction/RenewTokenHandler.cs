/*
 * Runs a single token renewal prompt requested through a TokenRenewalConsumable. Consume stores
 * the Done callback, creates a provider handler for Guid.Empty and lets it build the renew action;
 * the action is submitted at once when the handler auto-authenticates. Process stores a new
 * password or PIN on the provider and invokes Done. For SAML or OIDC it starts an external
 * renewal, and the renewal's callback invokes Done instead. The outcome comes back through
 * TokenRenewalResult, which clears state on success or shows the error for another try.
 */
using System;
using System.Security;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.UserAction;

public class RenewTokenHandler : UserActionLifeCycleHandler
{
    private ProviderHandler? _providerHandler;
    /// <summary>
    /// Callback from the consumable, invoked once the user's input has been applied to the
    /// provider.
    /// </summary>
    private Action? _done;

    /// <summary>
    /// Not null while a renewal is open; further renewal requests are dropped until it is cleared
    /// on success.
    /// </summary>
    private RenewUserAction? _renewUserAction;

    public RenewTokenHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override void Consume(IConsumable action, ConsumableProperties props)
    {
        if (action is not TokenRenewalConsumable tokenRenewal || _renewUserAction != null)
        {
            return;
        }

        _done = tokenRenewal.Done;
        _providerHandler = Logic.CreateProviderHandler(Guid.Empty);
        if (_providerHandler == null)
        {
            return;
        }

        _renewUserAction = _providerHandler!.CreateRenewAction();
        RequestAction(_renewUserAction, props);

        // The property pattern matches only handlers that implement IAutoAuth with AutoAuth set to
        // true. Submit then proceeds without waiting for the user.
        if (_providerHandler is IAutoAuth { AutoAuth: true })
        {
            _renewUserAction.Submit();
        }
    }

    public override void Process(IUserAction action)
    {
        if (action is not RenewUserAction) return;
        
        switch (action)
        {
            case RenewCredentialsAction credentialsAction:
            {
                // Keeps the stored username and replaces only the password.
                if(_providerHandler?.Provider is CredentialProvider credentialProvider)
                    credentialProvider.Credentials =
                        new Credentials(credentialProvider.Credentials.Username, credentialsAction.Password);

                break;
            }
            case RenewCertificatePinAction certificatePinAction:
            {
                if(_providerHandler?.Provider is CertificateProvider certificateProvider)
                    certificateProvider.RenewalPin = certificatePinAction.Pin.ToSecureString();

                break;
            }
            case RenewSamlTokenAction or RenewOidcTokenAction:
                HandleExternal(action);
                return;
        }
        
        // Reached for the credentials and PIN cases, and for any other RenewUserAction subtype,
        // which applies nothing.
        _done.Invoke();
    }

    private void HandleExternal(IUserAction action)
    {
        // The callback runs when the external login ends: it cleans up the handler, shows the
        // renew action as processing and calls Done.
        _providerHandler!.RenewToken(delegate
        {
            _providerHandler?.CleanUp();
            Logic.RequestNewInput(_renewUserAction!, processing: true);
            _done.Invoke();
        });

        // Refreshes the prompt straight away while the external login runs.
        Logic.RequestNewInput(action);
    }


    /// <summary>
    /// Receives the renewal outcome; a null error means success. On failure the same action stays
    /// open, so the user can answer again.
    /// </summary>
    public void TokenRenewalResult(ErrorMessage? errorMessage)
    {
        if (_renewUserAction == null)
        {
            return;
        }

        if (errorMessage == null)
        {
            ShowSuccessfulFeedback(_renewUserAction);
            _renewUserAction = null;
            _done = null;
            CleanUpProviderHandler();
            return;
        }

        _renewUserAction.ErrorMessage = errorMessage;
        Logic.RequestNewInput(_renewUserAction);
    }

    public void CleanUpProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }
}
