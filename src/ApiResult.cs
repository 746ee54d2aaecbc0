using System.Text.Json;

namespace Bill_Book_Auto_Calculate;

/// <summary>
/// One accounts reply: the HTTP status and, when the body was JSON, its parsed document.
/// </summary>
public sealed record ApiResult(int StatusCode, bool IsJson, JsonDocument? Json);
