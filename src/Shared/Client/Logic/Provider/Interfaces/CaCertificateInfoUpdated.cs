/*
 * Parameterless callback type signalling that CA certificate info changed.
 */
namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void CaCertificateInfoUpdated();
}
