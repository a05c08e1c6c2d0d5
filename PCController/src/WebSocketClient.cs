/*
 * Keeps a Socket.IO connection to the server over a raw ClientWebSocket, handling the Engine.IO 4
 * text framing by hand. ConnectAsync opens the socket with the device code and identity in the
 * query string, reads the open handshake, sends the namespace connect packet and starts
 * ReceiveLoop on the thread pool. ReceiveLoop joins frames into whole messages and hands each one
 * to ProcessMessageAsync without awaiting it. ProcessMessageAsync answers pings and turns known
 * events into typed payloads raised through the public events. These events fire on thread-pool
 * threads, so handlers that touch the UI need UiSync.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PCController.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PCController;

public class WebSocketClient : IDisposable
{
    /// <summary>
    /// Replaced on each reconnect. IsConnected requires both _isConnected and an Open state, so a
    /// socket that closed underneath the flag still reads as disconnected.
    /// </summary>
    private ClientWebSocket? _webSocket;
    private readonly string _baseUrl;
    private readonly string _deviceCode;
    private readonly string _deviceIdentity;
    private CancellationTokenSource? _cancellationTokenSource;
    private bool _isConnected;
    private Task? _receiveTask;

    public event EventHandler<Command>? CommandReceived;
    public event EventHandler<DeviceRegistration>? DeviceInfoReceived;
    public event EventHandler<PcCountdownPayload>? PcCountdownReceived;
    public event EventHandler<PasscodeSyncPayload>? PasscodeSyncReceived;
    public event EventHandler<string>? ConnectionStatusChanged;
    public event EventHandler<string>? ErrorOccurred;

    public WebSocketClient(string baseUrl, string deviceCode, string deviceIdentity)
    {
        // Trailing slashes are dropped so the appended /socket.io path has a single separator.
        _baseUrl = baseUrl.TrimEnd('/');
        _deviceCode = deviceCode;
        _deviceIdentity = deviceIdentity;
    }

    public bool IsConnected => _isConnected && _webSocket?.State == WebSocketState.Open;

    /// <summary>
    /// Returns true once the socket is connected and the receive loop has started. On any failure
    /// it logs, raises ErrorOccurred and a Disconnected status, and returns false.
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        try
        {
            // An open socket is reused. A socket in a connecting, closing or aborted state is
            // closed if possible and disposed before a fresh one is made.
            if (_webSocket != null && _webSocket.State == WebSocketState.Open)
            {
                Logger.LogInfo(nameof(WebSocketClient), "Already connected");
                return true;
            }

            if (_webSocket != null && _webSocket.State != WebSocketState.Closed && _webSocket.State != WebSocketState.None)
            {
                try
                {
                    await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Reconnecting", CancellationToken.None);
                }
                catch { /* ignore */ }
                _webSocket.Dispose();
                _webSocket = null;
            }

            Logger.LogInfo(nameof(WebSocketClient), "Connecting to WebSocket", "URL: " + _baseUrl + "/socket.io/?EIO=4&transport=websocket");

            // Convert http:// to ws:// or https:// to wss://
            var wsBaseUrl = _baseUrl.Replace("http://", "ws://").Replace("https://", "wss://");
            
            // Build WebSocket URI with query parameters (single ? separator)
            var uri = new Uri($"{wsBaseUrl}/socket.io/?EIO=4&transport=websocket&deviceCode={Uri.EscapeDataString(_deviceCode)}&deviceIdentity={Uri.EscapeDataString(_deviceIdentity)}");

            _webSocket = new ClientWebSocket();
            // One token source covers the connect, the handshake read, the receive loop and the
            // pong sends, and DisconnectAsync cancels it.
            _cancellationTokenSource = new CancellationTokenSource();

            await _webSocket.ConnectAsync(uri, _cancellationTokenSource.Token);

            // Read initial handshake response
            var initialBuffer = new byte[1024];
            // The Engine.IO open packet is read in a single 1024-byte receive and only logged; its
            // contents, such as ping settings, are not used.
            var initialResult = await _webSocket.ReceiveAsync(new ArraySegment<byte>(initialBuffer), _cancellationTokenSource.Token);
            
            var handshakeMessage = Encoding.UTF8.GetString(initialBuffer, 0, initialResult.Count);
            Logger.LogInfo(nameof(WebSocketClient), "Initial handshake received", handshakeMessage);
            
            // Send Socket.IO EIO=4 CONNECT packet: 40
            var connectPacket = "40";
            var connectBuffer = Encoding.UTF8.GetBytes(connectPacket);
            await _webSocket.SendAsync(new ArraySegment<byte>(connectBuffer), WebSocketMessageType.Text, true, _cancellationTokenSource.Token);
            Logger.LogInfo(nameof(WebSocketClient), "Sent CONNECT packet", null);

            // The flag is set right after the connect packet is sent, before any acknowledgement
            // arrives; the server's '40' reply is only logged later in ProcessMessageAsync.
            _isConnected = true;
            ConnectionStatusChanged?.Invoke(this, "Connected");

            // Start receiving messages
            _receiveTask = Task.Run(() => ReceiveLoop(_cancellationTokenSource.Token));

            Logger.LogInfo(nameof(WebSocketClient), "WebSocket connected successfully");
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(nameof(WebSocketClient), "Connection failed", ex);
            ErrorOccurred?.Invoke(this, ex.Message);
            _isConnected = false;
            ConnectionStatusChanged?.Invoke(this, "Disconnected");
            return false;
        }
    }

    private async Task ReceiveLoop(CancellationToken cancellationToken)
    {
        var buffer = new byte[4096];
        var messageBuffer = new StringBuilder();

        try
        {
            // The loop ends when cancelled, when the socket leaves the Open state, or when the
            // server sends a Close frame. Every exit passes through finally, which clears the flag
            // and reports Disconnected.
            while (!cancellationToken.IsCancellationRequested && _webSocket?.State == WebSocketState.Open)
            {
                var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Logger.LogInfo(nameof(WebSocketClient), "WebSocket closed by server");
                    break;
                }

                var chunk = Encoding.UTF8.GetString(buffer, 0, result.Count);
                messageBuffer.Append(chunk);

                // Frames are appended until EndOfMessage, so a message larger than the 4096-byte
                // buffer is reassembled before it is processed.
                if (result.EndOfMessage)
                {
                    var message = messageBuffer.ToString();
                    messageBuffer.Clear();

                    // The task is discarded, so processing runs alongside the next receive and
                    // consecutive messages may be handled concurrently. Exceptions are caught and
                    // logged inside ProcessMessageAsync.
                    _ = ProcessMessageAsync(message);
                }
            }
        }
        catch (OperationCanceledException)
        {
            Logger.LogInfo(nameof(WebSocketClient), "Receive loop cancelled");
        }
        catch (Exception ex)
        {
            Logger.LogError(nameof(WebSocketClient), "Error in receive loop", ex);
            ErrorOccurred?.Invoke(this, ex.Message);
        }
        finally
        {
            _isConnected = false;
            ConnectionStatusChanged?.Invoke(this, "Disconnected");
        }
    }

    private async Task ProcessMessageAsync(string message)
    {
        try
        {
            Logger.LogInfo(nameof(WebSocketClient), "Message received", TruncateForLog(message));

            if (string.IsNullOrEmpty(message) || message.Length < 1)
                return;

            // The first character is the Engine.IO packet type and the rest is its payload. For
            // example, 42["command",{...}] gives type '4' and payload 2["command",{...}].
            var packetType = message[0];
            var payload = message.Length > 1 ? message.Substring(1) : "";

            // Socket.IO EIO=4 packet types:
            // 0: OPEN, 1: CLOSE, 2: PING, 3: PONG, 4: MESSAGE, 5: UPGRADE, 6: NOP
            switch (packetType)
            {
                case '2': // PING - must respond with PONG immediately
                    Logger.LogInfo(nameof(WebSocketClient), "PING received, sending PONG");
                    var pongMessage = "3";
                    var pongBuffer = Encoding.UTF8.GetBytes(pongMessage);
                    // The pong is skipped if the socket is no longer open, since sending on a
                    // closed socket would throw.
                    if (_webSocket != null && _webSocket.State == WebSocketState.Open)
                    {
                        await _webSocket.SendAsync(new ArraySegment<byte>(pongBuffer), WebSocketMessageType.Text, true, _cancellationTokenSource?.Token ?? CancellationToken.None);
                    }
                    break;

                case '4': // MESSAGE
                    // Inside a '4' message the next character is the Socket.IO type: '0' is the
                    // namespace connect acknowledgement, and '2' is an event whose JSON array
                    // holds the event name followed by its payload.
                    if (payload == "0")
                    {
                        Logger.LogInfo(nameof(WebSocketClient), "Connection acknowledged");
                    }
                    else if (payload.StartsWith("2"))
                    {
                        // Event message
                        var eventData = JsonConvert.DeserializeObject<JArray>(payload.Substring(1));
                        // Events with fewer than two elements, or with names not listed below, are
                        // dropped without logging.
                        if (eventData != null && eventData.Count >= 2)
                        {
                            var eventName = eventData[0]?.ToString();
                            var eventPayload = eventData[1];

                            if (eventName == "command")
                            {
                                var command = eventPayload.ToObject<Command>();
                                if (command != null)
                                {
                                    Logger.LogInfo(nameof(WebSocketClient), "===== COMMAND RECEIVED VIA WEBSOCKET =====");
                                    Logger.LogInfo(nameof(WebSocketClient), "Command Action", command.Action.ToUpper());
                                    Logger.LogInfo(nameof(WebSocketClient), "Table ID", command.TableId ?? "N/A");
                                    Logger.LogInfo(nameof(WebSocketClient), "Timestamp", command.Timestamp ?? "N/A");
                                    Logger.LogInfo(nameof(WebSocketClient), "Has QR payload", string.IsNullOrEmpty(command.QrCodeBase64) ? "no" : "yes");
                                    Logger.LogInfo(nameof(WebSocketClient), "Invoking CommandReceived event...");
                                    // Handlers run synchronously here, so a slow handler delays
                                    // this message's processing but not the receive loop.
                                    CommandReceived?.Invoke(this, command);
                                    Logger.LogInfo(nameof(WebSocketClient), "===== COMMAND PROCESSING COMPLETE =====");
                                }
                                else
                                {
                                    Logger.LogWarning(nameof(WebSocketClient), "Failed to deserialize command from payload");
                                }
                            }
                            else if (eventName == "table:pc-countdown")
                            {
                                var countdown = eventPayload.ToObject<PcCountdownPayload>();
                                if (countdown != null)
                                {
                                    Logger.LogInfo(nameof(WebSocketClient), "PC countdown", $"{countdown.Status} | {countdown.RemainingSeconds}s | stop={countdown.StopSessionOnDue}");
                                    PcCountdownReceived?.Invoke(this, countdown);
                                }
                            }
                            else if (eventName == "passcode-sync")
                            {
                                var sync = eventPayload.ToObject<PasscodeSyncPayload>();
                                if (sync != null)
                                {
                                    Logger.LogInfo(nameof(WebSocketClient), "Passcode sync received", "version=" + sync.Version);
                                    PasscodeSyncReceived?.Invoke(this, sync);
                                }
                            }
                            else if (eventName == "connected")
                            {
                                // Server sends device info in connected event
                                var deviceInfo = eventPayload.ToObject<DeviceRegistration>();
                                if (deviceInfo != null)
                                {
                                    Logger.LogInfo(nameof(WebSocketClient), "Device info received", "TableId: " + (deviceInfo.TableId ?? "null"));
                                    DeviceInfoReceived?.Invoke(this, deviceInfo);
                                }
                            }
                        }
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(nameof(WebSocketClient), "Error processing message", ex, "Message: " + message);
        }
    }

    public async Task DisconnectAsync()
    {
        // Cancelling first ends ReceiveLoop's pending ReceiveAsync. An open socket is then closed,
        // and the loop is awaited so its finally has run before Disconnected is reported again
        // here.
        try
        {
            _cancellationTokenSource?.Cancel();

            if (_webSocket != null && _webSocket.State == WebSocketState.Open)
            {
                await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client closing", CancellationToken.None);
            }

            if (_receiveTask != null)
            {
                await _receiveTask;
            }

            _isConnected = false;
            ConnectionStatusChanged?.Invoke(this, "Disconnected");
            Logger.LogInfo(nameof(WebSocketClient), "WebSocket disconnected");
        }
        catch (Exception ex)
        {
            Logger.LogError(nameof(WebSocketClient), "Error disconnecting", ex);
        }
    }

    public void Dispose()
    {
        // Waits up to one second for the disconnect before disposing the socket and the token
        // source.
        DisconnectAsync().Wait(1000);
        _webSocket?.Dispose();
        _cancellationTokenSource?.Dispose();
    }

    private static string TruncateForLog(string? message, int max = 200)
    {
        if (string.IsNullOrEmpty(message))
            return "";
        // Any message that mentions qrCodeBase64 or is longer than max gets shortened. Over max,
        // the first max characters plus the total length are kept; otherwise the text is replaced
        // by a redaction note. With max 200, a 150-character message containing qrCodeBase64
        // becomes [payload redacted].
        if (message.IndexOf("qrCodeBase64", StringComparison.OrdinalIgnoreCase) >= 0 || message.Length > max)
            return message.Length > max
                ? $"{message.Substring(0, max)}… ({message.Length} chars, truncated)"
                : "[payload redacted]";
        return message;
    }
}
