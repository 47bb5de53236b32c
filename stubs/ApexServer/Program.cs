// A stand-in for the APEX public service, not the real one. It answers the calls that
// Submitter COI Requests makes, keeps requests in memory, saves uploaded PDF files in a
// folder under the temp folder, and prints one line for each call.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

// user name -> (password, salt); each user gets a random salt at start
var users = app.Configuration.GetSection("Users").GetChildren()
    .ToDictionary(u => u.Key, u => (Password: u.Value ?? "", Salt: Convert.ToHexString(RandomNumberGenerator.GetBytes(16))));
var tokens = new ConcurrentDictionary<string, string>();
var requests = new ConcurrentDictionary<int, Dictionary<string, string>>();
int lastRequestID = 0;
string[] documentTypes = { "MOU", "COI", "MOURequest", "COIRequest" };
string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ApexServer")).FullName;
Console.WriteLine($"Documents are saved in {folder}");

IResult Reply(HttpRequest req, string received, int status, object? answer = null)
{
    Console.WriteLine($"{req.Method} {req.Path}{req.QueryString} {received}-> {status} {(answer == null ? "" : JsonSerializer.Serialize(answer))}");
    return answer == null ? Results.StatusCode(status) : Results.Json(answer, statusCode: status);
}

bool Authorized(HttpRequest req) => tokens.ContainsKey(req.Headers["access_token"].ToString());

// RequestID 0 makes a new request, a known one is updated; the answer is the request's id
IResult SaveRequest(HttpRequest req, params string[] required)
{
    if (!Authorized(req))
        return Reply(req, "", 401);
    if (!int.TryParse(req.Query["RequestID"], out int id) || (id != 0 && !requests.ContainsKey(id)))
        return Reply(req, "", 404);
    if (required.Any(name => string.IsNullOrEmpty(req.Query[name])))
        return Reply(req, "", 400);
    if (id == 0)
        id = Interlocked.Increment(ref lastRequestID);
    var fields = requests.GetOrAdd(id, _ => new Dictionary<string, string>());
    lock (fields)
    {
        foreach (var field in req.Query)
            fields[field.Key] = field.Value.ToString();
    }
    return Reply(req, "", 200, new { result = id.ToString() });
}

var service = app.MapGroup("/APEX/Service/APEXPublicServer.svc");

service.MapGet("/user/{user}/salt", (string user, HttpRequest req) =>
    users.TryGetValue(user, out var u) ? Reply(req, "", 200, new { salt = u.Salt }) : Reply(req, "", 404));

service.MapPost("/user/login", async (HttpRequest req) =>
{
    string body = await new StreamReader(req.Body).ReadToEndAsync();
    Login? login = null;
    try { login = JsonSerializer.Deserialize<Login>(body); } catch (JsonException) { }
    string received = body.ReplaceLineEndings("").Replace("\t", "") + " ";
    if (login?.user_name == null || !users.TryGetValue(login.user_name, out var u)
        || login.password != Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(u.Password + u.Salt))))
        return Reply(req, received, 401);
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = login.user_name;
    return Reply(req, received, 200, new { access_token = token });
});

service.MapPost("/submitterRequest", (HttpRequest req) => SaveRequest(req, "SubmitterTypeID", "PrimaryName"));

service.MapPost("/updateMOUCOIRequest", (HttpRequest req) => SaveRequest(req, "SubmitterID"));

service.MapPost("/postDocument", async (HttpRequest req) =>
{
    using var body = new MemoryStream();
    await req.Body.CopyToAsync(body);
    byte[] data = body.ToArray();
    string received = $"{data.Length} bytes ";
    string documentType = req.Query["documentType"].ToString();
    if (!Authorized(req))
        return Reply(req, received, 401);
    if (!int.TryParse(req.Query["requestID"], out int id) || !requests.ContainsKey(id))
        return Reply(req, received, 404);
    if (!documentTypes.Contains(documentType) || !data.AsSpan().StartsWith("%PDF"u8))
        return Reply(req, received, 400);
    string fileName = $"Request{id}-{documentType}.pdf";
    await File.WriteAllBytesAsync(Path.Combine(folder, fileName), data);
    return Reply(req, received, 200, new { result = fileName });
});

app.Run();

record Login(string? user_name, string? password);
