/*
 * Login state for an external provider. It does not override ServiceResponse, so PlapResponse
 * throws ProviderNotSupportedException.
 */
using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class ExternalLoginAction : AuthenticationLoginAction
    {
        public bool LoginInProgress { get; set; }
        public string Username { get; set; }
        public string Provider { get; set; }
        public bool SwitchUser { get; set; }
        public Guid? LiveAppInstance { get; set; }
    }
}
