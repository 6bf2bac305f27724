// Stand-in for the CRM server, which can't be had here: the CRM's HTTP API over records kept in
// memory, with the modules and fields of schema.json beside it and one user from the command line:
// dotnet run --project stubs/CrmStub -- --urls http://127.0.0.1:5080 --user admin --password secret
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{app.Configuration["user"]}:{app.Configuration["password"]}"));

var schema = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, List<Field>>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.json")), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!;
var records = schema.Keys.ToDictionary(m => m, _ => new List<CrmRecord>());
var nextId = 1;
var gate = new SemaphoreSlim(1);

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != expectedAuthorization)
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsync("Login refused: wrong username or password.");
        return;
    }
    await gate.WaitAsync();
    try
    {
        await next(context);
    }
    finally
    {
        gate.Release();
    }
});

app.MapGet("/api/modules", () => schema.Keys);

app.MapGet("/api/modules/{m}/fields", (string m) => schema.TryGetValue(m, out var fields) ? Results.Ok(fields) : NoModule(m));

app.MapPut("/api/modules/{m}/fields/{name}", (string m, string name, JsonObject body) =>
{
    var field = schema.GetValueOrDefault(m)?.FirstOrDefault(f => f.Name == name);
    if (field is null)
        return Results.NotFound($"No field {name} in {m}.");
    field.Label = (string?)body["label"] ?? field.Label;
    return Results.Ok(field);
});

app.MapGet("/api/modules/{m}/records", (string m, HttpRequest request) =>
{
    if (!records.TryGetValue(m, out var list))
        return NoModule(m);
    var query = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
    return Results.Ok(list.Where(r => query.All(q => q.Key == "q"
        ? r.Values.Values.Any(v => Holds(v, q.Value))
        : Holds(r.Values.GetValueOrDefault(q.Key), q.Value))));
});

app.MapGet("/api/modules/{m}/records/{id}", (string m, string id) =>
    Find(m, id) is { } record ? Results.Ok(record) : Results.NotFound($"No record {id} in {m}."));

app.MapPost("/api/modules/{m}/records", (string m, JsonObject body) =>
{
    if (!records.TryGetValue(m, out var list))
        return NoModule(m);
    if (Validate(m, body) is { } error)
        return Results.BadRequest(error);
    var record = new CrmRecord((nextId++).ToString(), []);
    SetValues(m, record, body);
    list.Add(record);
    return Results.Created($"/api/modules/{m}/records/{record.Id}", record);
});

app.MapPut("/api/modules/{m}/records/{id}", (string m, string id, JsonObject body) =>
{
    if (Find(m, id) is not { } record)
        return Results.NotFound($"No record {id} in {m}.");
    if (Validate(m, body) is { } error)
        return Results.BadRequest(error);
    SetValues(m, record, body);
    return Results.Ok(record);
});

app.MapPost("/api/modules/{m}/records/{id}/formulas", (string m, string id) =>
{
    if (Find(m, id) is not { } record)
        return Results.NotFound($"No record {id} in {m}.");
    foreach (var field in schema[m].Where(f => f.Formula is not null))
        record.Values[field.Name] = Regex.Replace(field.Formula!, @"\{(\w+)\}", x => Text(record.Values.GetValueOrDefault(x.Groups[1].Value)));
    return Results.Ok(record);
});

app.Run();

IResult NoModule(string m) => Results.NotFound($"No module {m}.");

CrmRecord? Find(string m, string id) => records.GetValueOrDefault(m)?.FirstOrDefault(r => r.Id == id);

// A multirelation value holds the id; any other value equals it as text (null as "").
static bool Holds(JsonNode? value, string wanted) =>
    value is JsonArray ids ? ids.Any(i => (string?)i == wanted) : Text(value) == wanted;

static string Text(JsonNode? value) =>
    value is JsonArray ids ? string.Join(", ", ids.Select(i => (string?)i)) : value?.GetValue<string>() ?? "";

string? Validate(string m, JsonObject body)
{
    foreach (var (name, value) in body)
    {
        if (schema[m].FirstOrDefault(f => f.Name == name) is not { } field)
            return $"Unknown field {name} in {m}.";
        if (value is JsonArray && field.Type != "multirelation")
            return $"Field {name} takes one value, not a list.";
        if (value is not null and not JsonArray && value.GetValueKind() != System.Text.Json.JsonValueKind.String)
            return $"Field {name} takes a string.";
        if (field.MaxLength is int max && value is JsonValue && ((string?)value)!.Length > max)
            return $"Field {name} is longer than {max} characters.";
        if (field.RelatedModule is { } related && value is not null)
        {
            var ids = value is JsonArray array ? array.Select(i => (string?)i) : [(string?)value];
            if (ids.FirstOrDefault(i => Find(related, i ?? "") is null) is { } missing)
                return $"Field {name}: no {related} record has the id {missing}.";
        }
    }
    return null;
}

void SetValues(string m, CrmRecord record, JsonObject body)
{
    foreach (var (name, value) in body)
    {
        var multi = schema[m].First(f => f.Name == name).Type == "multirelation";
        record.Values[name] = multi && value is JsonValue ? new JsonArray(value.DeepClone()) : value?.DeepClone();
    }
}

record CrmRecord(string Id, Dictionary<string, JsonNode?> Values);

class Field
{
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public string Type { get; set; } = "text";
    public int? MaxLength { get; set; }
    public string? RelatedModule { get; set; }
    public string? Formula { get; set; }
}
