using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    ///     A certificate fetcher returning the CA signature used to sign a controller's TLS certificate.
    /// </summary>
    public interface ICaCertificateFetcher
    {
        /// <summary>
        ///     Get the CA certificate for a given controller.
        /// </summary>
        /// <param name="controllerUrl">Controller address which should be retrieved.</param>
        /// <returns>The retrieved CA certificate string.</returns>
        string GetCaCertificate(ControllerUrl controllerUrl);

        /// <summary>
        ///     Get the certificate will be used to validate the controller in the future.
        /// </summary>
        /// <returns>The Next CA certificate string.</returns>
        string GetNextCaCertificate();
    }
}
