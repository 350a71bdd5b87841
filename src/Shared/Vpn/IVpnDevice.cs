/*
 * Device contract for VPN use: it writes packets, reports per-site status, restarts, and sends
 * text messages to sites.
 */
namespace Shared.Vpn
{
    public interface IVpnDevice
    {
        bool WritePacket(byte[] pkt, int len);
        void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode);
        void Restart();
        void SendTo(string site, string msg);
    }
}
