/*
 * Callback type receiving an auth code as a string.
 */
namespace Shared.Client.Service
{
    public delegate void AuthCodeReceived(string code);
}
