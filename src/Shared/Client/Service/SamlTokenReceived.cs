/*
 * Callback type receiving a SAML token contract.
 */
namespace Shared.Client.Service
{
    public delegate void SamlTokenReceived(SamlTokenContract token);
}
