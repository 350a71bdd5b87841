/*
 * Describes one gateway of a site: its name, host, handshake protocol and weight. TokenParser
 * fills it from the site's gateway list, and every gateway of a site gets that site's protocol.
 */
namespace Shared.Client.Tokens
{
    public class GatewayInfo
    {
        public string Name { get; set; }

        public string Host { get; set; }
        public ConnectionHandshake VpnProtocol { get; set; }
        public int Weight { get; set; }

        public override string ToString()
        {
            return $"Id: {Name}, Host: {Host}, VpnProtocol: {VpnProtocol}, Weight: {Weight}";
        }
    }
}
