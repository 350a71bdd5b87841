/*
 * Provides an ICommunication connection whose TLS work is done in the native shim through
 * SslWrapper. The connection is tracked by the uint handle _czHandle, where 0 means not connected.
 * Connect resolves the target, splits it into an optional host name and an IP string, and opens
 * the handle with optional SPA credentials. Send and Read then move bytes through that handle and
 * zero the buffers they are done with. A failed read or write fetches the native error, logs it,
 * disposes the handle and throws SslConnectException; only synchronous I/O is supported.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Ssl.Exceptions;
using Shared.Utility.Url;
using Shared.Vpn;

namespace Shared.Ssl
{
    public class SslSocket : ICommunication
    {
        private readonly Uri _url;
        private readonly string _validationCertificate;
        private readonly SpaConfig _spa;
        private readonly int _timeout;
        private readonly string _overrideSrcIp;
        private readonly string _debugName;

        /// <summary>
        /// Native connection handle; it is 0 before Connect and after Dispose, and every I/O method
        /// checks it first.
        /// </summary>
        private uint _czHandle;

        private readonly object _disposeLock = new object();

        /// <summary>
        /// Set on a successful connect; LogErrorMaybe uses it to pick the log level for I/O
        /// failures.
        /// </summary>
        private DateTime _connectionTime;

        public SslSocket(Uri url, string validationCertificate, SpaConfig spa, string overrideSrcIp = null, int? timeout = null, string debugName = "")
        {
            _debugName = debugName;
            _url = url;
            _validationCertificate = validationCertificate;
            _spa = spa;
            _overrideSrcIp = overrideSrcIp;
            // Passed unchanged to shim_connect, shim_read and shim_write; Read adds extraTimeout
            // to it.
            _timeout = timeout ?? 10;
        }

        public void Connect(string ipAddress = null)
        {
            if (_czHandle != 0)
            {
                Log.Debug($@"{DebugInformation()} : Connect: Connecting on a already used czHandle");
                throw new InvalidOperationException("There is already existing handle.");
            }
            string hostName = "";
            string ipAsString = _url.Host;

            // An explicit ipAddress skips the lookup; otherwise UrlLookup supplies the address,
            // and a null result means resolution failed.
            var lookupAddress = ipAddress ?? UrlLookup.Lookup(_url)?.Host;
            if (lookupAddress == null)
            {
                throw new DnsNotResolvedException("Failed to resolve hostname.");
            }

            IPAddress ipAddressObject;
            // IPv6 literals are bracketed to match the form Uri.Host uses, so an unchanged host
            // compares equal below.
            if (lookupAddress.Contains(":"))
            {
                lookupAddress = "[" + lookupAddress + "]";
            }
            if (lookupAddress != _url.Host)
            {
                if (!_url.Host.Contains(":") && !IPAddress.TryParse(_url.Host, out ipAddressObject))
                {
                    hostName = _url.Host;
                }

                ipAsString = lookupAddress;
            }

            // The native side receives the bare address without brackets.
            ipAsString = ipAsString.Replace("[", "").Replace("]", "");

            Log.Info($"Trying to connect '{hostName}/{ipAsString}' with SPA key name '{_spa?.Name}'.");

            // Without an SPA config no SPA credentials are sent; otherwise the mode is udp-tcp
            // with the config's name and key.
            var spaMode = _spa == null ? "none" : "udp-tcp";
        
            // The URL host is passed as the id argument, tunnel and dtls are off, and no client
            // certificate is given.
            _czHandle = SslWrapper.shim_connect(_url.Host, hostName, ipAsString, _url.Port, _timeout, 
                false, false, null, _validationCertificate,
                spaMode, _spa?.Name, _spa?.Key, _overrideSrcIp, null, out VpnDriverError vpnDriverError);
        
            // A zero handle means failure; the driver error code is converted into the exception
            // that is thrown.
            if (_czHandle == 0) 
            {
                Log.Info($"{DebugInformation()} : Connection failed. {vpnDriverError.ToLogString()}");
                throw vpnDriverError.VpnErrorCode.ToException();
            }

            Log.Debug($"{DebugInformation()} : Connect: Connected {_debugName}");
            _connectionTime = DateTime.Now;
        }
    
        public void Send(Byte[] data)
        {
            if (_czHandle == 0) {
                Log.Debug($"{DebugInformation()} : Send: Tried to send on a closed socket");
                throw new SslConnectException("Socket is not connected.");
            }
            if (Log.IsDumpEnabled)
            {
                var asString = BufferAsString(data);
                Log.Dump($"{DebugInformation()} : Send: octetCount {data.Length}, data: '{asString}'");
            }

            var octetsWritten = SslWrapper.shim_write(_czHandle, data, data.Length, _timeout);
            // The caller's array is zeroed once it is written, so it holds no data after Send. Its
            // Length is unchanged, so the check below still compares against the original size.
            Array.Clear(data, 0, data.Length);
            // Any short write counts as a failure and closes the connection.
            if (octetsWritten != data.Length) {  
                SslWrapper.shim_get_last_error(_czHandle, out VpnDriverError error);
                
                LogErrorMaybe($"{DebugInformation()}: Send failed. Bytes written '{octetsWritten}' is not equal to '{data.Length}'. {error.ToLogString()}");

                Dispose();
                throw new SslConnectException( I18NHelper.Localize("Exception.ConnectionFail"));
            }
        }

        public Task SendAsync(byte[] data)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Newline and carriage return count as printable, so line-based text is still dumped as
        /// text.
        /// </summary>
        private static bool IsPrintableString(string str)
        {
            foreach (var c in str)
            {
                if (Char.IsControl(c) && c != '\n' && c != '\r')
                {
                    return false;
                }
            }

            return true;
        }

        private static string BufferAsString(byte[] receivedBuffer)
        {
            string responseAsString = Encoding.UTF8.GetString(receivedBuffer, 0, receivedBuffer.Length);
            if (IsPrintableString(responseAsString))
            {
                return responseAsString;
            }
            // Data that is not printable is dumped as Base64 instead of raw characters.
            return Convert.ToBase64String(receivedBuffer);
        }
    
        public byte[] Read(int extraTimeout = 0)
        {
            if (_czHandle == 0)
            {
                Log.Debug($"{DebugInformation()} : Read: Tried to read on a closed socket.");
                throw new SslConnectException("Socket is not connected.");
            }

            // Only octetCount bytes are returned, and the whole buffer is zeroed after copying.
            var receivedBuffer = new byte[16384];
        
            var octetCount = SslWrapper.shim_read(_czHandle, receivedBuffer, receivedBuffer.Length, _timeout + extraTimeout);
            // A count of zero or less is handled as a failure.
            if (octetCount > 0)
            {
                var data = new byte[octetCount];
                Array.Copy(receivedBuffer, data, octetCount);
                Array.Clear(receivedBuffer, 0, receivedBuffer.Length);
                if (Log.IsDumpEnabled)
                {
                    var asString = BufferAsString(data);
                    Log.Dump($"{DebugInformation()} : Read: octetCount {octetCount}, data: '{asString}'");
                }
                return data;
            }

            SslWrapper.shim_get_last_error(_czHandle, out VpnDriverError vpnDriverError);
            
            LogErrorMaybe(DebugInformation() + ": Read failed: '" + vpnDriverError.ToLogString() + "'");
            
            Dispose();
            throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
        }
        
        public Task<byte[]> ReadAsync()
        {
            throw new NotSupportedException();
        }

        private string DebugInformation()
        {
            var managedThreadId = Thread.CurrentThread.ManagedThreadId;
            return $"{_debugName} {PrintAddress()} H{_czHandle} [[{managedThreadId}]]"; 
        }

        public void Dispose()
        {
            lock (_disposeLock)
            {
                // Checking under the lock makes repeated or concurrent Dispose calls disconnect
                // the handle at most once.
                if (_czHandle != 0)
                {
                    Log.Debug($"{DebugInformation()} : Dispose {_debugName}");
                    SslWrapper.shim_disconnect(_czHandle);
                    _czHandle = 0;
                }
            }
        }

        private string PrintAddress()
        {
            var output = "";
            if (_url != null)
            {
                output = output + " (" + _url.Host + ":" + _url.Port + ")";
            }

            return output;
        }

        private void LogErrorMaybe(string error)
        {
            // Failures within 10 seconds of connecting are logged at Info and later ones at Debug.
            // A read failing 3 seconds after connect goes to Info; one failing after 30 seconds
            // goes to Debug.
            if (_connectionTime < DateTime.Now.Subtract(new TimeSpan(0, 0, 0, 10)))
            {
                Log.Debug(error);
            }
            else {
                Log.Info(error);
            }
        }
    }
}
