// Stand-in for the program's API server, which cannot be had here: a small in-memory replacement
// written from the client's calls (src/Services/NetworkService.cs, src/DownloadFile.xaml.cs and
// the wire names in src/Model/DataModels.cs). Every answer is {"status", "message", "response"};
// the client reads only the body. Start it with:
//   dotnet run --project stubs/ApiServer --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();

var tokensByMachine = new ConcurrentDictionary<string, string>();
var usersBySerialKey = new ConcurrentDictionary<string, object>();
string dataFolder = AppContext.BaseDirectory;
var catalog = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Path.Combine(dataFolder, "catalog.json")));

IResult Answer(int status, string message, object? response = null) =>
    Results.Json(new { status, message, response });

string? Field(JsonElement body, string name) =>
    body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
        ? value.GetString() : null;

bool Authorized(HttpRequest request) =>
    tokensByMachine.Values.Contains(request.Headers["access-token"].ToString());

app.MapPost("/api/get-access-token", (JsonElement body) =>
{
    string? machineId = Field(body, "machine_id");
    if (string.IsNullOrWhiteSpace(machineId))
    {
        return Answer(400, "machine_id is required");
    }
    string token = tokensByMachine.GetOrAdd(machineId, _ => Guid.NewGuid().ToString("N"));
    return Answer(200, "Access token issued", token);
});

app.MapPost("/api/add-user", (HttpRequest request, JsonElement body) =>
{
    if (!Authorized(request))
    {
        return Answer(401, "Invalid or missing access-token");
    }
    string[] required = { "customer_name", "email", "phone", "serial_key" };
    string? missing = required.FirstOrDefault(name => string.IsNullOrWhiteSpace(Field(body, name)));
    if (missing != null)
    {
        return Answer(400, $"{missing} is required");
    }
    string serialKey = Field(body, "serial_key")!;
    if (usersBySerialKey.TryGetValue(serialKey, out var existing))
    {
        return Answer(200, "User already exist", existing);
    }
    var user = new { user_token_id = Guid.NewGuid().ToString("N"), access_token = Guid.NewGuid().ToString("N") };
    usersBySerialKey[serialKey] = user;
    return Answer(200, "User added", user);
});

app.MapPost("/api/get-software", (HttpRequest request) =>
    Authorized(request) ? Answer(200, "Software list", catalog) : Answer(401, "Invalid or missing access-token"));

app.MapGet("/downloads/{name}", (string name) =>
{
    string path = Path.Combine(dataFolder, "downloads", Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/octet-stream", Path.GetFileName(path)) : Results.NotFound();
});

app.Run();
