// Stands in for the control server: its vControlService SOAP web service and a few admin routes for the operator and the tests.
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Sellano.Common;

class ControlServer
{
    static readonly XNamespace Ns = "urn:vdp:vControlService";
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly string[] EndpointFields = { "id", "name", "address", "username", "password", "driverId", "model", "serialNumber", "firmwareVersion", "miscData" };

    readonly JsonObject _data;
    readonly string _dir;
    readonly object _lock = new object();
    readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();
    JsonObject _received;
    DateTime _configTime = Millis(DateTime.Now);
    long _nextId = 1000;

    public ControlServer(JsonObject data, string dir)
    {
        _data = data;
        _dir = dir;
        Reset();
    }

    JsonObject Settings => _data["settings"].AsObject();
    IEnumerable<JsonObject> Endpoints => _data["endpoints"].AsArray().Select(e => e.AsObject());

    static DateTime Millis(DateTime t) => new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMillisecond, t.Kind);

    // The first max chars on one line.
    static string Short(string text, int max)
    {
        text = (text ?? "").ReplaceLineEndings(" ");
        return text.Length > max ? text.Substring(0, max) + "..." : text;
    }

    static void Print(string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} control  {text}");

    void Reset() => _received = new JsonObject
    {
        ["logins"] = new JsonArray(), ["logouts"] = new JsonArray(), ["activities"] = new JsonArray(), ["callEvents"] = new JsonArray(),
        ["endpointUpdates"] = new JsonArray(), ["layouts"] = new JsonArray(), ["labels"] = new JsonObject()
    };

    // A setting or the endpoint list changed: refresh reports a later time.
    void ConfigChanged()
    {
        var now = Millis(DateTime.Now);
        _configTime = now > _configTime ? now : _configTime.AddMilliseconds(1);
    }

    public async Task Handle(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        if (path.StartsWith("/admin/"))
        {
            string result;
            lock (_lock) result = Admin(ctx.Request.Method, path.Substring(7), ctx.Request.Query);
            if (result == null) ctx.Response.StatusCode = 404;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.WriteAsync(result ?? "{\"error\":\"unknown admin route\"}");
            return;
        }
        if (path != "/vdp/services/vControlService" || ctx.Request.Method != "POST")
        {
            Print($"{ctx.Request.Method} {path}: not found");
            ctx.Response.StatusCode = 404;
            return;
        }
        var op = (await XDocument.LoadAsync(ctx.Request.Body, LoadOptions.None, ctx.RequestAborted))
            .Root.Elements().First(e => e.Name.LocalName == "Body").Elements().First();
        XElement answer;
        try
        {
            lock (_lock) answer = new XElement(Ns + op.Name.LocalName + "Response", Call(op));
        }
        catch (SoapFault f)
        {
            Print($"{op.Name.LocalName}: fault \"{f.Message}\"");
            ctx.Response.StatusCode = 500;
            answer = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", f.Message));
        }
        var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", answer));
        ctx.Response.ContentType = "text/xml; charset=utf-8";
        await ctx.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting));
    }

    string Admin(string method, string route, IQueryCollection q)
    {
        Print($"admin {method} {route}{(q.Count > 0 ? " " + string.Join(" ", q.Select(p => p.Key + "=" + Short(p.Value, 60))) : "")}");
        switch (method + " " + route)
        {
            case "POST setting":
                if (string.IsNullOrEmpty(q["key"])) return "{\"error\":\"key missing\"}";
                if (q.ContainsKey("value")) Settings[q["key"]] = q["value"].ToString(); else Settings.Remove(q["key"]);
                ConfigChanged();
                return Settings.ToJsonString();
            case "POST expire":
                var n = _sessions.Count;
                _sessions.Clear();
                return $"{{\"expired\":{n}}}";
            case "POST monitored":
                var ep = Endpoints.FirstOrDefault(e => e["id"].ToString() == q["id"]);
                if (ep == null) return "{\"error\":\"no such endpoint\"}";
                ep["monitored"] = q["on"] != "false";
                ConfigChanged();
                return ep.ToJsonString();
            case "GET received":
                return _received.ToJsonString();
            case "POST reset":
                Reset();
                return "{}";
        }
        return null;
    }

    IEnumerable<XElement> Call(XElement op)
    {
        var name = op.Name.LocalName;
        string P(string n) => op.Elements().FirstOrDefault(e => e.Name.LocalName == n)?.Value;
        JsonObject O(string n) => ToJson(op.Elements().FirstOrDefault(e => e.Name.LocalName == n)) as JsonObject ?? new JsonObject();
        if (name == "login") return Login(P("username"), P("password"), O("client"));

        var sessionId = P("sessionId");
        if (sessionId == null || !_sessions.TryGetValue(sessionId, out var user)) throw new SoapFault("session expired");
        switch (name)
        {
            case "logout":
                _sessions.Remove(sessionId);
                Add("logouts", new JsonObject { ["username"] = user, ["sessionId"] = sessionId, ["time"] = DateTime.Now });
                Print($"logout {user}");
                return null;
            case "refresh":
                Print($"refresh {user}: config time {_configTime:HH:mm:ss.fff}");
                return Return(SessionInfo(sessionId, user));
            case "getAppConfig":
                var values = Settings.Select(s => (s.Key, Value: s.Value?.ToString())).ToList();
                var driversXml = Path.Combine(_dir, "drivers.xml");
                if (!Settings.ContainsKey("vcr.codec.factory.xml") && File.Exists(driversXml))
                    values.Add(("vcr.codec.factory.xml", File.ReadAllText(driversXml)));
                Print($"getAppConfig {user}: {values.Count} values");
                return values.Select(v => new XElement(Ns + "return", new XElement(Ns + "key", v.Key), new XElement(Ns + "value", v.Value)));
            case "getAllEndpoints":
            case "getEndpointList":
                var list = Endpoints.Where(e => name == "getAllEndpoints" || e["monitored"]?.GetValue<bool>() == true).ToList();
                Print($"{name} {user}: {string.Join(",", list.Select(e => e["id"]))}");
                return list.Select(e => ToXml("return", new JsonObject(EndpointFields.Where(e.ContainsKey)
                    .Select(f => KeyValuePair.Create(f, e[f]?.DeepClone())))));
            case "log":
                foreach (var a in op.Elements().Where(e => e.Name.LocalName == "activities").Select(e => ToJson(e) as JsonObject ?? new JsonObject()))
                {
                    Add("activities", a);
                    Print($"log {a["type"]} ep={a["endpointId"]} {Short(a["description"]?.ToString(), 200)}");
                }
                return null;
            case "saveCallEvent":
                var callEvent = O("callEvent");
                var id = GiveId(callEvent);
                Add("callEvents", callEvent);
                Print($"saveCallEvent id={id} {callEvent.ToJsonString()}");
                return Return(id);
            case "fetchDataSet":
                var dataSet = _data["dataSets"]?[P("key") ?? ""]?.ToString();
                Print($"fetchDataSet {P("key")} since={P("since")}: {(dataSet == null ? "none" : dataSet.Length + " chars")}");
                return dataSet == null ? null : Return(dataSet);
            case "updateEndpointInfo":
                var endpoint = O("endpoint");
                Add("endpointUpdates", endpoint);
                Print($"updateEndpointInfo id={endpoint["id"]} model={endpoint["model"]} serialNumber={endpoint["serialNumber"]} miscData={endpoint["miscData"]}");
                return null;
            case "getLayouts":
                var layouts = Layouts.Where(l => l["endpointId"]?.ToString() == P("endpointId")).ToList();
                Print($"getLayouts ep={P("endpointId")}: {layouts.Count}");
                return layouts.Select(l => ToXml("return", l));
            case "saveLayout":
                var layout = O("layout");
                var layoutId = GiveId(layout);
                _received["layouts"].AsArray().Remove(Layouts.FirstOrDefault(l => l["id"].ToString() == layoutId.ToString()));
                Add("layouts", layout);
                Print($"saveLayout {layout.ToJsonString()}");
                return null;
            case "deleteLayout":
                var removed = _received["layouts"].AsArray().Remove(Layouts.FirstOrDefault(l => l["id"].ToString() == P("layoutId")));
                Print($"deleteLayout {P("layoutId")}: {(removed ? "deleted" : "not found")}");
                return null;
            case "getSourceLabels":
                var labels = _received["labels"][P("endpointId") ?? ""]?.ToString();
                Print($"getSourceLabels ep={P("endpointId")}: {labels ?? "none"}");
                return labels == null ? null : Return(labels);
            case "updateSourceLabel":
                _received["labels"][P("endpointId") ?? ""] = P("labelInfo");
                Print($"updateSourceLabel ep={P("endpointId")} {P("labelInfo")}");
                return null;
        }
        throw new SoapFault("unknown operation " + name);
    }

    IEnumerable<XElement> Login(string username, string password, JsonObject client)
    {
        var user = _data["users"].AsArray().FirstOrDefault(u => u["username"]?.ToString() == username);
        var cipher = CipherFactory.Create("SimpleCipher", username ?? "");
        string plain = null;
        try { plain = cipher.Decrypt(password ?? ""); } catch (FormatException) { }
        var login = new JsonObject { ["username"] = username, ["client"] = client, ["time"] = DateTime.Now, ["result"] = "ok" };
        Add("logins", login);
        Print($"login {username} appType={client["appType"]} computer={client["computerName"]} version={client["version"]}");
        if (user == null || plain != user["password"]?.ToString()) login["result"] = "Login invalid";
        else if (user["featureEnabled"]?.GetValue<bool>() != true) login["result"] = "vEndpointMonitor feature is disabled (99)";
        if (login["result"].ToString() != "ok") throw new SoapFault(login["result"].ToString());
        var sessionId = Guid.NewGuid().ToString();
        _sessions[sessionId] = username;
        var info = SessionInfo(cipher.Encrypt(sessionId), username);
        return Return(info);
    }

    JsonObject SessionInfo(string sessionId, string username) => new JsonObject
    {
        ["sessionId"] = sessionId,
        ["lastConfigUpdatedTime"] = _configTime.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"),
        ["admin"] = _data["users"].AsArray().First(u => u["username"]?.ToString() == username)["admin"]?.GetValue<bool>() == true
    };

    IEnumerable<JsonObject> Layouts => _received["layouts"].AsArray().Select(l => l.AsObject());

    // The object's id, a new one when it has none or 0.
    long GiveId(JsonObject o)
    {
        var id = long.TryParse(o["id"]?.ToString(), out var given) && given != 0 ? given : ++_nextId;
        o["id"] = id;
        return id;
    }

    void Add(string list, JsonNode item) => _received[list].AsArray().Add(item);

    static IEnumerable<XElement> Return(JsonNode value) => new[] { ToXml("return", value) };

    // Object → one element per property (an array property → the element repeated); value → text.
    static XElement ToXml(string name, JsonNode node) => node is JsonObject o
        ? new XElement(Ns + name, o.SelectMany(p => p.Value is JsonArray a ? a.Select(i => ToXml(p.Key, i)) : new[] { ToXml(p.Key, p.Value) }))
        : new XElement(Ns + name, node?.ToString());

    // Element → object (child local name → property, repeated children → array) or text.
    static JsonNode ToJson(XElement e)
    {
        if (e == null) return null;
        if (!e.HasElements) return e.Attributes().Any(a => a.Name.LocalName == "nil" && a.Value == "true") ? null : JsonValue.Create(e.Value);
        var o = new JsonObject();
        foreach (var g in e.Elements().GroupBy(c => c.Name.LocalName))
            o[g.Key] = g.Count() == 1 ? ToJson(g.First()) : new JsonArray(g.Select(ToJson).ToArray());
        return o;
    }

    class SoapFault : Exception
    {
        public SoapFault(string message) : base(message) { }
    }
}
