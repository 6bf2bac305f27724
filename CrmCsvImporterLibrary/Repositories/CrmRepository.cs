using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CrmCsvImporterLibrary.Models;

namespace CrmCsvImporterLibrary.Repositories;

/// <summary>
/// The CRM's HTTP API, with the login's Basic credentials on every request. A non-success answer
/// throws an HttpRequestException carrying the status and the server's message.
/// </summary>
public class CrmRepository
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public CrmRepository(string? url, string? username, string? password)
    {
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("The CRM environment address is empty.");
        _http = new HttpClient { BaseAddress = new Uri(url.TrimEnd('/') + "/api/"), Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));
    }

    public Task<List<string>> GetModulesAsync() => SendAsync<List<string>>(HttpMethod.Get, "modules");

    public Task<List<CrmField>> GetFieldsAsync(string module) =>
        SendAsync<List<CrmField>>(HttpMethod.Get, $"{ModulePath(module)}/fields");

    public Task RenameFieldAsync(string module, string field, string label) =>
        SendAsync<JsonElement>(HttpMethod.Put, $"{ModulePath(module)}/fields/{Uri.EscapeDataString(field)}", new { label });

    /// <summary>Records whose named fields all equal the given values; the key "q" matches any field.</summary>
    public Task<List<CrmRecord>> FindRecordsAsync(string module, IEnumerable<KeyValuePair<string, string>> filter) =>
        SendAsync<List<CrmRecord>>(HttpMethod.Get, $"{ModulePath(module)}/records?"
            + string.Join("&", filter.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}")));

    /// <summary>The record, or null when the CRM has no record with that id.</summary>
    public async Task<CrmRecord?> GetRecordAsync(string module, string id)
    {
        try
        {
            return await SendAsync<CrmRecord>(HttpMethod.Get, RecordPath(module, id));
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>Values are strings, null, or a list of ids for a multirelation field. Returns the new id.</summary>
    public async Task<string> CreateRecordAsync(string module, IDictionary<string, object?> values) =>
        (await SendAsync<CrmRecord>(HttpMethod.Post, $"{ModulePath(module)}/records", values)).Id;

    public Task UpdateRecordAsync(string module, string id, IDictionary<string, object?> values) =>
        SendAsync<CrmRecord>(HttpMethod.Put, RecordPath(module, id), values);

    public Task<CrmRecord> RunFormulasAsync(string module, string id) =>
        SendAsync<CrmRecord>(HttpMethod.Post, $"{RecordPath(module, id)}/formulas");

    private static string ModulePath(string module) => $"modules/{Uri.EscapeDataString(module)}";

    private static string RecordPath(string module, string id) => $"{ModulePath(module)}/records/{Uri.EscapeDataString(id)}";

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"The CRM answered {(int)response.StatusCode} {response.ReasonPhrase}: {await response.Content.ReadAsStringAsync()}",
                null, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions))!;
    }
}
