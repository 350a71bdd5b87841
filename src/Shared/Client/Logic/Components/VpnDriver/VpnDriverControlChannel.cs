/*
 * Exposes one site's share of the driver control channel as a text message stream. Incoming
 * messages for all sites arrive through IVpnDriverControlChannelCommunication; those for _siteId
 * are serialized to JSON and queued in an unbounded channel, which ReadMessage and
 * ReadMessageAsync drain. Outgoing text is collected until it contains a newline, then parsed as
 * JSON and sent tagged with the site id. A lost driver connection, a control-channel error for
 * this site, or Dispose cancels the shared token, which turns pending and later reads into
 * IOException.
 */
using System;
using System.Text.Json;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Communication.Rpc;
using Shared.Utility;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.VpnDriver
{
    using Serializer = Utility.Json.Serializer;

    public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
    {
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
        private readonly string _siteId;

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Unbounded, so queuing from the driver callback never waits on a reader.
        /// </summary>
        private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();
        /// <summary>
        /// Holds partial outgoing text between SendMessage calls; only touched under _writeLock.
        /// </summary>
        private string _sendBuffer = "";
        private readonly object _writeLock = new object();

        public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
        {
            _siteId = siteId;
            _vpnDriverCommunication = vpnDriverCommunication;
            vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
            vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
            vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
        }

        private void FilterIncomingMessage(string siteId, object message)
        {
            if (siteId != _siteId)
            {
                return;
            }
            
            var json = Serializer.ToJson(message);
            try
            {
                // Once Dispose has completed the writer, a late message is not queued.
                _incomingMessages.Writer.TryWrite(json);
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        private void ConnectionChanged(bool connected)
        {
            if (!connected)
            {
                _cancellationTokenSource.Cancel();
            }
        }

        private void Disconnect(string siteId)
        {
            if (siteId != _siteId)
            {
                return;
            }
            _cancellationTokenSource.Cancel();
        }

        public string ReadMessage()
        {
            try
            {
                // Blocks the calling thread until a message arrives. Cancellation maps to a
                // lost-connection IOException. ChannelClosedException can only come after Dispose
                // completes the writer and the queue is empty.
                return _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token).AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        public async Task<string> ReadMessageAsync()
        {
            try
            {
                return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        /// <summary>
        /// Example: "{\"a\":" is only stored, then "1}\n" finds the newline and sends {"a":1} as
        /// one message. The whole buffer, not just the text up to the newline, is parsed as one
        /// JSON document. The buffer is cleared before parsing, so if the parse throws, that text
        /// is gone.
        /// </summary>
        public void SendMessage(string message)
        {
            lock (_writeLock)
            {
                _sendBuffer += message;

                var newLineIndex = _sendBuffer.IndexOf('\n');
                if (newLineIndex == -1)
                {
                    return;
                }

                var messageToSendToDriver = _sendBuffer;
                _sendBuffer = "";

                var parsed = JsonDocument.Parse(messageToSendToDriver);

                var contract = new VpnDriverControlChannelMessageContract
                {
                    SiteId = _siteId,
                    Message = parsed
                };
                _vpnDriverCommunication.SendControlChannelMessage(contract);
            }
        }

        public Task SendMessageAsync(string message)
        {
            // Runs SendMessage on the thread pool; _writeLock keeps concurrent appends from
            // interleaving inside the buffer.
            return Task.Run(() => SendMessage(message));
        }


        /// <summary>
        /// Detaches from driver events first so no new messages arrive. It then cancels pending
        /// reads and completes the writer. A ThreadAbortException during teardown is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
                _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
                _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
                _cancellationTokenSource.Cancel();
                _incomingMessages.Writer.Complete();
            }
            catch (ThreadAbortException)
            {
            }
        }
    }
}
