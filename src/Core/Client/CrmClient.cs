/*
 * Sends JSON POSTs to one service origin and hands back the answer's JSON. Callers set Device and
 * the operator values first; each request reads them when it is built and adds the matching
 * headers. A failed answer becomes an HttpRequestException carrying the service's error text when
 * it sends one.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Crm.RemoteControl.Client;

/// <summary>Calls the service at one origin: JSON POSTs to {Origin}api/{path} carrying the
/// device and operator headers.</summary>
public sealed class CrmClient : IDisposable
{
    private readonly HttpClient http = new();

    public CrmClient(string origin) =>
        Origin = new Uri(origin.EndsWith('/') ? origin : origin + "/", UriKind.Absolute);

    /// <summary>The service's base address; always ends with '/'.</summary>
    public Uri Origin { get; }
    public DeviceIdentity? Device { get; set; }
    public string? DeviceToken => Device?.Token;
    public string? OperatorId { get; set; }
    public string? OperatorToken { get; set; }

    /// <summary>Returns the answer's JSON (an empty object for an empty answer). A non-2xx answer
    /// throws HttpRequestException with its status code and the answer's "error" text.</summary>
    public async Task<JsonElement> PostAsync(string path, object body, CancellationToken cancellation = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Origin, "api/" + path))
        {
            Content = JsonContent.Create(body, body.GetType(), options: JsonSerializerOptions.Web)
        };
        // Device headers go out only while a device is set.
        if (Device is { } device)
        {
            request.Headers.Add("X-Device-Id", device.Id);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", device.Token);
        }
        if (OperatorId is not null) request.Headers.Add("X-Operator-Id", OperatorId);
        if (OperatorToken is not null) request.Headers.Add("X-Operator-Token", OperatorToken);
        using var response = await http.SendAsync(request, cancellation).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(ErrorText(text) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}",
                null, response.StatusCode);
        // An empty body is read as "{}", so callers always get an object. Clone keeps the element
        // usable after the document is disposed.
        using var answer = JsonDocument.Parse(text.Length == 0 ? "{}" : text);
        return answer.RootElement.Clone();
    }

    public void Dispose() => http.Dispose();

    /// <summary>
    /// Gives the answer's string "error" property. It gives null for text that is not JSON, not an
    /// object, or has no string error. The caller then falls back to the status, e.g. "404 Not
    /// Found".
    /// </summary>
    private static string? ErrorText(string text)
    {
        try
        {
            using var answer = JsonDocument.Parse(text);
            return answer.RootElement.ValueKind == JsonValueKind.Object
                && answer.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String ? error.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
