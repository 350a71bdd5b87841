/*
 * Holds what one login run shares between its handlers: controller URL, chosen identity provider,
 * on-boarding OTP message and seed, sign-in options, and the consumables gathered on the way.
 * ControllerUrl is init-only, and Consumables is a get-only list.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login
{
    public class LoginData
    {
        public ControllerUrl ControllerUrl { get; init; }

        public IdentityProvider IdentityProvider { get; set; }

        public string OnBoardingOtpMessage { get; set; }

        public IOtpSeed OnBoardingOtpSeed { get; set; }

        public Toggle? ForceKeepMeSignedIn { get; set; }

        public bool UseStoredCredentials { get; set; }

        public List<IConsumable> Consumables { get; } = new();
    }
}
