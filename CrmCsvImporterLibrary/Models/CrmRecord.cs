using System.Text.Json;

namespace CrmCsvImporterLibrary.Models;

/// <summary>A CRM record: its CRMID and its field values.</summary>
public record CrmRecord(string Id, Dictionary<string, JsonElement> Values);
