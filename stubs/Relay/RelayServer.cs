// Stand-in for the BranoMex relay server: IDs, message routing between programs, sessions,
// the UDP address echo, a plain sign-in (link code page, account link, contacts), the free plan
// for every device and server load for an admin account, in memory.

using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BranoMex.Relay;

/// <summary>
/// A running relay stand-in: WebSocket at "/", the pages "/link" and "/dashboard.html" on the same
/// port, and a UDP socket that answers each datagram with the sender's "ip:port".
/// </summary>
public sealed class RelayServer : IAsyncDisposable
{
    private const int LinkCodeSeconds = 600;
    // Link codes leave out 0/O and 1/I, which read alike.
    private const string LinkCodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private static readonly TimeSpan StatsInterval = TimeSpan.FromSeconds(5);

    private readonly object _lock = new();
    private readonly Dictionary<string, string?> _deviceById = new();
    private readonly Dictionary<string, RelayClient> _online = new();
    private readonly Dictionary<string, (string Id, DateTime Expires)> _linkCodes = new();
    // Each device token's account and the device (hash) it was issued to.
    private readonly Dictionary<string, (string Email, string? Device)> _linkByToken = new();
    private readonly Dictionary<string, JsonNode?> _contactsByEmail = new();
    private readonly WebApplication _app;
    private readonly UdpClient _udp;
    private readonly string _authority;
    private readonly string? _adminEmail;

    private RelayServer(WebApplication app, UdpClient udp, string? adminEmail)
    {
        _app = app;
        _udp = udp;
        _adminEmail = adminEmail;
        // The bound address as host:port, with the port Kestrel chose when 0 was asked for.
        _authority = new Uri(app.Urls.First()).Authority;
    }

    /// <summary>The WebSocket address for the program's Server setting, e.g. ws://127.0.0.1:8080.</summary>
    public string Url => "ws://" + _authority;

    /// <summary>The UDP port of the address echo (the port chosen when 0 was asked for).</summary>
    public int StunPort => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    /// <summary>
    /// Starts the relay on address:port (TCP) and address:stunPort (UDP); port 0 takes a free one.
    /// An account linked with adminEmail is an admin.
    /// </summary>
    public static async Task<RelayServer> StartAsync(string address, int port, int stunPort, string? adminEmail = null)
    {
        var ip = IPAddress.Parse(address);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(o => o.Listen(ip, port));
        var app = builder.Build();
        RelayServer? server = null;
        app.UseWebSockets();
        app.Map("/", ctx => server!.AcceptAsync(ctx));
        app.MapGet("/link", ctx => server!.LinkPageAsync(ctx));
        app.MapPost("/link", ctx => server!.LinkSubmitAsync(ctx));
        app.MapGet("/dashboard.html", ctx => server!.DashboardAsync(ctx));
        await app.StartAsync();
        server = new RelayServer(app, new UdpClient(new IPEndPoint(ip, stunPort)), adminEmail);
        _ = server.EchoAddressesAsync();
        _ = server.SendStatsAsync();
        return server;
    }

    /// <summary>Completes when the host is told to stop (Ctrl+C).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    /// <summary>Stops the server; open connections are dropped.</summary>
    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        _udp.Dispose();
    }

    // ---------- UDP address echo (UdpDirectChannel.QueryStunAsync) ----------

    private async Task EchoAddressesAsync()
    {
        var stopping = _app.Lifetime.ApplicationStopping;
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                var received = await _udp.ReceiveAsync(stopping);
                var from = received.RemoteEndPoint;
                await _udp.SendAsync(Encoding.ASCII.GetBytes($"{from.Address}:{from.Port}"), from, stopping);
            }
            catch (SocketException)
            {
                // An unreachable sender of an earlier reply; keep answering the others.
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    // ---------- server load (MainWindow shows it to admins) ----------

    /// <summary>Every few seconds, tells each online program what this relay measures.</summary>
    private async Task SendStatsAsync()
    {
        using var timer = new PeriodicTimer(StatsInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(_app.Lifetime.ApplicationStopping))
            {
                RelayClient[] online;
                int sessions;
                lock (_lock)
                {
                    online = _online.Values.ToArray();
                    sessions = online.Count(c => c.Peer != null) / 2;
                }
                // The GC reads the machine's memory load at each collection; a gen-0 one keeps it fresh.
                GC.Collect(0);
                var memory = GC.GetGCMemoryInfo();
                var stats = new JsonObject
                {
                    ["type"] = "ServerStats",
                    ["onlineClients"] = online.Length,
                    ["activeSessions"] = sessions,
                    ["memUsedPct"] = memory.TotalAvailableMemoryBytes > 0 ? (int)(100 * memory.MemoryLoadBytes / memory.TotalAvailableMemoryBytes) : 0,
                };
                // The one-minute load average where the system gives one; without it the program shows "?".
                if (File.Exists("/proc/loadavg")
                    && double.TryParse(File.ReadAllText("/proc/loadavg").Split(' ')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double load))
                {
                    stats["cpuLoad1"] = load;
                }
                foreach (var client in online)
                {
                    await client.SendAsync(stats);
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    // ---------- WebSocket ----------

    private async Task AcceptAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        // The link address uses the host that the program reached this relay by.
        var client = new RelayClient(await ctx.WebSockets.AcceptWebSocketAsync()) { Authority = ctx.Request.Host.HasValue ? ctx.Request.Host.Value : _authority };
        try
        {
            // Stopping the server cancels the receive, which ends every connection.
            while (await client.ReceiveAsync(_app.Lifetime.ApplicationStopping) is { } frame)
            {
                if (frame.Type == WebSocketMessageType.Binary)
                {
                    await ForwardBinaryAsync(client, frame.Data);
                }
                else
                {
                    await HandleTextAsync(client, frame.Data);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        await DropAsync(client);
    }

    private async Task HandleTextAsync(RelayClient client, byte[] data)
    {
        JsonObject? msg;
        try
        {
            msg = JsonNode.Parse(data) as JsonObject;
        }
        catch (JsonException)
        {
            return;
        }
        if (msg == null)
        {
            return;
        }
        string? type = (string?)msg["type"];
        switch (type)
        {
            case "RequestId":
                await client.SendAsync(FreePlan(new JsonObject { ["type"] = "IdAssigned", ["clientId"] = AssignId(client, (string?)msg["deviceHash"]) }, 0));
                break;
            case "Register":
                await RegisterAsync(client, (string?)msg["clientId"], (string?)msg["deviceHash"]);
                break;
            case "RequestLinkCode":
                await IssueLinkCodeAsync(client);
                break;
            case "LinkAccount":
                await LinkAccountAsync(client, (string?)msg["deviceToken"]);
                break;
            case "UnlinkAccount":
                lock (_lock)
                {
                    if (client.DeviceToken != null)
                    {
                        _linkByToken.Remove(client.DeviceToken);
                    }
                    client.DeviceToken = null;
                }
                break;
            case "RequestContacts":
                await SendContactsAsync(client);
                break;
            case "PushContacts":
                lock (_lock)
                {
                    if (AccountOf(client) is { } email)
                    {
                        _contactsByEmail[email] = msg["contacts"]?.DeepClone();
                    }
                }
                break;
            default:
                await RouteAsync(client, msg, type);
                break;
        }
    }

    private string AssignId(RelayClient client, string? deviceHash)
    {
        lock (_lock)
        {
            string id;
            do
            {
                id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(CultureInfo.InvariantCulture);
            } while (_deviceById.ContainsKey(id));
            _deviceById[id] = deviceHash;
            Bind(client, id);
            return id;
        }
    }

    private Task RegisterAsync(RelayClient client, string? id, string? deviceHash)
    {
        if (id == null)
        {
            return Task.CompletedTask;
        }
        string? error = null;
        lock (_lock)
        {
            if (_deviceById.TryGetValue(id, out var known) && known != deviceHash)
            {
                error = "IdBelongsToAnotherDevice";
            }
            else if (_online.TryGetValue(id, out var other) && other != client)
            {
                error = "IdAlreadyConnected";
            }
            else
            {
                // An ID this relay has not seen (it keeps nothing across runs) is taken as given.
                _deviceById[id] = deviceHash;
                Bind(client, id);
            }
        }
        return client.SendAsync(error == null
            ? FreePlan(new JsonObject { ["type"] = "Registered", ["clientId"] = id }, 0)
            : new JsonObject { ["type"] = "Error", ["code"] = error });
    }

    // Caller holds _lock.
    private void Bind(RelayClient client, string id)
    {
        if (client.Id != null && _online.GetValueOrDefault(client.Id) == client)
        {
            _online.Remove(client.Id);
        }
        client.Id = id;
        _online[id] = client;
    }

    /// <summary>
    /// Passes a message to its TargetId with FromId set to the sender's ID; ConnectAccept opens a
    /// session between the two, Disconnect ends it.
    /// </summary>
    private async Task RouteAsync(RelayClient client, JsonObject msg, string? type)
    {
        string? targetId = (string?)msg["targetId"];
        if (targetId == null || client.Id == null)
        {
            return;
        }
        if (type == "ConnectRequest" && targetId == client.Id)
        {
            await client.SendAsync(new JsonObject { ["type"] = "ConnectError", ["code"] = "CannotConnectToSelf" });
            return;
        }
        RelayClient? target;
        lock (_lock)
        {
            _online.TryGetValue(targetId, out target);
            if (target != null && type == "ConnectAccept")
            {
                EndSession(client);
                EndSession(target);
                client.Peer = target;
                target.Peer = client;
            }
            else if (target != null && type == "Disconnect" && client.Peer == target)
            {
                EndSession(client);
            }
        }
        if (target == null)
        {
            if (type == "ConnectRequest")
            {
                await client.SendAsync(new JsonObject { ["type"] = "ConnectError", ["code"] = "ClientNotFound" });
            }
            return;
        }
        msg["fromId"] = client.Id;
        await target.SendAsync(msg);
    }

    // Caller holds _lock.
    private static void EndSession(RelayClient client)
    {
        if (client.Peer != null)
        {
            client.Peer.Peer = null;
            client.Peer = null;
        }
    }

    private async Task ForwardBinaryAsync(RelayClient client, byte[] data)
    {
        RelayClient? peer;
        lock (_lock)
        {
            peer = client.Peer;
        }
        if (peer != null)
        {
            await peer.SendAsync(data, WebSocketMessageType.Binary);
        }
    }

    /// <summary>Takes a closed connection offline; its session peer gets Disconnect.</summary>
    private async Task DropAsync(RelayClient client)
    {
        RelayClient? peer;
        lock (_lock)
        {
            if (client.Id != null && _online.GetValueOrDefault(client.Id) == client)
            {
                _online.Remove(client.Id);
            }
            peer = client.Peer;
            EndSession(client);
        }
        if (peer != null)
        {
            await peer.SendAsync(new JsonObject { ["type"] = "Disconnect", ["fromId"] = client.Id });
        }
    }

    // ---------- sign-in stand-in ----------

    /// <summary>A link code for the program's ID, so a reconnect in the meantime keeps it.</summary>
    private Task IssueLinkCodeAsync(RelayClient client)
    {
        string code = RandomNumberGenerator.GetString(LinkCodeChars, 8);
        lock (_lock)
        {
            if (client.Id == null)
            {
                return client.SendAsync(new JsonObject { ["type"] = "Error", ["code"] = "NotIdentified" });
            }
            _linkCodes[code] = (client.Id, DateTime.UtcNow.AddSeconds(LinkCodeSeconds));
        }
        return client.SendAsync(new JsonObject
        {
            ["type"] = "LinkCodeIssued",
            ["linkCode"] = code,
            ["linkUrl"] = $"http://{client.Authority}/link?code={code}",
            ["expiresInSeconds"] = LinkCodeSeconds,
        });
    }

    private Task LinkAccountAsync(RelayClient client, string? token)
    {
        JsonObject reply;
        lock (_lock)
        {
            if (token != null && _linkByToken.TryGetValue(token, out var link))
            {
                client.DeviceToken = token;
                reply = AccountLinked(link.Email, null);
            }
            else
            {
                reply = new JsonObject { ["type"] = "AccountUnlinked" };
            }
        }
        return client.SendAsync(reply);
    }

    // Caller holds _lock.
    private JsonObject AccountLinked(string email, string? token) => FreePlan(new()
    {
        ["type"] = "AccountLinked",
        ["accountEmail"] = email,
        ["displayName"] = email.Split('@')[0],
        ["deviceToken"] = token,
        ["isAdmin"] = string.Equals(email, _adminEmail, StringComparison.OrdinalIgnoreCase),
    }, _linkByToken.Values.Where(l => l.Email == email).Select(l => l.Device).Distinct().Count());

    /// <summary>
    /// Adds the free plan's limits to a message; this stand-in has no billing, so no device gets
    /// another plan. devicesUsed counts the distinct devices linked to the account.
    /// </summary>
    private static JsonObject FreePlan(JsonObject msg, int devicesUsed)
    {
        msg["tier"] = "free";
        msg["allowRecording"] = false;
        msg["maxQuality"] = 70;
        msg["sessionLimitMinutes"] = 60;
        msg["maxDistinctDevices"] = 3;
        msg["deviceWindowDays"] = 30;
        msg["devicesUsed"] = devicesUsed;
        return msg;
    }

    // Caller holds _lock.
    private string? AccountOf(RelayClient client) =>
        client.DeviceToken != null && _linkByToken.TryGetValue(client.DeviceToken, out var link) ? link.Email : null;

    private async Task SendContactsAsync(RelayClient client)
    {
        JsonNode? contacts;
        lock (_lock)
        {
            if (AccountOf(client) is not { } email)
            {
                return;
            }
            contacts = _contactsByEmail.GetValueOrDefault(email)?.DeepClone() ?? new JsonArray();
        }
        await client.SendAsync(new JsonObject { ["type"] = "ContactsState", ["contacts"] = contacts });
    }

    private Task LinkPageAsync(HttpContext ctx)
    {
        string code = WebUtility.HtmlEncode(ctx.Request.Query["code"].ToString());
        return WritePageAsync(ctx, "<h1>Link this device</h1><form method=\"post\" action=\"/link\">"
            + $"<input type=\"hidden\" name=\"code\" value=\"{code}\">"
            + "<label>Email address <input type=\"email\" name=\"email\" required></label> "
            + "<button>Link</button></form>");
    }

    /// <summary>
    /// Links the device whose ID asked for the code to the account of the email sent, through the
    /// connection that holds that ID now.
    /// </summary>
    private async Task LinkSubmitAsync(HttpContext ctx)
    {
        var form = await ctx.Request.ReadFormAsync();
        string code = form["code"].ToString();
        string email = form["email"].ToString().Trim();
        RelayClient? client = null;
        JsonObject? linked = null;
        bool known = false;
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        lock (_lock)
        {
            if (email.Length > 0 && _linkCodes.TryGetValue(code, out var pending) && pending.Expires > DateTime.UtcNow)
            {
                known = true;
                if (_online.TryGetValue(pending.Id, out client))
                {
                    _linkCodes.Remove(code);
                    _linkByToken[token] = (email, _deviceById.GetValueOrDefault(pending.Id));
                    client.DeviceToken = token;
                    linked = AccountLinked(email, token);
                }
            }
        }
        if (!known)
        {
            await WritePageAsync(ctx, "<p>This link code is unknown or has expired.</p>");
            return;
        }
        if (client == null || linked == null)
        {
            await WritePageAsync(ctx, "<p>The device is not connected to the relay. Send this form again once it is.</p>");
            return;
        }
        await client.SendAsync(linked);
        await WritePageAsync(ctx, $"<p>The device is now linked to {WebUtility.HtmlEncode(email)}. You can close this page.</p>");
    }

    private Task DashboardAsync(HttpContext ctx)
    {
        string?[] emails;
        lock (_lock)
        {
            emails = _linkByToken.Values.Select(l => l.Email).Distinct().Select(WebUtility.HtmlEncode).ToArray();
        }
        string account = emails.Length == 0 ? "No account is linked." : "Linked account: " + string.Join(", ", emails);
        return WritePageAsync(ctx, $"<h1>Dashboard</h1><p>{account}</p><p>Subscriptions are not available on this relay stand-in.</p>");
    }

    private static Task WritePageAsync(HttpContext ctx, string body)
    {
        ctx.Response.ContentType = "text/html; charset=utf-8";
        return ctx.Response.WriteAsync("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>BranoMex</title></head><body>" + body + "</body></html>");
    }
}
