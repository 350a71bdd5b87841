/*
 * Login handler states; Setup is zero and so the default value.
 */
namespace Shared.Client.Logic.Components.Login.Handler
{
    public enum LoginState
    {
        Setup,
        NeedsProcessing,
        Login,
        OnBoardingOtp,
        LoggingIn
    }
}
