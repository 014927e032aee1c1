using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BranoMex.Models;
using BranoMex.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BranoMex
{
    public class WebSocketManager : IDisposable
    {
        // ClientWebSocket is not reentrant: a second SendAsync while one is pending
        // throws "There is already one pending SendAsync", and concurrent binary
        // sends can interleave frame bytes. Serialize all outgoing sends.
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        // Transport mode label; purely informational.
        public string TransportMode { get; set; } = "Relay";
        public const string DefaultServerUrl = "wss://relay.example";
        private ClientWebSocket _socket = new ClientWebSocket();
        private CancellationTokenSource _receiveCts;
        // Leading 0xE2 marks a *sealed* binary frame: [0xE2][seal(frame)], where the
        // inner frame is the unchanged raw frame.
        public const byte SealedBinaryMarker = 0xE2;

        // Inbound size cap while reassembling a message. With no cap a peer
        // could drive this process to OOM. 16 MiB keeps the worst case bounded.
        private const int MaxIncomingMessageBytes = 16 * 1024 * 1024;
        public event EventHandler<WsMessage> MessageReceived;
        public event EventHandler<ReadOnlyMemory<byte>> BinaryReceived;
        public event EventHandler Disconnected;

        /// <summary>
        /// Payloads raised here reach subscribers directly, without the marker check and open step
        /// that the receive loop applies.
        /// </summary>
        public void RaiseBinaryReceived(ReadOnlyMemory<byte> payload)
        {
            BinaryReceived?.Invoke(this, payload);
        }

        /// <summary>How long the last framed binary send waited for the send lock vs on the socket.</summary>
        public readonly record struct SendTiming(double LockWaitMs, double SocketSendMs);
        public SendTiming LastBinarySendTiming => _lastBinarySendTiming;
        private SendTiming _lastBinarySendTiming;

        /// <summary>
        /// Reads whichever socket is current. Before the first ConnectAsync, the initial
        /// never-connected socket is not Open, so this is false.
        /// </summary>
        public bool IsConnected => _socket.State == WebSocketState.Open;

        // --- peer E2E crypto (keyed by remote peer id) -----------------------
        private readonly object _e2eLock = new object();
        private readonly Dictionary<string, DirectCrypto> _e2e = new Dictionary<string, DirectCrypto>();

        /// <summary>Installs the E2E crypto for a peer, disposing any previous one.</summary>
        public void SetSessionCrypto(string peerId, DirectCrypto crypto)
        {
            lock (_e2eLock)
            {
                // Ownership of the passed crypto moves to this manager. A replaced instance is
                // disposed under the lock, so no reader can pick up the old one after the swap.
                if (_e2e.TryGetValue(peerId, out var old)) old.Dispose();
                _e2e[peerId] = crypto;
            }
        }

        public void ClearSessionCrypto(string peerId)
        {
            lock (_e2eLock)
            {
                if (_e2e.Remove(peerId, out var c)) c.Dispose();
            }
        }

        public bool IsSealed(string peerId)
        {
            if (peerId == null) return false;
            lock (_e2eLock) return _e2e.ContainsKey(peerId);
        }

        /// <summary>
        /// A null peer id never has a session, so it maps to "no crypto" and the message goes out
        /// plain.
        /// </summary>
        private DirectCrypto CryptoFor(string peerId)
        {
            if (peerId == null) return null;
            lock (_e2eLock) return _e2e.TryGetValue(peerId, out var c) ? c : null;
        }

        // Binary frames are sealed only when exactly one sealed session exists; ambiguous cases fail closed.
        private DirectCrypto SoleCrypto(out bool ambiguous)
        {
            lock (_e2eLock)
            {
                ambiguous = _e2e.Count > 1;
                return _e2e.Count == 1 ? _e2e.Values.First() : null;
            }
        }

        /// <summary>
        /// Payload types allowed to cross the server unsealed WHILE a crypto
        /// session is set.
        /// </summary>
        private static readonly HashSet<string> PlainAllowed = new HashSet<string> { "Disconnect", "SessionPing", "SessionPong", "Sealed" };

        // Timeout for the TCP + TLS + WebSocket-upgrade handshake to the
        // relay; an unresponsive host would otherwise pin the connect flow.
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

        public async Task ConnectAsync(string serverUrl = DefaultServerUrl)
        {
            // Cancel first so the old receive loop sees a cancelled token when the abort below
            // ends it, and stays quiet instead of raising Disconnected.
            _receiveCts?.Cancel();

            // Close any previous (possibly half-dead) socket before opening a
            // new one, so it cannot linger until GC.
            var previous = _socket;
            try { previous.Abort(); } catch { }
            try { previous.Dispose(); } catch { }

            var socket = new ClientWebSocket();
            // Keep-alive so an idle WebSocket does not die silently.
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            using (var connectCts = new CancellationTokenSource(ConnectTimeout))
            {
                try
                {
                    await socket.ConnectAsync(new Uri(serverUrl), connectCts.Token);
                }
                catch
                {
                    // Don't leak the half-open socket on a timeout/failure.
                    socket.Dispose();
                    throw;
                }
            }
            // Published only after the handshake succeeds. On failure, _socket still holds the
            // aborted previous socket, so sends keep returning early.
            _socket = socket;

            _receiveCts = new CancellationTokenSource();
            // The loop gets its own socket and token, so a later reconnect that swaps _socket
            // cannot redirect a loop that is still running.
            _ = ReceiveLoopAsync(socket, _receiveCts.Token);
        }

        public async Task SendAsync(WsMessage message)
        {
            // Snapshot once so the state check and the send below use the same socket even if
            // ConnectAsync swaps it meanwhile.
            var socket = _socket;
            if (socket.State != WebSocketState.Open)
                return;

            var peerId = message.TargetId;
            var crypto = CryptoFor(peerId);

            if (crypto != null && !PlainAllowed.Contains(message.Type))
            {
                // The inner JSON keeps TargetId. The outer envelope repeats it in the clear so the
                // relay can still route the frame.
                var innerJson = JsonConvert.SerializeObject(message);
                message = new WsMessage
                {
                    Type = "Sealed",
                    TargetId = peerId,
                    Sealed = Convert.ToBase64String(crypto.Seal(Encoding.UTF8.GetBytes(innerJson)))
                };
            }

            var json = JsonConvert.SerializeObject(message);
            var bytes = Encoding.UTF8.GetBytes(json);
            // Sealing and serializing happen before taking the lock, which keeps the lock held
            // only for the socket write.
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception)
            {
                // Best-effort: the socket may be closed/aborted between the
                // state check and the send, or during shutdown.
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task SendBinaryAsync(ReadOnlyMemory<byte> payload)
        {
            var socket = _socket;
            if (socket.State != WebSocketState.Open)
                return;

            // Binary frames carry no peer id. They are sealed when exactly one session is installed
            // and dropped when several are; with none, the payload goes out as given.
            var crypto = SoleCrypto(out var ambiguous);
            if (ambiguous)
                return;
            if (crypto != null)
            {
                // Sealed binary frame: [0xE2][seal(inner frame)]. The receive
                // loop removes the marker BEFORE inspecting the inner byte.
                var sealed_ = crypto.Seal(payload.Span);
                // One extra byte for the marker. For example, 100 sealed bytes become a 101-byte
                // frame.
                var wrapped = new byte[1 + sealed_.Length];
                wrapped[0] = SealedBinaryMarker;
                Buffer.BlockCopy(sealed_, 0, wrapped, 1, sealed_.Length);
                payload = wrapped;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            await _sendLock.WaitAsync().ConfigureAwait(false);
            // Lock wait and socket time are timed separately. The timing is updated only when a
            // send actually completes, so a skipped or failed send leaves the previous value.
            var lockWaitMs = sw.Elapsed.TotalMilliseconds;
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    sw.Restart();
                    await socket.SendAsync(payload, WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
                    _lastBinarySendTiming = new SendTiming(lockWaitMs, sw.Elapsed.TotalMilliseconds);
                }
            }
            catch (Exception)
            {
                // Best-effort, see SendAsync.
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken token)
        {
            // Reused across loop iterations: a fresh 64 KB array per receive is
            // pure GC churn on the hottest loop. The frame bytes are copied out
            // of this buffer before the next receive.
            var buffer = new byte[64 * 1024];
            bool fatal = false;
            try
            {
                while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        // Passing the token lets CloseAsync, Dispose or a reconnect interrupt a
                        // pending receive; that surfaces as OperationCanceledException.
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            DebugLog.Write("Socket", $"server closed connection: status={result.CloseStatus} desc={result.CloseStatusDescription}");
                            try
                            {
                                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            }
                            catch
                            {
                            }
                            // A cancelled token means the close was requested locally, so no
                            // Disconnected event is raised.
                            if (!token.IsCancellationRequested)
                            {
                                fatal = true; // Disconnected is raised here, exactly once
                                Disconnected?.Invoke(this, EventArgs.Empty);
                            }
                            return;
                        }

                        ms.Write(buffer, 0, result.Count);
                        // The cap is checked after each chunk is appended, so up to one buffer (64
                        // KB) past 16 MiB may be held before the throw. The throw ends the loop
                        // through the general catch, which then raises Disconnected.
                        if (ms.Length > MaxIncomingMessageBytes)
                            throw new InvalidOperationException("incoming message exceeds the size limit");
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        // Empty binary messages are dropped. This also guarantees Span[0] below
                        // has a byte to read.
                        if (ms.Length > 0)
                        {
                            // GetBuffer avoids a copy. The length is bounded by ms.Length because
                            // the underlying array can be larger. Each message gets a fresh
                            // stream, so this array is not overwritten by the next receive.
                            var payload = new ReadOnlyMemory<byte>(ms.GetBuffer(), 0, (int)ms.Length);
                            // Binary frames arrive with no peer id: with exactly one session, that
                            // session opens; with several, no session can be told, so the frame is
                            // dropped.
                            var crypto = SoleCrypto(out var ambiguous);
                            if (ambiguous) continue;
                            if (crypto != null)
                            {
                                // While a session exists, unmarked frames are never delivered, so
                                // plaintext cannot be passed off as session data.
                                if (payload.Span[0] != SealedBinaryMarker) continue; // plaintext alias: drop
                                var opened = crypto.Open(payload.Span.Slice(1));
                                if (opened == null) continue; // failed open: drop
                                payload = opened;
                            }
                            try { BinaryReceived?.Invoke(this, payload); }
                            catch (Exception handlerEx)
                            {
                                // A throwing subscriber must not kill the socket loop.
                                DebugLog.Write("Socket", $"BinaryReceived handler threw: {handlerEx.GetType().Name} {handlerEx.Message}");
                            }
                        }
                        continue;
                    }

                    // Close frames return earlier, so anything that is not Binary here is treated
                    // as UTF-8 text.
                    var rawMessage = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    WsMessage message = null;
                    try
                    {
                        message = JsonConvert.DeserializeObject<WsMessage>(rawMessage);
                    }
                    catch (JsonException)
                    {
                        // Malformed frame: drop it rather than dispatching null.
                    }

                    // --- crypto demux -------------------------------------
                    if (message != null && message.FromId != null)
                    {
                        var crypto = CryptoFor(message.FromId);
                        if (message.Type == "Sealed")
                        {
                            // A sealed frame from a peer with no installed session cannot be
                            // opened and is dropped.
                            message = crypto == null ? null : Unseal(crypto, message);
                        }
                        else if (crypto != null && !PlainAllowed.Contains(message.Type))
                        {
                            DebugLog.Write("Socket", $"dropped unsealed '{message.Type}' in a sealed session");
                            message = null;
                        }
                    }
                    else if (message != null && message.Type == "Sealed")
                    {
                        // Messages without FromId skip the session check unless they claim to be
                        // sealed.
                        message = null; // Sealed frames must name their peer
                    }

                    if (message != null)
                    {
                        try
                        {
                            MessageReceived?.Invoke(this, message);
                        }
                        catch (Exception handlerEx)
                        {
                            // A throwing subscriber must not kill the socket loop.
                            DebugLog.Write("Socket", $"MessageReceived handler threw for '{message.Type}': {handlerEx.GetType().Name} {handlerEx.Message}\n{handlerEx.StackTrace}");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // normal shutdown
            }
            catch (Exception ex)
            {
                DebugLog.Write("Socket", $"receive loop ended: {ex.GetType().Name} {ex.Message} (state={socket.State}, closeStatus={socket.CloseStatus}, desc={socket.CloseStatusDescription})\n{ex.StackTrace}");
            }

            // Whatever ended the loop is logged and announced, unless it was
            // already announced or the loop was cancelled.
            if (!fatal && !token.IsCancellationRequested)
            {
                DebugLog.Write("Socket", $"raising Disconnected (state={socket.State}, closeStatus={socket.CloseStatus}, desc={socket.CloseStatusDescription})");
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Unseals a peer frame strictly: AEAD-authenticated, the inner sender is
        /// taken from the outer frame, the target is cleared, and inner frames
        /// cannot nest.
        /// </summary>
        private static WsMessage Unseal(DirectCrypto crypto, WsMessage outer)
        {
            // Empty content is rejected up front. Bad base64 throws FormatException, which is
            // caught below and yields null.
            if (string.IsNullOrEmpty(outer.Sealed)) return null;
            try
            {
                var innerBytes = crypto.Open(Convert.FromBase64String(outer.Sealed));
                if (innerBytes == null) return null;
                var inner = JsonConvert.DeserializeObject<WsMessage>(Encoding.UTF8.GetString(innerBytes));
                // Rejecting a nested "Sealed" stops one envelope from smuggling another through
                // the demux.
                if (inner == null || inner.Type == "Sealed") return null;
                // The unsealed message is filed under the peer whose session
                // opened it, never under a field the peer could forge.
                inner.FromId = outer.FromId;
                // Cleared so the unsealed message never carries a routing target chosen inside the
                // sealed payload.
                inner.TargetId = null;
                return inner;
            }
            catch (FormatException) { return null; }
            catch (JsonException) { return null; }
        }

        public async Task CloseAsync()
        {
            // Cancelling before closing makes the receive loop end without raising Disconnected.
            _receiveCts?.Cancel();
            var socket = _socket;
            if (socket.State == WebSocketState.Open)
            {
                try
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", CancellationToken.None);
                }
                catch
                {
                    // Peer may already be gone; shutdown continues regardless.
                }
            }
        }

        public void Dispose()
        {
            _receiveCts?.Cancel();
            try
            {
                _socket.Dispose();
            }
            catch
            {
                // Best-effort disposal at shutdown.
            }
            lock (_e2eLock)
            {
                // Every installed crypto is disposed, and the dictionary is left empty.
                foreach (var c in _e2e.Values) c.Dispose();
                _e2e.Clear();
            }
        }
    }
}
