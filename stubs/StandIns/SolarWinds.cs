// Stands in for the SolarWinds Information Service: its JSON query route, answering interface details URLs from data.json.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class SolarWinds
{
    static void Print(string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} solarwinds {text}");

    public static async Task Handle(HttpContext ctx, JsonObject data)
    {
        var sw = data["solarwinds"]?.AsObject() ?? new JsonObject();
        if (ctx.Request.Method != "POST" || ctx.Request.Path != "/SolarWinds/InformationService/v3/Json/Query")
        {
            Print($"{ctx.Request.Method} {ctx.Request.Path}: not found");
            ctx.Response.StatusCode = 404;
            return;
        }
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{sw["username"]}:{sw["password"]}"));
        if (ctx.Request.Headers.Authorization.ToString() != expected)
        {
            Print("query: 401 (no or wrong credentials)");
            ctx.Response.StatusCode = 401;
            ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"SolarWinds\"";
            return;
        }
        var query = (await JsonNode.ParseAsync(ctx.Request.Body))?["query"]?.ToString() ?? "";
        // The two quoted values of "... WHERE i.Node.IPAddress = 'X' and i.InterfaceName= 'Y'" ('' stands for ').
        var values = Regex.Matches(query, "'((?:[^']|'')*)'").Select(m => m.Groups[1].Value.Replace("''", "'")).ToList();
        var results = new JsonArray();
        // Unlike the real Information Service, which runs the SWQL query, this stub only compares
        // the first two quoted literals with each interface's ipAddress and interfaceName, and it
        // ignores query parameters.
        if (values.Count >= 2)
            foreach (var i in (sw["interfaces"]?.AsArray() ?? new JsonArray()).Where(i => i["ipAddress"]?.ToString() == values[0] && i["interfaceName"]?.ToString() == values[1]))
                results.Add(new JsonObject { ["DetailsUrl"] = i["detailsUrl"]?.ToString() });
        Print($"query {string.Join(" / ", values)}: {results.Count} result(s)");
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(new JsonObject { ["results"] = results }.ToJsonString());
    }
}
