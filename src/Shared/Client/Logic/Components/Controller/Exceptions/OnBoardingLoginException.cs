/*
 * Exception with a fixed message reporting that onboarding's initial authentication has expired.
 */
namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    public class OnBoardingLoginException : Exception
    {
        public OnBoardingLoginException() : base("The initial authentication of the on-boarding has expired.")
        {
        }
    }
}
