/*
 * Listens on a loopback port and, for each accepted connection, reads one HTTP request, checks its
 * bearer token, method and length, sends one JSON-RPC reply and closes the connection. AcceptAsync
 * starts from the constructor and hands each client to ServeAsync. ServeAsync reads through
 * ReadRequestAsync, dispatches through AnswerAsync and writes through RespondAsync. Tool calls go
 * to the delegate given at construction along with the server's stop token, so Dispose cancels
 * pending accepts, request reads and tool calls together. The tool list and its schemas are fixed
 * static objects that tools/list serializes as they are.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Crm.RemoteControl.Client;

namespace Crm.RemoteControl.Assistant;

/// <summary>Local MCP server: JSON-RPC 2.0 over HTTP POST on 127.0.0.1 (the streamable HTTP
/// transport, answered as plain application/json, without sessions), behind a bearer token.</summary>
/// <remarks>A socket rather than HttpListener: on Windows, http.sys gives a standard user an
/// http://127.0.0.1:port/ prefix only with a URL reservation, while a socket bound to the loopback
/// address needs none.</remarks>
public sealed class AssistantServer : IDisposable
{
    /// <summary>
    /// The head must fit in 16 KiB, which is also the size of the read buffer, and a body declared
    /// larger than 1 MiB is refused with 413.
    /// </summary>
    private const int MaximumHeaderBytes = 16 * 1024, MaximumBodyBytes = 1024 * 1024;
    /// <summary>
    /// initialize echoes the client's requested version when it is listed here, and otherwise
    /// offers the first entry.
    /// </summary>
    private static readonly string[] ProtocolVersions = ["2025-11-25", "2025-06-18", "2025-03-26"];
    /// <summary>
    /// An empty JSON object that stands in for missing params or arguments, so TryGetProperty can
    /// still be called on them.
    /// </summary>
    private static readonly JsonElement NoArguments = JsonSerializer.SerializeToElement(new { });
    /// <summary>
    /// Shared schema objects, reused by every tool that takes a session or a snapshot.
    /// </summary>
    private static readonly object Session = new { type = "string", description = "sessionId from list_sessions or connect." };
    private static readonly object Snapshot = new { type = "string", description = "snapshotId of the latest screenshot of this session." };
    /// <summary>
    /// Each entry serializes through Tool to an MCP tool descriptor; its descriptions and schema
    /// are what the assistant reads when it picks a call and fills it in.
    /// </summary>
    private static readonly object[] Tools =
    [
        Tool("list_sessions", "Lists the open remote sessions, whether each shows live video and owns mouse and keyboard control."),
        Tool("list_computers", "Lists the saved computers. Those with automatic access open with savedComputerId alone."),
        Tool("connect", "Opens a remote session, either with savedComputerId or with targetId and password. The viewer window stays visible.",
            ("savedComputerId", new { type = "string", description = "Id from list_computers." }, false),
            ("targetId", new { type = "string", maxLength = 32, description = "Remote computer id." }, false),
            ("password", new { type = "string", maxLength = 200, description = "Access password given by the remote computer." }, false)),
        Tool("screenshot", "Returns a PNG of the remote screen and its snapshotId, width and height. Input quotes this snapshotId and uses its pixel coordinates.",
            ("sessionId", Session, true)),
        Tool("disconnect", "Closes a remote session.", ("sessionId", Session, true)),
        Tool("take_control", "Asks for mouse and keyboard control of a shared session. Check list_sessions before input.", ("sessionId", Session, true)),
        Tool("click", "Moves the pointer to a point of the latest screenshot and clicks there.",
            ("sessionId", Session, true), ("snapshotId", Snapshot, true),
            ("x", new { type = "integer", minimum = 0, description = "Pixel column in the screenshot." }, true),
            ("y", new { type = "integer", minimum = 0, description = "Pixel row in the screenshot." }, true),
            ("button", new { type = "string", @enum = new[] { "left", "right", "middle" } }, false),
            ("count", new { type = "integer", minimum = 1, maximum = 3, description = "2 for a double click." }, false)),
        Tool("scroll", "Turns the mouse wheel where the pointer is.",
            ("sessionId", Session, true), ("snapshotId", Snapshot, true),
            ("steps", new { type = "integer", description = "Wheel notches: positive scrolls up, negative down." }, true)),
        Tool("press_key", "Presses keys together, then releases them, e.g. [\"Ctrl\", \"C\"].",
            ("sessionId", Session, true), ("snapshotId", Snapshot, true),
            ("keys", new { type = "array", minItems = 1, items = new { type = "string" },
                description = "Key names: A-Z, 0-9, F1-F12, Enter, Tab, Escape, Backspace, Delete, Insert, Space, Left, Up, Right, Down, Home, End, PageUp, PageDown, Ctrl, Shift, Alt, Win." }, true)),
        Tool("type_text", "Types text at the focused place of the remote screen.",
            ("sessionId", Session, true), ("snapshotId", Snapshot, true),
            ("text", new { type = "string", maxLength = 2048 }, true)),
    ];

    /// <summary>
    /// The exact bytes the Authorization header must carry, built once so each request is compared
    /// against them.
    /// </summary>
    private readonly byte[] authorization;
    /// <summary>
    /// Runs a named tool with its argument object and the server's stop token; CallToolAsync turns
    /// a null result into an empty content list and an ArgumentException into an isError result.
    /// </summary>
    private readonly Func<string, JsonElement, CancellationToken, Task<object?>> call;
    private readonly TcpListener listener;
    /// <summary>
    /// Cancelled by Dispose; it ends the accept loop, is linked into every request read and is
    /// passed to every tool call.
    /// </summary>
    private readonly CancellationTokenSource stop = new();

    public AssistantServer(string token, Func<string, JsonElement, CancellationToken, Task<object?>> call, int port)
    {
        authorization = Encoding.UTF8.GetBytes("Bearer " + token);
        this.call = call;
        // Bound to the loopback address only; if the port is taken, Start throws and so does the
        // constructor.
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        // The accept loop runs unawaited for the server's lifetime, and Dispose ends it.
        _ = AcceptAsync();
    }

    public void Dispose()
    {
        // Cancelling before Stop means the accept that Stop interrupts fails while cancellation is
        // already requested, so AcceptAsync returns instead of looping.
        stop.Cancel();
        listener.Stop();
    }

    /// <summary>
    /// Builds an anonymous object that serializes to name, description and a JSON Schema.
    /// properties keeps the parameters' order and required lists only the flagged ones; for
    /// example, screenshot yields required ["sessionId"].
    /// </summary>
    private static object Tool(string name, string description, params (string Name, object Schema, bool Required)[] parameters) => new
    {
        name,
        description,
        inputSchema = new
        {
            type = "object",
            properties = parameters.ToDictionary(parameter => parameter.Name, parameter => parameter.Schema),
            required = parameters.Where(parameter => parameter.Required).Select(parameter => parameter.Name).ToArray()
        }
    };

    private async Task AcceptAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            // Any failure after cancellation ends the loop; a SocketException on one accept is
            // skipped and the loop waits for the next client.
            try { client = await listener.AcceptTcpClientAsync(stop.Token).ConfigureAwait(false); }
            catch (Exception) when (stop.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            // Each connection is served concurrently and unawaited; ServeAsync disposes the client
            // and records its own failures.
            _ = ServeAsync(client);
        }
    }

    /// <summary>Serves one request per connection and closes it.</summary>
    private async Task ServeAsync(TcpClient client)
    {
        // Disposing the client closes the connection after the single answer, matching the
        // Connection: close header that RespondAsync sends.
        using (client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                byte[]? body;
                // Only reading the request is timed: a tool call such as connect may take longer.
                using (CancellationTokenSource reading = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                {
                    // A client that sends its head or body too slowly is cut off after 30 seconds;
                    // the resulting cancellation is swallowed below and no response is sent.
                    reading.CancelAfter(TimeSpan.FromSeconds(30));
                    body = await ReadRequestAsync(stream, reading.Token).ConfigureAwait(false);
                }
                // Null means ReadRequestAsync has already answered with an error status or the
                // client closed the connection.
                if (body is null) return;
                string? answer;
                // Only a body that fails to parse as JSON reaches this catch and gets 400;
                // AnswerAsync turns other failures into JSON-RPC errors itself.
                try { answer = await AnswerAsync(body).ConfigureAwait(false); }
                catch (JsonException)
                {
                    await RespondAsync(stream, 400, """{"jsonrpc":"2.0","id":null,"error":{"code":-32700,"message":"Parse error."}}""").ConfigureAwait(false);
                    return;
                }
                // A notification or client response yields no answer and is acknowledged with 202
                // and an empty body.
                await RespondAsync(stream, answer is null ? 202 : 200, answer).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException) { }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Network, timeout and cancellation failures are dropped silently above; any other
                // failure is logged here and the connection closes without a reply.
                Diagnostics.Record("assistant.server", exception);
            }
        }
    }

    /// <summary>Reads the request head and its Content-Length body; answers and returns null when
    /// the request is not an authorised POST that can be served.</summary>
    private async Task<byte[]?> ReadRequestAsync(NetworkStream stream, CancellationToken cancellation)
    {
        byte[] buffer = new byte[MaximumHeaderBytes];
        int length = 0, end;
        // Reads until the blank line that ends the head; end is the offset of "\r\n\r\n", and any
        // bytes after it already belong to the body.
        while ((end = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8)) < 0)
        {
            // A full buffer with no blank line yet means the head exceeds 16 KiB, which is
            // answered with 431.
            if (length == buffer.Length) { await RespondAsync(stream, 431, null).ConfigureAwait(false); return null; }
            int read = await stream.ReadAsync(buffer.AsMemory(length), cancellation).ConfigureAwait(false);
            // The client closed the connection before finishing its head, so nothing is answered.
            if (read == 0) return null;
            length += read;
        }
        // Latin1 maps each byte to one char, so the head decodes without failing on any byte; the
        // first line is the request line and is skipped when reading headers.
        string[] lines = Encoding.Latin1.GetString(buffer, 0, end).Split("\r\n");
        Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            // A line with no colon, or one starting with a colon, is ignored; a repeated header
            // keeps its last value.
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        byte[] presented = Encoding.Latin1.GetBytes(headers.GetValueOrDefault("Authorization", ""));
        // FixedTimeEquals returns false for a missing header (empty bytes) and for any length
        // difference. The token is checked before the method, so an unauthorised GET gets 401
        // rather than 405.
        if (!CryptographicOperations.FixedTimeEquals(presented, authorization))
        { await RespondAsync(stream, 401, null).ConfigureAwait(false); return null; }
        // No server-sent event stream is offered, so GET (and any other method) is refused.
        if (!lines[0].StartsWith("POST ", StringComparison.Ordinal))
        { await RespondAsync(stream, 405, null).ConfigureAwait(false); return null; }
        // A missing, non-numeric or negative Content-Length gets 411, so a request that sends no
        // length, such as a chunked one, is refused.
        if (!int.TryParse(headers.GetValueOrDefault("Content-Length"), out int size) || size < 0)
        { await RespondAsync(stream, 411, null).ConfigureAwait(false); return null; }
        if (size > MaximumBodyBytes) { await RespondAsync(stream, 413, null).ConfigureAwait(false); return null; }
        // A client waiting for 100 Continue is told to send its body only after the head has
        // passed every check above.
        if (headers.GetValueOrDefault("Expect", "").Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            await stream.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray(), cancellation).ConfigureAwait(false);
        byte[] body = new byte[size];
        // Bytes read past the head count toward the body, capped at size. With end 200, length 300
        // and size 150, 96 bytes are copied, the remaining 54 are read from the stream, and any
        // bytes past size are ignored.
        int received = Math.Min(size, length - end - 4);
        buffer.AsSpan(end + 4, received).CopyTo(body);
        // If the client closes early, ReadExactlyAsync throws EndOfStreamException, an IOException
        // that ServeAsync swallows.
        if (received < size) await stream.ReadExactlyAsync(body.AsMemory(received), cancellation).ConfigureAwait(false);
        return body;
    }

    /// <summary>The JSON-RPC answer, or null for a notification or a client response.</summary>
    private async Task<string?> AnswerAsync(byte[] body)
    {
        using JsonDocument document = JsonDocument.Parse(body);
        JsonElement message = document.RootElement;
        // A non-object message, or one without an id, is a notification and gets no reply; an id
        // without a method is a response to a request of the client's.
        if (message.ValueKind != JsonValueKind.Object || !message.TryGetProperty("id", out JsonElement id)) return null;
        if (!message.TryGetProperty("method", out JsonElement method)) return null;
        JsonElement parameters = message.TryGetProperty("params", out JsonElement value) ? value : NoArguments;
        object? result;
        try
        {
            // GetString throws for a method that is not a string, and the catch below turns that
            // into -32603. ping answers an empty object, which is non-null and so is not reported
            // as an unknown method.
            result = method.GetString() switch
            {
                "initialize" => new
                {
                    protocolVersion = parameters.TryGetProperty("protocolVersion", out JsonElement requested) &&
                        ProtocolVersions.Contains(requested.GetString()) ? requested.GetString() : ProtocolVersions[0],
                    capabilities = new { tools = new { } },
                    serverInfo = new { name = "remote-control", version = "1.0" }
                },
                "ping" => new { },
                "tools/list" => new { tools = Tools },
                "tools/call" => await CallToolAsync(parameters).ConfigureAwait(false),
                _ => null
            };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure of a handler, including an unexpected exception from a tool, becomes an
            // internal error carrying the exception's message.
            return Error(id, -32603, exception.Message);
        }
        // Only the switch's default arm yields null here, because every handled method, tools/call
        // included, returns an object.
        return result is null ? Error(id, -32601, "Method not found.") : JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result }, AssistantTools.Json);
    }

    /// <summary>
    /// The request's id element is serialized back unchanged, so a numeric id stays a number and a
    /// string id stays a string.
    /// </summary>
    private static string Error(JsonElement id, int code, string message)
        => JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code, message } }, AssistantTools.Json);

    /// <summary>Hands the tool to the caller; an ArgumentException is the assistant's mistake and
    /// comes back as a tool result marked isError, with its message.</summary>
    private async Task<object?> CallToolAsync(JsonElement parameters)
    {
        // A missing name throws from GetProperty and a null name throws here; both happen outside
        // the inner try, so they come back as a -32603 error rather than as a tool result.
        string name = parameters.GetProperty("name").GetString() ?? throw new ArgumentException("Tool name is required.");
        JsonElement arguments = parameters.TryGetProperty("arguments", out JsonElement value) ? value : NoArguments;
        try
        {
            // Checked inside the try so that arguments that are not an object come back to the
            // assistant as an isError result it can correct.
            if (arguments.ValueKind != JsonValueKind.Object) throw new ArgumentException("Tool arguments must be an object.");
            return await call(name, arguments, stop.Token).ConfigureAwait(false) ?? new { content = Array.Empty<object>() };
        }
        catch (ArgumentException exception)
        {
            return new { content = new[] { new { type = "text", text = exception.Message } }, isError = true };
        }
    }

    private static async Task RespondAsync(NetworkStream stream, int status, string? json)
    {
        byte[] body = json is null ? [] : Encoding.UTF8.GetBytes(json);
        // Only 431 relies on the default arm; every other status this class sends is listed.
        string reason = status switch
        {
            200 => "OK", 202 => "Accepted", 400 => "Bad Request", 401 => "Unauthorized", 405 => "Method Not Allowed",
            411 => "Length Required", 413 => "Content Too Large", _ => "Request Header Fields Too Large"
        };
        // Content-Length is always sent, 0 for an empty body, so the client knows where the
        // response ends; 401 names the Bearer scheme and 405 names the one allowed method.
        string head = $"HTTP/1.1 {status} {reason}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n" +
            (json is null ? "" : "Content-Type: application/json\r\n") +
            (status == 401 ? "WWW-Authenticate: Bearer\r\n" : status == 405 ? "Allow: POST\r\n" : "") + "\r\n";
        // Neither write takes a cancellation token, so neither the 30-second read limit nor
        // Dispose cuts a response short.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head)).ConfigureAwait(false);
        await stream.WriteAsync(body).ConfigureAwait(false);
    }
}
