/*
 * Represents one VPN site that the proxy reaches through one of several gateways, and handles the
 * site's control protocol over the resulting tunnel. Connect picks a gateway by health and weight,
 * resolves its host and opens a tunnel through SslWrapper; CloseTunnel tears it down. Incoming
 * control packets enter HandleControlPacket, which answers pings, forwards JSON-RPC text to the
 * owning ProxyVpnDevice and turns route lists into route add and remove calls. It also reassembles
 * fragments by calling itself with the rebuilt packet, and asks the device to reconnect when
 * another gateway reports fewer unhealthy apps. SendTo goes the other way, compressing and
 * fragmenting JSON-RPC text, and like the packet paths it reads the gateway chosen by Connect, so
 * Connect must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility;
using Shared.Utility.Url;
using Shared.Vpn;

namespace Shared.Proxy;

public class VpnProxySite
{
    private const string _debugName = "VPN Proxy Site";

    // Control packet constants
    private const int CTRL_MSG_HDR_SIZE = 4;
    /// <summary>
    /// Every control packet starts with a 4-byte header: type, subtype and a big-endian payload
    /// length. JSON-RPC and route messages then carry a 1-byte compression code.
    /// </summary>
    private const int CTRL_COMPRESSION_HDR_SIZE = 1;
    /// <summary>
    /// The fragment header holds the inner subtype, the compression code and a 4-byte big-endian
    /// count of data bytes still to follow.
    /// </summary>
    private const int CTRL_FRAGMENT_HDR_SIZE = 6;

    // Tunnel constants - sslwrap.c
    private const int TLS_RECORD_SIZE = 0x4000;
    /// <summary>
    /// 65529 plus the 6-byte fragment header is 65535, the largest value the 16-bit length field
    /// holds. With the 4-byte message header, a full fragment is 65539 bytes, which is
    /// MAX_PACKET_SIZE.
    /// </summary>
    private const int MAX_FRAGMENT_DATA_LEN = 65529;
    private const int MAX_PACKET_SIZE = 65539;
    private const int WRITE_TIMEOUT_SECONDS = 30;

    // Control subtypes - tunnel.c
    private const byte VpnTypeCtrl = 250;
    /// <summary>
    /// Values of packet[1] that HandleControlPacket switches on; Statistics is accepted and
    /// ignored.
    /// </summary>
    private const byte VpnSubTypeReady = 0;
    private const byte VpnSubTypeStatistics = 1;
    private const byte VpnSubTypePing = 2;
    private const byte VpnSubTypePong = 3;
    private const byte VpnSubTypeRulesInPlace = 4;
    private const byte VpnSubTypeRoutes = 5;
    private const byte VpnSubTypeIpStates = 6;
    private const byte VpnSubTypeJsonRpc = 7;
    private const byte VpnSubTypeFragment = 8;
    private const byte VpnSubTypeAppHealth = 9;
    private const byte VpnSubTypeExcludedRoutes = 10;

    // Compression subtypes - tunnel.c
    private const byte Uncompressed = 0x00;
    /// <summary>
    /// Only these two compression codes are understood; any other value makes the receive paths
    /// drop the message.
    /// </summary>
    private const byte ZlibCompression = 0x02;

    // Route address families
    private const byte IpRouteInet4 = 4;
    private const byte IpRouteInet6 = 6;

    [JsonPropertyName("Name")]
    public string Name { get; set; }

    /// <summary>
    /// Left out of serialized JSON when null. Route parsing also drops IPv4 routes when this is
    /// null, and Ip6 does the same for IPv6 routes.
    /// </summary>
    [JsonPropertyName("Ip4")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Ip4 { get; set; }

    [JsonPropertyName("Ip6")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Ip6 { get; set; }

    [JsonPropertyName("Routes")]
    public List<string> Routes { get; set; }

    [JsonPropertyName("Gateways")]
    public List<VpnGateway> Gateways { get; set; }

    [JsonPropertyName("ExcludedRoutes")]
    public List<string> ExcludedRoutes { get; set; }

    [JsonPropertyName("SpaConfigWithMode")]
    public SpaConfigWithMode SpaConfigWithMode { get; set; }

    [JsonPropertyName("EntitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    /// <summary>
    /// Set to -1 by the constructor until a caller assigns it; it identifies the site in every
    /// route add and remove call on the device.
    /// </summary>
    [JsonPropertyName("ProxySiteId")]
    public long ProxySiteId { get; set; }

    /// <summary>
    /// 0 means no open tunnel; Connect sets it from shim_connect and CloseTunnel resets it.
    /// </summary>
    private uint _tunnel = 0;
    /// <summary>
    /// Gateway chosen by the last Connect; the ready, app-health and send paths dereference it.
    /// </summary>
    private VpnGateway _currentVpnGateway;
    private string _currentHost;
    private string _currentIP;

    // Fragment
    private uint fragmentPacketPos = 0;
    /// <summary>
    /// Reassembly state shared across calls. A position of 0 means no message is in progress. The
    /// total is the data expected across all fragments, and the buffer keeps 5 header bytes in
    /// front of the data.
    /// </summary>
    private uint fragmentTotalLength;
    private byte fragmentSubtype;
    private byte fragmentCompression;
    private byte[] fragmentPacket;

    /// <summary>
    /// Last route list a ROUTES message produced. UpdateDynamicRoutes replaces the list object
    /// instead of editing it, so a reference taken from DynamicRoutes earlier keeps the older
    /// contents.
    /// </summary>
    private List<string> _dynamicRoutes = new List<string>();
    public List<string> DynamicRoutes => _dynamicRoutes;

    private List<string> _dynamicExcludedRoutes = new List<string>();
    public List<string> DynamicExcludedRoutes => _dynamicExcludedRoutes;

    /// <summary>
    /// Set when the gateway reports its rules are in place, cleared when the tunnel closes.
    /// </summary>
    private bool _tunnelRulesReady;
    private ProxyVpnDevice _vpn;

    public uint Tunnel => _tunnel;

    /// <summary>
    /// Copies the site's settings; the list properties share the same list instances as the site
    /// rather than copies.
    /// </summary>
    public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
    {
        Name = site.Name;
        Ip4 = site.Ip4;
        Ip6 = site.Ip6;
        Routes = site.Routes;
        Gateways = site.Gateways;
        ExcludedRoutes = site.ExcludedRoutes;
        SpaConfigWithMode = site.SpaConfigWithMode;
        EntitlementBasedRouting = site.EntitlementBasedRouting;
        _tunnelRulesReady = false;
        ProxySiteId = -1;
        _vpn = vpn;
    }

    /// <summary>
    /// Returns an IP literal unchanged, otherwise a randomly chosen address from the DNS answer,
    /// spreading connections over the host's addresses. Logged socket and IO failures yield an
    /// empty string.
    /// </summary>
    private string Lookup(string host)
    {
        if (IPAddress.TryParse(host, out _))
        {
            return host;
        }
        try
        {
            DNSLookup.Resolve(host, 10, out var entry);
            var r = new Random();
            return entry.AddressList[r.Next(0, entry.AddressList.Length)].ToString();
        }
        catch (System.Net.Sockets.SocketException e)
        {
            SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
        }
        catch (AggregateException aggregateException)
        {
            // Handle swallows only socket failures. If any inner exception is of another type,
            // Handle throws a new AggregateException holding those, so they still reach the
            // caller.
            aggregateException.Handle(e =>
            {
                if (e is System.Net.Sockets.SocketException se)
                {
                    SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
                    return true;
                }
                return false;
            });
        }
        catch (System.IO.IOException e)
        {
            SslWrapper.shim_log_device("lookup of " + host + " failed: " + e.Message);
        }

        return "";
    }

    /**
     * Select a gateway. Fewest unhealthy apps always wins, but filter out gateways where connect
     * failed in the last 30 seconds.
     */
    private VpnGateway PickGateway()
    {
        // Gateways must hold at least one entry, since Min throws on an empty sequence. The best
        // health is taken over all gateways, including ones that just failed, so a recently dead
        // gateway with the lowest count can leave no candidate.
        var bestHealth = Gateways.Min(gw => gw.AppsUnhealthy);
        var weightTotal = 0;
        // A candidate has had no connect failure in the last 30 seconds and has exactly the lowest
        // unhealthy count; only candidates' weights are summed.
        foreach (var gw in Gateways)
        {
            if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                gw.AppsUnhealthy <= bestHealth)
            {
                weightTotal += gw.Weight;
            }
        }

        if (weightTotal > 0)
        {
            // Weighted pick: with candidates of weight 1 and 3, rnd is 0 to 3. The running sum
            // reaches 1 at the first, so only rnd 0 picks it, and 1 to 3 pick the second. The
            // second pass must filter exactly like the first for the sums to line up.
            var random = new Random();
            var rnd = random.Next(0, weightTotal);
            weightTotal = 0;
            foreach (var gw in Gateways)
            {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                    gw.AppsUnhealthy <= bestHealth)
                {
                    weightTotal += gw.Weight;
                    if (weightTotal > rnd)
                    {
                        return gw;
                    }
                }
            }
        }

        // With no weighted candidate: if some gateway has no unhealthy apps, the one whose last
        // failure is oldest wins. Otherwise the one with the fewest unhealthy apps wins, the
        // earlier in the list on ties.
        return bestHealth == 0
            ? Gateways.Aggregate(null as VpnGateway,
                (best, next) => best == null || best.DeadAt > next.DeadAt ? next : best)
            : Gateways.Aggregate(null as VpnGateway,
                (best, next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy
                    ? next
                    : best);
    }

    /**
     * Connect the Site.
     * Wrapper for `shim_connect`
     */
    public VpnErrorCode Connect(string p12, string ca)
    {
        // The chosen gateway's health counters and failure time are cleared before connecting, so
        // old reports don't count against the new attempt.
        _currentVpnGateway = PickGateway();
        _currentVpnGateway.AppsTotal = 0;
        _currentVpnGateway.AppsUnhealthy = 0;
        _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
        _currentVpnGateway.DeadAt = DateTime.MinValue;
        // For an IP-literal hostname, Lookup returns it unchanged and no host name is passed on.
        // Otherwise the host name goes along with the resolved IP, which is empty when resolution
        // failed.
        _currentIP = Lookup(_currentVpnGateway.Hostname);
        _currentHost = _currentIP != _currentVpnGateway.Hostname
            ? _currentVpnGateway.Hostname
            : "";

        Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));
        // The protocol check is a case-sensitive match on "dtls". SPA mode, name and key are null
        // when SpaConfigWithMode is null.
        _tunnel = SslWrapper.shim_connect(Name, _currentHost, _currentIP, _currentVpnGateway.Port,
            30, true, _currentVpnGateway.Protocol.Equals("dtls"),
            p12, ca, SpaConfigWithMode?.Mode.ToLower(), 
            SpaConfigWithMode?.Name, SpaConfigWithMode?.Key, null, Shared.Utility.Version.ApplicationVersion.Current().Version, out var driverError);

        // A zero handle or any driver error counts as failure. DeadAt set to now keeps PickGateway
        // off this gateway for 30 seconds and keeps CheckAppHealth from treating it as a better
        // choice for 120. A handle that was opened anyway is closed.
        if (_tunnel == 0 || driverError.VpnErrorCode != VpnErrorCode.None)
        {
            _currentVpnGateway.DeadAt = DateTime.Now;
            _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, driverError.VpnErrorCode);
            Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {driverError.ToLogString()}"));
            if (_tunnel != 0)
            {
                SslWrapper.shim_disconnect(_tunnel);
                _tunnel = 0;
            }
        }
        else
        {
            _vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected);
            Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
        }

        return driverError.VpnErrorCode;
    }

    /// <summary>
    /// Only writes a log line when a tunnel is open; the tunnel itself stays open.
    /// </summary>
    public void Logout()
    {
        if (_tunnel != 0)
        {
            Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + Name + "'"));
        }
    }

    /* -------------------------------------------------------------------------
     * Tunnel
     * ------------------------------------------------------------------------- */

    /**
     * Close the tunnel and set status to down.
     */
    public void CloseTunnel(bool sendStatus = true)
    {
        // Down status is reported even when no tunnel is open, unless the caller passes false.
        if (sendStatus)
        {
            _vpn.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down);
        }

        _tunnelRulesReady = false;

        if (_tunnel == 0)
        {
            return;
        }
        Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + Name + "'"));
        // The field is zeroed before disconnecting, so Tunnel reads 0 from here on and a second
        // call returns early.
        var t = _tunnel;
        _tunnel = 0;
        SslWrapper.shim_disconnect(t);
    }

    /* -------------------------------------------------------------------------
     * Control packets
     * ------------------------------------------------------------------------- */

    /**
     * IPv4 routability, according to https://datatracker.ietf.org/doc/rfc5735/ (which is obsoleted by
     * https://datatracker.ietf.org/doc/rfc6890/).
     */
    private static bool IsIP4Routeable(byte[] addr)
    {
        // Rejects 0.x.x.x, loopback 127/8, the limited broadcast address, multicast 224 to 239
        // (top four bits 1110) and link-local 169.254/16; anything else counts as routable.
        if (addr[0] == 0 ||
            addr[0] == 127 ||
            (addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255) ||
            (addr[0] & 0xf0) == 0xe0 ||
            (addr[0] == 169 && addr[1] == 254))
        {
            return false;
        }
        return true;
    }

    /**
     * IPv6 routability
     */
    private static bool IsIP6Routeable(byte[] addr)
    {
        // Rejects multicast ff00::/8, link-local fe80::/10, and any address whose first 16 bits
        // are 2001 or 2002.
        if (addr[0] == 0xff ||
            (addr[0] == 0xfe && (addr[1] & 0xc0) == 0x80) ||
            (addr[0] == 0x20 && (addr[1] == 0x01 || addr[1] == 0x02)))
        {
            return false;
        }
        int i;
        // Check unspecified address (:: is unroutable)
        for (i = 0; i < addr.Length; i++)
        {
            if (addr[i] != 0)
            {
                break;
            }
        }

        // i is the index of the first nonzero byte, so 16 means the all-zero address and 15 with a
        // final byte of 1 means ::1. The array is expected to hold 16 bytes.
        return i != 16 && (i != 15 || addr[15] != 0x01);
    }

    /**
     * Handle control packet from proxy.
     * Interface call from C-code.
     */
    public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false)
    {
        // Shorter packets cannot hold the header and are dropped silently.
        if (len < CTRL_MSG_HDR_SIZE)
        {
            return;
        }

        int plen;
        // With checkHeader, the big-endian length in bytes 2 and 3 must match len exactly.
        // Otherwise the payload length is taken from len, which is how reassembled fragments
        // re-enter with zeroed length bytes.
        if (checkHeader)
        {
            plen = packet[2] * 256 + packet[3];
            if (CTRL_MSG_HDR_SIZE + plen != len)
            {
                Log.Info(_debugName.CreateCallerLog($"Invalid control packet."));
                return;
            }
        }
        else
        {
            plen = len - CTRL_MSG_HDR_SIZE;
        }

        switch (packet[1])
        {
            case VpnSubTypeReady:
                Log.Debug(_debugName.CreateCallerLog("READY"));
                _vpn.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up);
                break;
            case VpnSubTypeStatistics:
                break;
            case VpnSubTypePing:
                Log.Debug(_debugName.CreateCallerLog("PING"));
                // The ping is answered by rewriting its subtype in place and writing the same
                // bytes back, so the caller's buffer is changed.
                packet[1] = VpnSubTypePong;
                SslWrapper.shim_write(_tunnel, packet, len, WRITE_TIMEOUT_SECONDS);
                Log.Debug(_debugName.CreateCallerLog("Sent PONG back"));
                break;
            case VpnSubTypePong:
                Log.Debug(_debugName.CreateCallerLog("PONG"));
                break;
            case VpnSubTypeRulesInPlace:
                Log.Debug(_debugName.CreateCallerLog("RULES"));
                if (!_tunnelRulesReady)
                {
                    _tunnelRulesReady = true;
                }
                break;
            case VpnSubTypeJsonRpc:
                Log.Debug(_debugName.CreateCallerLog("JSONRPC"));
                // plen counts the compression byte plus the JSON text.
                if (plen < 2) // subtype + compression is minimum
                {
                    Log.Debug(_debugName.CreateCallerLog($"Empty JSONRPC Packet."));
                    break;
                }

                var compression = packet[CTRL_MSG_HDR_SIZE];
                Log.Debug(_debugName.CreateCallerLog($"Compression '{compression}'"));

                var msg = packet;
                var msgStart = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                // Drops the compression byte from the count, leaving the JSON length.
                plen--;
                switch (compression)
                {
                    case Uncompressed:
                        break;
                    case ZlibCompression:
                        Log.Debug(_debugName.CreateCallerLog("Got compressed SendTo"));
                        // The output buffer is 64 times the compressed size. shim_unpack returns
                        // the unpacked length, or a negative value that drops the message.
                        var dbuf = new byte[plen * 64];
                        plen = SslWrapper.shim_unpack(compression,
                            msg, msgStart, plen,
                            dbuf, dbuf.Length);
                        if (plen < 0)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Failed to unpack SendTo"));
                            return;
                        }

                        msg = dbuf;
                        msgStart = 0;
                        break;
                    default:
                        Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                        return;
                }

                // The decoded text goes to the device tagged with this site's name.
                _vpn.SendTo(Name, Encoding.UTF8.GetString(msg, msgStart, plen));
                break;
            case VpnSubTypeRoutes:
            case VpnSubTypeExcludedRoutes:
                Log.Debug(_debugName.CreateCallerLog("ROUTES"));
                // Route messages are ignored unless routing is entitlement based.
                if (!EntitlementBasedRouting)
                {
                    break;
                }

                // An empty payload reads as an uncompressed empty list, which makes
                // UpdateDynamicRoutes remove every dynamic route of that kind.
                var compressionRoutes = plen > 0 ? packet[CTRL_MSG_HDR_SIZE] : Uncompressed;
                Log.Debug(_debugName.CreateCallerLog($"Compression '{compressionRoutes}'"));

                var msgRoutes = packet;
                var start = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                var len2 = plen > 0 ? plen - 1 : 0;
                switch (compressionRoutes)
                {
                    case Uncompressed:
                        break;
                    case ZlibCompression:
                        Log.Debug(_debugName.CreateCallerLog("Got compressed routes"));
                        var dbuf = new byte[len2 * 64];
                        len2 = SslWrapper.shim_unpack(compressionRoutes,
                            msgRoutes, start, len2,
                            dbuf, dbuf.Length);
                        if (len2 < 0)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Failed to unpack routes"));
                            return;
                        }

                        msgRoutes = dbuf;
                        start = 0;
                        break;
                    default:
                        Log.Debug(_debugName.CreateCallerLog("Unsupported compression type"));
                        return;
                }

                var routes = new List<string>();
                var routesEnd = len2 + start;
                while (start < routesEnd)
                {
                    if ((start + 2) > routesEnd)
                    {
                        Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {start}/{routesEnd}"));
                        break;
                    }

                    var af = msgRoutes[start];
                    var subnet = msgRoutes[start + 1];
                    start += 2;

                    string newroute = null;
                    if (af == IpRouteInet4 && subnet < 33)
                    {
                        if ((start + 4) > routesEnd)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {start}/{routesEnd}"));
                            break;
                        }

                        var addr = new byte[4];
                        Array.Copy(msgRoutes, start, addr, 0, 4);

                        // A well-formed entry is not added when the site has no IPv4 address, the
                        // prefix is 0 or the address is not routable; start still moves past it.
                        if (Ip4 != null && subnet > 0 && IsIP4Routeable(addr))
                        {
                            newroute = new IPAddress(addr)?.ToString() + "/" + subnet;
                        }

                        start += 4;
                    }
                    else if (af == IpRouteInet6 && subnet < 129)
                    {
                        if ((start + 16) > routesEnd)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {start}/{routesEnd}"));
                            break;
                        }

                        var addr = new byte[16];
                        Array.Copy(msgRoutes, start, addr, 0, 16);

                        if (Ip6 != null && subnet > 0 && IsIP6Routeable(addr))
                        {
                            newroute = new IPAddress(addr)?.ToString() + "/" + subnet;
                        }

                        start += 16;
                    }
                    else
                    {
                        Log.Debug(_debugName.CreateCallerLog("Got illegal address family"));
                        break;
                    }

                    // Duplicates within one message are kept once.
                    if (newroute != null && !routes.Exists(x => x.Equals(newroute)))
                    {
                        routes.Add(newroute);
                        Log.Debug("Got dynamic route: " + newroute);
                    }
                }
                // packet[1] tells route and excluded-route lists apart; for reassembled packets it
                // is the saved fragment subtype.
                UpdateDynamicRoutes(routes, packet[1]== VpnSubTypeExcludedRoutes);
                break;
            case VpnSubTypeFragment:
                if (plen > CTRL_FRAGMENT_HDR_SIZE)
                {
                    // Fragment layout: inner subtype at byte 4, compression at 5, the count of
                    // data bytes still to come at 6 to 9, then data from byte 10. Adding this
                    // fragment's data length gives the data still expected including it.
                    var totalLen = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);
                    var packetLen = (uint)(plen - CTRL_FRAGMENT_HDR_SIZE);
                    var remainingLen = (ulong)totalLen + packetLen;
                    // The first fragment fixes the total. A 100000-byte message arrives as 65529
                    // bytes with 34471 remaining, so the total is 100000. The second carries 34471
                    // with 0 remaining, and 34471 equals 100000 minus the 65529 stored, so it is
                    // accepted.
                    if (fragmentPacketPos == 0)
                    {
                        // Totals that could not fit an array together with the 5 header bytes are
                        // refused.
                        if (remainingLen > (ulong)(Array.MaxLength - CTRL_MSG_HDR_SIZE - CTRL_COMPRESSION_HDR_SIZE))
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Fragmented message too large"));
                            fragmentPacket = null;
                            break;
                        }

                        fragmentSubtype = packet[4];
                        fragmentCompression = packet[5];
                        fragmentTotalLength = (uint)remainingLen;
                        fragmentPacket = new byte[5 + packetLen];
                    }
                    else if (packet[4] != fragmentSubtype || packet[5] != fragmentCompression ||
                             remainingLen != fragmentTotalLength - fragmentPacketPos)
                    {
                        // A fragment whose subtype, compression or remaining count disagrees with
                        // the message in progress discards the whole reassembly.
                        Log.Debug(_debugName.CreateCallerLog($"Out of order fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        break;
                    }

                    // Grow the reassembly buffer with the data actually received
                    var neededLen = 5L + fragmentPacketPos + packetLen;
                    // The buffer starts at header plus first fragment and grows to at least the
                    // needed size, doubling where it can but never past header plus total.
                    if (fragmentPacket.Length < neededLen)
                    {
                        var newLen = Math.Min(Math.Max(neededLen, 2L * fragmentPacket.Length),
                            5L + fragmentTotalLength);
                        Array.Resize(ref fragmentPacket, (int)newLen);
                    }

                    // Data starts at byte 10, after the 4-byte message header and 6-byte fragment
                    // header.
                    Array.Copy(packet, 10, fragmentPacket, 5 + fragmentPacketPos, packetLen);
                    fragmentPacketPos += packetLen;
                    // Once complete, a 5-byte header is written in front of the data: control
                    // type, saved subtype, zero length bytes and saved compression. The packet is
                    // handled again without header checking, so plen becomes total plus one and
                    // the compression byte sits at offset 4 as usual.
                    if (fragmentPacketPos == fragmentTotalLength)
                    {
                        fragmentPacket[0] = VpnTypeCtrl;
                        fragmentPacket[1] = fragmentSubtype;
                        fragmentPacket[2] = fragmentPacket[3] = 0;
                        fragmentPacket[4] = fragmentCompression;
                        HandleControlPacket(fragmentPacket, (int)(CTRL_COMPRESSION_HDR_SIZE + CTRL_MSG_HDR_SIZE + fragmentTotalLength));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                    }

                }
                else
                {
                    // A fragment with no data also aborts any reassembly in progress.
                    Log.Debug(_debugName.CreateCallerLog("Too short fragment"));
                    fragmentPacketPos = 0;
                    fragmentPacket = null;
                }
                break;
            case VpnSubTypeAppHealth:
                // App health is only acted on when there is another gateway to switch to.
                if (Gateways.Count > 1)
                {
                    // The 9-byte payload is one skipped byte at offset 4, then big-endian total
                    // and unhealthy app counts at offsets 5 and 9.
                    if (plen == 9)
                    {
                        _currentVpnGateway.AppsTotal = (int)GetUInt32(packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE);
                        _currentVpnGateway.AppsUnhealthy = (int)GetUInt32(packet, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + 4);
                        _currentVpnGateway.AppsHealthTime = DateTime.Now;
                        Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));
                        // When another gateway looks better, this site asks the device to
                        // reconnect it.
                        if (!CheckAppHealth())
                        {
                            _vpn.ReconnectSite(this);
                        }
                    }
                    else
                    {
                        Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                    }
                }
                break;
        }
    }

    /**
     * Check health of all gateways
     */
    public bool CheckAppHealth()
    {
        // Returns false when another gateway with no connect failure in the last 120 seconds
        // reports fewer unhealthy apps than the current one. The strict comparison means the
        // current gateway never beats itself.
        var now = DateTime.Now;
        foreach (var gw in Gateways)
        {
            // Reset stale AppsUnhealthy counters - if a gateway is disconnected, as no control packets
            // is received, its counters are not reset.
            //
            // This could also happen even if the current gateway is unhealthy, but then we don't switch
            // gateway, so ignoring the stale counters would never reset.
            if (gw.AppsHealthTime > DateTime.MinValue &&
                now.Subtract(gw.AppsHealthTime).TotalSeconds > 600)
            {
                Log.Info(
                    _debugName.CreateCallerLog($"Reset AppHealth for gateway with id '{gw.Id}'"));
                gw.AppsTotal = 0;
                gw.AppsUnhealthy = 0;
                gw.AppsHealthTime = DateTime.MinValue;
            }
        }

        foreach (var gw in Gateways)
        {
            if (now.Subtract(gw.DeadAt).TotalSeconds > 120 &&
                gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
            {
                Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads four bytes at pos as a big-endian unsigned value; bytes 00 00 01 02 give 258.
    /// </summary>
    private uint GetUInt32(byte[] x, int pos)
    {
        return (uint)(x[pos] << 24 | x[pos + 1] << 16 |
                   x[pos + 2] << 8 | x[pos + 3]);
    }

    /// <summary>
    /// Diffs the new list against the previous one of the same kind. Routes that disappeared are
    /// removed from the device, and new ones are added unless they already appear in the site's
    /// static Routes or ExcludedRoutes. The new list then replaces the stored one.
    /// </summary>
    private void UpdateDynamicRoutes(List<string> routes, bool excluded)
    {
        var dynamicRoutes = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;
        foreach (var route in dynamicRoutes)
        {
            if (!routes.Exists(x => x.Equals(route)))
            {
                Log.Debug(_debugName.CreateCallerLog($"Route '{route}' was removed, removing from SdpProxy"));
                if (excluded)
                {
                    _vpn.RemoveSiteExcludedRoute(ProxySiteId, route);
                }
                else
                {
                    _vpn.RemoveSiteRoute(ProxySiteId, route);
                }
            }
        }
        foreach (var r in routes)
        {
            if (!dynamicRoutes.Exists(x => x.Equals(r)) && !(excluded ? ExcludedRoutes : Routes).Exists(x => x.Equals(r)))
            {
                Log.Debug(_debugName.CreateCallerLog($"Route '{r}' was added, updating in SdpProxy"));
                if (excluded)
                {
                    _vpn.AddSiteExcludedRoute(ProxySiteId, r);
                }
                else
                {
                    _vpn.AddSiteRoute(ProxySiteId, r);
                }
            }
        }
        if (excluded)
        {
            _dynamicExcludedRoutes = routes;
        }
        else
        {
            _dynamicRoutes = routes;
        }
    }

    /// <summary>
    /// Builds header, compression byte and UTF-8 JSON in one buffer. Messages over 100 bytes are
    /// packed in place over the text, and the packed form is kept only when shim_pack reports a
    /// positive length within the original size.
    /// </summary>
    public bool SendTo(string msg)
    {
        var utf8Json = Encoding.UTF8.GetBytes(msg);
        var jsonLen = utf8Json.Length;
        var buf = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + jsonLen];
        buf[0] = VpnTypeCtrl;
        buf[1] = VpnSubTypeJsonRpc;
        buf[4] = Uncompressed;
        Buffer.BlockCopy(utf8Json, 0, buf, 5, jsonLen);

        // Compress a bit if possible
        if (jsonLen > 100)
        {
            var clen = SslWrapper.shim_pack(ZlibCompression,
                utf8Json, jsonLen,
                buf, 5, jsonLen);
            if (clen > 0)
            {
                jsonLen = clen;
                buf[4] = ZlibCompression;
            }
        }

        // Add one byte for compression protocol
        jsonLen++;

        // jsonLen now counts the compression byte plus payload. Over DTLS, a message larger than
        // one 16384-byte record is refused outright, before any fragmenting.
        var ret = false;
        if ((jsonLen + CTRL_MSG_HDR_SIZE) > TLS_RECORD_SIZE &&
            _currentVpnGateway.Protocol.Equals("dtls"))
        {
            Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {jsonLen + CTRL_MSG_HDR_SIZE}"));
            return false;
        }

        // Payloads beyond the 16-bit length field are split into fragments. jsonLen drops the
        // compression byte again because each fragment carries it in byte 5. The first short write
        // stops the loop and returns false.
        if (jsonLen > ushort.MaxValue)
        {
            ret = true;
            var pos = 0;
            jsonLen--;
            var buf2 = new byte[MAX_PACKET_SIZE];
            while (pos < jsonLen)
            {
                buf2[0] = VpnTypeCtrl;
                buf2[1] = VpnSubTypeFragment;
                // Each fragment carries at most 65529 data bytes. Its length field is data plus
                // the 6-byte fragment header, and bytes 6 to 9 hold the data still to follow,
                // matching the receive-side checks.
                var plen = jsonLen - pos;
                if (plen > MAX_FRAGMENT_DATA_LEN)
                {
                    plen = MAX_FRAGMENT_DATA_LEN;
                }
                buf2[2] = (byte)((plen + CTRL_FRAGMENT_HDR_SIZE) / 256);
                buf2[3] = (byte)((plen + CTRL_FRAGMENT_HDR_SIZE) % 256);
                buf2[4] = VpnSubTypeJsonRpc;
                buf2[5] = buf[4];

                var len2 = jsonLen - pos - plen;
                buf2[6] = (byte)((len2 >> 24) & 0xff);
                buf2[7] = (byte)((len2 >> 16) & 0xff);
                buf2[8] = (byte)((len2 >> 8) & 0xff);
                buf2[9] = (byte)(len2 & 0xff);

                Array.Copy(buf, 5 + pos, buf2, 10, plen);
                var n = SslWrapper.shim_write(_tunnel, buf2, 10 + plen, WRITE_TIMEOUT_SECONDS);
                if (n != (10 + plen))
                {
                    ret = false;
                    break;
                }

                pos += plen;
            }
        }
        else
        {
            // Single packet: the length field covers compression byte plus payload, and success
            // means shim_write reported every byte written.
            buf[2] = (byte)(jsonLen / 256);
            buf[3] = (byte)(jsonLen % 256);
            ret = SslWrapper.shim_write(_tunnel, buf, CTRL_MSG_HDR_SIZE + jsonLen, WRITE_TIMEOUT_SECONDS) ==
                  (CTRL_MSG_HDR_SIZE + jsonLen);
        }
        return ret;
    }
}
