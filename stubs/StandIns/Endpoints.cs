// Stand-in host: plays the video endpoints (their JSON API for the codec driver stand-in, and operator routes).
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// Driver routes (GET): /api/variables, /api/status, /api/calls, /api/calls/{id}, /api/config.
/// Operator routes (POST): /dial?number=&amp;name=&amp;loss=, /hangup[?id=], /mute?on=, /present?on=, /people?count=, /offline, /online.
/// All behind basic auth with the entry's username and devicePassword (else password); offline, the driver routes get no answer.
/// </summary>
static class EndpointStandIn
{
    /// <summary>
    /// Every call reports this one fixed rate, whatever the far end is, unlike a real call, which
    /// reports the rate it actually uses.
    /// </summary>
    private const int CallRate = 1920;   // kbps
    private const int AudioPacketRate = 50, VideoPacketRate = 300, PresentationPacketRate = 100;   // packets per second

    private class CallState { public int Id; public string Number, Name; public double Loss; public DateTime Start; }

    private class State
    {
        public bool Offline, Muted;
        public DateTime? PresentingSince;
        public int People, NextCallId = 1;
        public readonly List<CallState> Calls = new();
        public readonly DateTime Started = DateTime.Now;
    }

    private static readonly ConcurrentDictionary<string, State> States = new();

    public static async Task Handle(HttpContext ctx, JsonObject endpoint)
    {
        State state = States.GetOrAdd(Text(endpoint, "id"), _ => new State { People = (int?)endpoint["peopleCount"] ?? 0 });
        bool operatorRoute = HttpMethods.IsPost(ctx.Request.Method);
        if (state.Offline && !operatorRoute)
        {
            // Going offline here still accepts the TCP connection and then aborts it, where a
            // switched-off device would not accept it at all. Operator POSTs still get through, so
            // /online can bring the endpoint back.
            ctx.Abort();
            return;
        }
        if (!Authorized(ctx.Request, endpoint))
        {
            ctx.Response.StatusCode = 401;
            ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"endpoint\"";
            return;
        }
        JsonNode answer;
        try
        {
            lock (state)
                answer = operatorRoute ? Operate(state, endpoint, ctx.Request.Path.Value, ctx.Request.Query) : Answer(state, endpoint, ctx.Request.Path.Value);
        }
        catch (ArgumentException ex)
        {
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsync(ex.Message);
            return;
        }
        if (answer == null)
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(answer.ToJsonString());
    }

    private static string Text(JsonObject endpoint, string key) => endpoint[key]?.ToString();

    private static bool Authorized(HttpRequest request, JsonObject endpoint)
    {
        string user = Text(endpoint, "username"), password = Text(endpoint, "devicePassword") ?? Text(endpoint, "password");
        if (user == null && password == null)
            return true;
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            return false;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())) == user + ":" + password; }
        catch (FormatException) { return false; }
    }

    private static JsonNode Answer(State state, JsonObject endpoint, string path)
    {
        switch (path)
        {
            case "/api/variables": return Variables(endpoint);
            case "/api/status": return Status(state, endpoint);
            case "/api/config": return endpoint["config"]?.DeepClone() ?? new JsonObject();
            case "/api/calls": return new JsonObject { ["calls"] = new JsonArray(state.Calls.Select(c => CallJson(state, c, true)).ToArray()) };
        }
        if (path.StartsWith("/api/calls/") && int.TryParse(path.Substring("/api/calls/".Length), out int id))
            return state.Calls.Find(c => c.Id == id) is CallState call ? CallJson(state, call, true) : null;
        return null;
    }

    private static int MaxCalls(JsonObject endpoint) => (int?)endpoint["maxCalls"] ?? 1;

    private static JsonObject Variables(JsonObject endpoint) => new()
    {
        ["ProductId"] = Text(endpoint, "productId") ?? Text(endpoint, "model"),
        ["Model"] = Text(endpoint, "model"),
        ["FirmwareVersion"] = Text(endpoint, "firmwareVersion"),
        ["SystemId"] = Text(endpoint, "systemId") ?? Text(endpoint, "serialNumber"),
        ["SerialNumber"] = Text(endpoint, "serialNumber"),
        ["CodecType"] = Text(endpoint, "codecType"),
        ["CodecSubType"] = Text(endpoint, "codecSubType"),
        ["sipReg"] = Text(endpoint, "sipUri"),
        ["h323Reg"] = Text(endpoint, "h323Id"),
        ["e164Reg"] = Text(endpoint, "e164"),
        ["MaxNumCalls"] = MaxCalls(endpoint).ToString(),
        ["ApiVersion"] = Text(endpoint, "apiVersion") ?? "1"
    };

    /// <summary>Up time: the entry's "upTime" ("3d 04:12:00", a TimeSpan or seconds) at the stand-in's start, plus the time since.</summary>
    private static double UpTimeSeconds(State state, JsonObject endpoint)
    {
        string text = Text(endpoint, "upTime") ?? "0";
        double atStart = TimeSpan.TryParse(text.Replace("d ", "."), CultureInfo.InvariantCulture, out TimeSpan span) ? span.TotalSeconds
            : double.Parse(text, CultureInfo.InvariantCulture);
        return Math.Floor(atStart + (DateTime.Now - state.Started).TotalSeconds);
    }

    private static JsonObject Status(State state, JsonObject endpoint)
    {
        var video = endpoint["video"]?.DeepClone().AsObject() ?? new JsonObject();
        video["presentationSource"] = state.PresentingSince != null ? "PC" : "None";
        return new JsonObject
        {
            ["calls"] = new JsonArray(state.Calls.Select(c => CallJson(state, c, false)).ToArray()),
            ["presentation"] = state.PresentingSince != null ? "Sending" : "Off",
            ["micMuted"] = state.Muted,
            ["signedIn"] = (bool?)endpoint["signedIn"] ?? true,
            ["video"] = video,
            ["audio"] = endpoint["audio"]?.DeepClone() ?? new JsonObject(),
            ["upTime"] = UpTimeSeconds(state, endpoint),
            ["duplex"] = Text(endpoint, "duplex"),
            ["peopleCount"] = state.People,
            ["touchPanel"] = (bool?)endpoint["touchPanel"] ?? false
        };
    }

    /// <summary>A call; with its channel statistics counted from the seconds since the call (or the presentation) began.</summary>
    private static JsonObject CallJson(State state, CallState call, bool withStatistics)
    {
        var json = new JsonObject
        {
            ["id"] = call.Id, ["status"] = "InCall", ["number"] = call.Number, ["name"] = call.Name, ["callType"] = "Video",
            ["protocol"] = call.Number.Contains('@') || call.Number.StartsWith("sip:") ? "SIP" : "H323",
            ["rate"] = CallRate, ["startTime"] = call.Start
        };
        if (!withStatistics)
            return json;
        JsonObject Channel(string codec, int packetRate, DateTime? since, string resolution = null, string x = null, string y = null)
        {
            if (since == null)
                return new JsonObject { ["codec"] = "", ["packetsSent"] = 0, ["packetsLost"] = 0 };
            // Packet counts are not measured from traffic here. The cast applies to TotalSeconds
            // before the multiply, so whole seconds times the fixed rate give the sent count, and
            // loss is that call's fixed percentage of it. For example, 10.7 s of video at 300
            // packets/s with loss 2 gives 3000 sent and 60 lost.
            long sent = (long)(DateTime.Now - since.Value).TotalSeconds * packetRate;
            return new JsonObject
            {
                ["codec"] = codec, ["resolution"] = resolution, ["resolutionX"] = x, ["resolutionY"] = y,
                ["packetsSent"] = sent, ["packetsLost"] = (long)(sent * call.Loss / 100)
            };
        }
        DateTime? presenting = state.PresentingSince == null ? null : state.PresentingSince > call.Start ? state.PresentingSince : call.Start;
        json["duration"] = (long)(DateTime.Now - call.Start).TotalSeconds;
        json["rxAudio"] = Channel("AAC-LD", AudioPacketRate, call.Start);
        json["txAudio"] = Channel("AAC-LD", AudioPacketRate, call.Start);
        json["rxVideo"] = Channel("H264", VideoPacketRate, call.Start, "4CIF");
        json["txVideo"] = Channel("H264", VideoPacketRate, call.Start, null, "1920", "1080");
        // Received presentation is always reported empty with zero counts, whatever the far end
        // sends.
        json["rxPresentation"] = Channel("", 0, null);
        json["txPresentation"] = Channel("H264", PresentationPacketRate, presenting, null, "1920", "1080");
        return json;
    }

    private static bool On(IQueryCollection query) => !string.Equals(query["on"], "false", StringComparison.OrdinalIgnoreCase);

    private static JsonNode Operate(State state, JsonObject endpoint, string path, IQueryCollection query)
    {
        string done;
        switch (path)
        {
            case "/dial":
                string number = query["number"];
                if (string.IsNullOrWhiteSpace(number)) throw new ArgumentException("number is missing");
                if (state.Calls.Count >= MaxCalls(endpoint)) throw new ArgumentException("all " + MaxCalls(endpoint) + " lines are busy");
                double loss = 0;
                if (!string.IsNullOrEmpty(query["loss"]) && !double.TryParse(query["loss"], NumberStyles.Float, CultureInfo.InvariantCulture, out loss))
                    throw new ArgumentException("loss is not a number");
                string name = query["name"];
                var call = new CallState { Id = state.NextCallId++, Number = number, Name = string.IsNullOrEmpty(name) ? number : name, Loss = loss, Start = DateTime.Now };
                state.Calls.Add(call);
                done = $"dial {number} ({call.Name}) -> call {call.Id}, loss {loss}%";
                break;
            case "/hangup":
                int hungUp = string.IsNullOrEmpty(query["id"]) ? state.Calls.RemoveAll(_ => true) : state.Calls.RemoveAll(c => c.Id.ToString() == query["id"]);
                done = $"hang up {(string.IsNullOrEmpty(query["id"]) ? "all" : "call " + query["id"])}: {hungUp} call(s) ended";
                break;
            case "/mute":
                state.Muted = On(query);
                done = state.Muted ? "microphone muted" : "microphone unmuted";
                break;
            case "/present":
                state.PresentingSince = On(query) ? state.PresentingSince ?? DateTime.Now : null;
                done = state.PresentingSince != null ? "presentation on" : "presentation off";
                break;
            case "/people":
                if (!int.TryParse(query["count"], out int count)) throw new ArgumentException("count must be a number");
                state.People = count;
                done = $"people count {count}";
                break;
            case "/offline":
                state.Offline = true;
                done = "offline";
                break;
            case "/online":
                state.Offline = false;
                done = "online";
                break;
            default:
                return null;
        }
        Console.WriteLine($"Endpoint {Text(endpoint, "id")} ({Text(endpoint, "name")}): {done}");
        return Status(state, endpoint);
    }
}
