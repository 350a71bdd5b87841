/*
 * Three site connection states, Down, Connected and Up, with default values 0 to 2.
 */
namespace Shared.Vpn
{
    public enum VpnSiteStatus
    {
        Down, 
        Connected,
        Up
    }
}
