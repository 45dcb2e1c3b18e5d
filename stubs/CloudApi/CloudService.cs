// Stand-in for the cloud production service (see Program.cs): the endpoints the synchroniser
// calls, answered from the data file and what was posted before.
//   POST connect/token             refresh_token grant: rotates the refresh token, issues an access token
//   POST Batch/{Type}/             keeps the posted array (Bearer token required, as below)
//   GET  MachineProduction/General/, MachineStops/, User/, Machinev2/   filtered data lists
//   POST Public/Login/             login of the websocket user
//   websocket (any path)           AUTH, PING/PONG, NOTIFYCHANGES and relayed events
// Inspection endpoints for tests:
//   GET  _test/batches/{Type}      the arrays received in Batch/{Type}/, one per request
//   POST _test/events              a STAT, DEVCHANGE or PRODSTATUS message, relayed to the
//                                  websocket clients subscribed to it; answers {"relayed": n}
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

class CloudService
{
    /// <summary>The API's compact date form.</summary>
    const string ApiDateFormat = "yyyyMMddTHHmmss.FFFFFFFK";
    static readonly string[] DateFields = { "StartDate", "EndDate", "Created", "Updated" };

    /// <summary>Websocket message types (the client's DataType) and their subscription bits.</summary>
    static readonly Dictionary<string, (int Type, int Bit)> EventTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["STAT"] = (2, 1 << 8),
        ["DEVCHANGE"] = (3, 1 << 3),
        ["PRODSTATUS"] = (10, 1 << 7),
    };

    readonly JsonObject _data;
    readonly object _lock = new();
    string _refreshToken;
    readonly HashSet<string> _accessTokens = new();
    readonly HashSet<string> _loginTokens = new();
    readonly Dictionary<string, JsonArray> _batches = new(StringComparer.OrdinalIgnoreCase);
    readonly List<Client> _clients = new();

    class Client
    {
        public WebSocket Socket;
        public SemaphoreSlim SendLock = new(1, 1);
        public bool Authenticated;
        public int Bits;
    }

    public CloudService(JsonObject data)
    {
        _data = data;
        _refreshToken = (string)data["RefreshToken"];
    }

    public async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            if (context.Request.IsWebSocketRequest)
            {
                await HandleWebSocketAsync(context);
                return;
            }
            var request = context.Request;
            var body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
            var (status, answer) = Route(request.HttpMethod, request.Url.AbsolutePath.Trim('/'), request, body);
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} => {status}");
            await WriteAsync(context.Response, status, answer);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            try { await WriteAsync(context.Response, 500, Error("server_error", ex.Message)); } catch { }
        }
    }

    (int, JsonNode) Route(string method, string path, HttpListenerRequest request, string body)
    {
        var query = request.QueryString;
        var parts = path.Split('/');
        if (method == "POST" && path == "connect/token") return Token(HttpUtility.ParseQueryString(body));
        if (method == "POST" && path == "Public/Login") return Login(JsonNode.Parse(body));
        if (method == "POST" && path == "_test/events") return Relay(body);
        if (method == "GET" && parts.Length == 3 && parts[0] == "_test" && parts[1] == "batches")
        {
            lock (_lock) return (200, _batches.TryGetValue(parts[2], out var items) ? items.DeepClone() : new JsonArray());
        }

        var auth = request.Headers["Authorization"] ?? string.Empty;
        lock (_lock)
        {
            if (!auth.StartsWith("Bearer ") || !_accessTokens.Contains(auth.Substring(7))) return (401, null);
        }

        if (method == "POST" && parts.Length == 2 && parts[0] == "Batch") return Batch(parts[1], JsonNode.Parse(body).AsArray());
        if (method == "GET" && path == "MachineProduction/General") return List(GeneralProduction(query));
        if (method == "GET" && path == "MachineStops") return List(MachineStops(query));
        if (method == "GET" && path == "User") return List(Users(query));
        if (method == "GET" && path == "Machinev2") return List(Machines(query));
        return (404, null);
    }

    (int, JsonNode) Token(System.Collections.Specialized.NameValueCollection form)
    {
        lock (_lock)
        {
            if (form["grant_type"] != "refresh_token" || form["refresh_token"] != _refreshToken
                || form["client_id"] != (string)_data["ClientId"])
            {
                return (400, Error("invalid_grant", "Unknown refresh token or client"));
            }
            var accessToken = "access-" + Guid.NewGuid().ToString("N");
            _refreshToken = "refresh-" + Guid.NewGuid().ToString("N");
            // Every issued access token stays in _accessTokens for the life of the process and is
            // never timed out, so Route keeps accepting it after the 3600 seconds that expires_in
            // announces. Under OAuth 2.0, expires_in is the access token's lifetime in seconds.
            _accessTokens.Add(accessToken);
            return (200, new JsonObject
            {
                ["access_token"] = accessToken,
                ["refresh_token"] = _refreshToken,
                ["expires_in"] = 3600,
                ["token_type"] = "Bearer",
            });
        }
    }

    (int, JsonNode) Login(JsonNode login)
    {
        if ((string)login["grant_type"] != "password" || (string)login["Username"] != (string)_data["UserName"]
            || (string)login["Password"] != (string)_data["Password"])
        {
            return (401, null);
        }
        var token = "login-" + Guid.NewGuid().ToString("N");
        lock (_lock) _loginTokens.Add(token);
        return (200, new JsonObject
        {
            ["Id"] = "1",
            ["AccessToken"] = token,
            ["UserName"] = (string)login["Username"],
            ["TokenType"] = "Bearer",
            ["ExpiresIn"] = 3600,
        });
    }

    (int, JsonNode) Batch(string type, JsonArray items)
    {
        lock (_lock)
        {
            if (!_batches.TryGetValue(type, out var kept)) _batches[type] = kept = new JsonArray();
            kept.Add(items.DeepClone());
        }
        return (200, null);
    }

    IEnumerable<JsonNode> GeneralProduction(System.Collections.Specialized.NameValueCollection query)
    {
        var after = ParseDate(query["AfterEndDate"]);
        var preparation = query["ShowPreparation"] == "true";
        var runs = Items("Runs").Where(r => (bool)r["IsProduction"] != preparation && Date(r, "EndDate") > after);
        return Order(runs, query, "EndDate");
    }

    IEnumerable<JsonNode> MachineStops(System.Collections.Specialized.NameValueCollection query)
    {
        var types = (query["Type"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        var from = ParseDate(query["DateTimeFrom"]);
        var to = ParseDate(query["DateTimeTo"]);
        var stops = Items("Stops").Where(s => (string)s["MachineId"] == query["MachineId"]
            && (types.Count == 0 || types.Contains((int)s["Type"]))
            && Date(s, "StartDate") >= from && Date(s, "StartDate") <= to);
        return Order(stops, query, "StartDate");
    }

    IEnumerable<JsonNode> Users(System.Collections.Specialized.NameValueCollection query)
    {
        var users = Items("Users").Where(u => query["ClaimId"] == null
            || u["Claims"].AsArray().Any(c => (string)c == query["ClaimId"]));
        return Order(UpdatedFrom(users, query), query, "Updated");
    }

    IEnumerable<JsonNode> Machines(System.Collections.Specialized.NameValueCollection query)
    {
        return Order(UpdatedFrom(Items("Machines"), query), query, "Updated");
    }

    static IEnumerable<JsonNode> UpdatedFrom(IEnumerable<JsonNode> items, System.Collections.Specialized.NameValueCollection query)
    {
        var from = string.IsNullOrEmpty(query["UpdatedFrom"]) ? DateTime.MinValue : ParseDate(query["UpdatedFrom"]);
        return items.Where(i => Date(i, "Updated") >= from);
    }

    /// <summary>OrderCol (case-insensitive, default the given field), OrderDir and Limit.</summary>
    static IEnumerable<JsonNode> Order(IEnumerable<JsonNode> items, System.Collections.Specialized.NameValueCollection query, string defaultColumn)
    {
        var column = DateFields.FirstOrDefault(f => f.Equals(query["OrderCol"], StringComparison.OrdinalIgnoreCase)) ?? defaultColumn;
        items = query["OrderDir"] == "desc" ? items.OrderByDescending(i => Date(i, column)) : items.OrderBy(i => Date(i, column));
        return query["Limit"] == null ? items : items.Take((int)Math.Min(int.MaxValue, ulong.Parse(query["Limit"])));
    }

    IEnumerable<JsonNode> Items(string name)
    {
        return (_data[name]?.AsArray() ?? new JsonArray()).Where(i => i != null);
    }

    /// <summary>The list envelope, with the dates in the API's compact form.</summary>
    static (int, JsonNode) List(IEnumerable<JsonNode> items)
    {
        var list = new JsonArray();
        foreach (var item in items)
        {
            var copy = item.DeepClone().AsObject();
            foreach (var field in DateFields)
            {
                if (copy[field] is JsonValue value && value.TryGetValue<string>(out var text))
                    copy[field] = ParseDate(text).ToString(ApiDateFormat, CultureInfo.InvariantCulture);
            }
            list.Add(copy);
        }
        return (200, new JsonObject { ["Data"] = list });
    }

    static DateTime? Date(JsonNode item, string field)
    {
        var text = (string)item[field];
        return string.IsNullOrEmpty(text) ? null : ParseDate(text);
    }

    static DateTime ParseDate(string text)
    {
        return DateTime.Parse(text, CultureInfo.InvariantCulture);
    }

    static JsonObject Error(string code, string description)
    {
        return new JsonObject { ["error"] = code, ["error_description"] = description };
    }

    static async Task WriteAsync(HttpListenerResponse response, int status, JsonNode answer)
    {
        var bytes = answer == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(answer.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    #region Websocket

    (int, JsonNode) Relay(string message)
    {
        var type = JsonNode.Parse(message)["Type"];
        var key = type is JsonValue v && v.TryGetValue<int>(out var number)
            ? EventTypes.FirstOrDefault(e => e.Value.Type == number).Key
            : (string)type;
        if (key == null || !EventTypes.TryGetValue(key, out var eventType)) return (400, Error("invalid_event", "Type must be STAT, DEVCHANGE or PRODSTATUS"));

        List<Client> targets;
        lock (_lock) targets = _clients.Where(c => c.Authenticated && (c.Bits & eventType.Bit) != 0).ToList();
        foreach (var client in targets) _ = SendAsync(client, message);
        return (200, new JsonObject { ["relayed"] = targets.Count });
    }

    async Task HandleWebSocketAsync(HttpListenerContext context)
    {
        var client = new Client { Socket = (await context.AcceptWebSocketAsync(null)).WebSocket };
        lock (_lock) _clients.Add(client);
        Console.WriteLine("Websocket client connected");
        var pings = PingAsync(client);
        try
        {
            var buffer = new byte[4096];
            while (client.Socket.State == WebSocketState.Open)
            {
                var message = new StringBuilder();
                WebSocketReceiveResult result;
                do
                {
                    result = await client.Socket.ReceiveAsync(buffer, CancellationToken.None);
                    message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);
                if (result.MessageType == WebSocketMessageType.Close) break;
                await ReceiveAsync(client, message.ToString());
            }
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            lock (_lock) _clients.Remove(client);
            Console.WriteLine("Websocket client gone");
        }
    }

    async Task ReceiveAsync(Client client, string message)
    {
        Console.WriteLine("Websocket <= " + message);
        if (message.StartsWith("AUTH "))
        {
            bool valid;
            lock (_lock) valid = _loginTokens.Contains(message.Substring(5).Split(';')[0]);
            client.Authenticated = valid;
            await SendAsync(client, valid ? "{\"Type\":0}" : "{\"Type\":9}");
        }
        else if (message.StartsWith("NOTIFYCHANGES "))
        {
            var fields = message.Substring(14).Split(';');
            client.Bits = fields[0] == "1" ? int.Parse(fields[1]) : 0;
        }
    }

    /// <summary>A PING every few seconds; the client answers PONG.</summary>
    async Task PingAsync(Client client)
    {
        while (client.Socket.State == WebSocketState.Open)
        {
            await Task.Delay(5000);
            if (client.Authenticated) await SendAsync(client, "{\"Type\":1}");
        }
    }

    async Task SendAsync(Client client, string message)
    {
        await client.SendLock.WaitAsync();
        try
        {
            await client.Socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception)
        {
        }
        finally
        {
            client.SendLock.Release();
        }
    }

    #endregion
}
