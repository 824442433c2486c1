// Stand-in for the Melrerex API and the main site, which cannot be had here (see README). Only the
// routes that the program calls: the licence check always refuses, licence registration is
// refused and device registration accepted (both printed), ads come from the JSON file named with
// --ads, and inventory imports are kept and counted.
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var adsFile = app.Configuration["ads"];
var importedApps = new List<JsonNode?>();

app.MapPost("/api/license/check", () => Results.Json(new
{
    allowed = false,
    code = "license_inactive",
    message = "Lisans aktif degil.",
    requiresRenewal = true,
    requiresUpdate = false,
    remoteKilled = false,
    offlineGraceDays = 3
}));

app.MapPost("/api/licenses", async (HttpRequest request) =>
{
    Console.WriteLine($"POST /api/licenses: {await new StreamReader(request.Body).ReadToEndAsync()}");
    return Results.Json(new { success = false, message = "Lisans kaydi reddedildi." }, statusCode: StatusCodes.Status403Forbidden);
});

app.MapPost("/api/devices/register", async (HttpRequest request) =>
{
    Console.WriteLine($"POST /api/devices/register: {await new StreamReader(request.Body).ReadToEndAsync()}");
    return Results.Json(new { success = true });
});

app.MapGet("/api/ads", () =>
    Results.Json(adsFile is null ? new JsonArray() : JsonNode.Parse(File.ReadAllText(adsFile))!.AsArray()));

app.MapPost("/api/inventory/import", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var apps = body?["apps"]?.AsArray().ToList() ?? [];
    lock (importedApps) importedApps.AddRange(apps);
    return Results.Json(new
    {
        imported = apps.Count,
        active = apps.Count(a => a?["isActive"]?.GetValue<bool>() == true),
        deleted = apps.Count(a => a?["isDeleted"]?.GetValue<bool>() == true),
        total = importedApps.Count
    });
});

app.Run();
