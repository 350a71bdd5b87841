/*
 * Specialises ProviderNotSupportedException for onboarding providers, carrying only a message.
 */
namespace Shared.Service.Exceptions
{
    public class OnboardingProviderNotSupportedException : ProviderNotSupportedException {
        public OnboardingProviderNotSupportedException(string message) : base(message) {
        }
    }
}
