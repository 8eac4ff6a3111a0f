// Stands in for the Jaldevio Books server (and starts the stand-in network receipt printer), so the till
// can run here: `dotnet run --project stubs/StandIns`. Reads books.json; keeps tills and received items in state.json.
using System.Text.Json.Nodes;

// Handlers share one JSON state object, locked for each read or change and rewritten whole to disk
// after each change. Catalogue answers come from books.json as read at start-up, and carry the
// full lists only while the till's since is below its version.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHostedService<Printer>();
var app = builder.Build();
var dir = app.Environment.ContentRootPath;
var books = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "books.json")))!;
var statePath = Path.Combine(dir, "state.json");
var state = File.Exists(statePath) ? JsonNode.Parse(File.ReadAllText(statePath))!.AsObject()
    : new JsonObject { ["tills"] = new JsonObject(), ["outbox"] = new JsonArray() };
var outbox = state["outbox"]!.AsArray();

void Save() => File.WriteAllText(statePath, state.ToJsonString());
bool Known(HttpRequest r)
{
    var auth = r.Headers.Authorization.ToString();
    lock (state)
        return auth.StartsWith("Bearer ") && state["tills"]![auth[7..]] is not null;
}
string? Field(JsonNode? body, string name) =>
    body?.AsObject().FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value?.ToString();

var api = app.MapGroup("/api/till");
api.MapPost("pair", (JsonObject req) =>
{
    if (books["codes"]![(string?)req["code"] ?? ""] is not { } till)
        return Results.NotFound();
    var (token, deviceId) = (Guid.NewGuid().ToString("N"), Guid.NewGuid());
    lock (state)
    {
        state["tills"]![token] = new JsonObject { ["deviceId"] = deviceId, ["name"] = req["name"]?.DeepClone() };
        Save();
    }
    return Results.Ok(new { deviceId, token, tillName = till["tillName"], outletName = till["outletName"] });
});
api.MapGet("catalogue", (HttpRequest r, long since) =>
{
    var version = (long)books["version"]!;
    JsonNode? List(string name) => since < version ? books[name] : new JsonArray();
    return Known(r) ? Results.Ok(new { version, products = List("products"), staff = List("staff") }) : Results.Unauthorized();
});
api.MapPost("outbox", (HttpRequest r, JsonObject item) =>
{
    if (!Known(r))
        return Results.Unauthorized();
    lock (state)
    {
        // A repeated id replaces the copy held.
        foreach (var old in outbox.Where(n => Field(n, "id") == Field(item, "id")).ToList())
            outbox.Remove(old);
        outbox.Add(item);
        Save();
    }
    return Results.Ok();
});
api.MapGet("shifts/{shiftId}", (HttpRequest r, string shiftId) =>
{
    lock (state)
        return Known(r) ? Results.Ok(new { sales = outbox.Count(n => Field(n, "kind") == "sale" && Field(n!["body"], "shiftId") == shiftId) })
            : Results.Unauthorized();
});
api.MapGet("version", () => books["app"]);
app.Run("http://127.0.0.1:5080");
