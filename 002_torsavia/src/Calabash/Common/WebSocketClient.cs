/*
 * Wraps one accepted socket under a random id. The receive loop first calls the route handler's
 * connect callback. It then joins fragments into whole messages and passes each to the data
 * callback with its text or binary type. At the end it raises OnClosed and the handler's closed
 * callback. Send and Close share one semaphore, so they never use the socket at the same time.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Calabash.Common
{
    /// <summary>
    /// One accepted WebSocket connection. Receive hands each whole message to the handler of the
    /// route until the connection ends; sends and the close are serialised, as a WebSocket allows
    /// only one send at a time. Close sends the close frame without waiting for the answer, which
    /// the receive loop takes.
    /// </summary>
    internal class WebSocketClient : IWebSocketClient
    {
        private readonly WebSocket socket;
        /// <summary>
        /// With an initial and maximum count of 1, this works as an async mutex taken by Send and
        /// Close.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public WebSocketClient(WebSocket socket)
        {
            this.socket = socket;
            // The "N" format gives 32 hex digits with no dashes.
            this.Id = Guid.NewGuid().ToString("N");
        }

        public string Id { get; }

        public event EventHandler OnClosed;

        public async Task Send(byte[] data, MessageType msgType)
        {
            var type = msgType == MessageType.Text ? WebSocketMessageType.Text : WebSocketMessageType.Binary;
            await this.sendLock.WaitAsync();
            try
            {
                // Each call sends the whole array as a single message, with the end-of-message
                // flag set.
                await this.socket.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None);
            }
            finally
            {
                this.sendLock.Release();
            }
        }

        public async Task Close()
        {
            await this.sendLock.WaitAsync();
            try
            {
                // CloseOutputAsync is only valid in these states. Once our close has been sent, or
                // the socket is closed or aborted, Close does nothing, so calling it twice is
                // harmless.
                if (this.socket.State == WebSocketState.Open || this.socket.State == WebSocketState.CloseReceived)
                {
                    await this.socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                }
            }
            finally
            {
                this.sendLock.Release();
            }
        }

        internal async Task Receive(IWebSocketMessageHandler handler, ILogger logger, CancellationToken cancellationToken)
        {
            var buffer = new byte[4096];
            // Collects the fragments of one message across receives. It is reset after each whole
            // message, so a message larger than the 4096-byte buffer still reaches the handler in
            // one piece.
            var message = new MemoryStream();
            try
            {
                handler.OnClientConnect?.Invoke(this);
                while (this.socket.State == WebSocketState.Open)
                {
                    var result = await this.socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                    // A close frame from the peer moves the socket to CloseReceived. Close then
                    // sends the answer, and the loop ends.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await this.Close();
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    var data = message.ToArray();
                    // SetLength(0) empties the stream for the next message, while data keeps its
                    // own copy made by ToArray.
                    message.SetLength(0);
                    var type = result.MessageType == WebSocketMessageType.Text ? MessageType.Text : MessageType.Binary;
                    try
                    {
                        // If the handler throws, the error is logged and the connection keeps
                        // receiving.
                        handler.OnCleintData?.Invoke(this, data, type);
                    }
                    catch (Exception err)
                    {
                        logger.Error($"websocket client:{this.Id} message handling failed: {err}");
                    }
                }
            }
            catch (Exception err) when (err is WebSocketException || err is OperationCanceledException)
            {
                // A dropped connection or a cancelled token ends the loop with only a debug entry.
                // Other exceptions reach the caller once finally has run.
                logger.Debug($"websocket client:{this.Id} connection ended: {err.Message}");
            }
            finally
            {
                // Runs on every way out of the loop, whether the socket stopped being open, a
                // close frame arrived or an exception was thrown.
                this.OnClosed?.Invoke(this, EventArgs.Empty);
                handler.OnClientClosed?.Invoke(this);
            }
        }
    }
}
