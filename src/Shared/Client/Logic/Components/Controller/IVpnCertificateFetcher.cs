namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    ///     A certificate fetcher returning the client signature from the specified controller.
    ///     To get a client certificate, it requires an inclusive claims token in the case of username/password authentication.
    /// </summary>
    public interface IVpnCertificateFetcher
    {
        /// <summary>
        ///     Sign a VPN certificate.
        /// </summary>
        /// <param name="rsaPublicKey">RSA public key used to create the self-signed certificate created.</param>
        /// <returns>String containing base-64 encoded signed client certificate</returns>
        string SignVpnCertificate(string rsaPublicKey);
    }
}
