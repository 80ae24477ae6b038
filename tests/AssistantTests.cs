/*
 * Checks the assistant server and its helpers from the outside. A live server is started on a free
 * loopback port and driven with raw JSON-RPC posts over one shared HttpClient. PostAsync carries
 * the bearer token and returns status with body, and RpcAsync builds on it for calls that must
 * succeed with a result. The input helpers are checked against fixed pixel and key tables, and the
 * configuration writer is run against a temporary settings file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Crm.RemoteControl.Assistant;
using Xunit;

namespace Crm.RemoteControl.Tests;

public sealed class AssistantTests
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Binding to port 0 lets the system pick an unused port, which is read back and released for
    /// the server to take.
    /// </summary>
    private static int FreePort()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// A null token sends no Authorization header at all, which is how the unauthenticated case is
    /// produced; the body is read as text whatever the status, so refusals can be checked too.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string Body)> PostAsync(int port, string? token, string json)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, $"http://127.0.0.1:{port}/")
        { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        using HttpResponseMessage response = await Http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Every call uses the right token and id 7, and the answer must echo that id; reading "result"
    /// means a JSON-RPC error object in its place fails here instead of passing.
    /// </summary>
    private static async Task<JsonElement> RpcAsync(int port, string method, string parameters)
    {
        var (status, body) = await PostAsync(port, "secret", $$"""{"jsonrpc":"2.0","id":7,"method":"{{method}}","params":{{parameters}}}""");
        Assert.Equal(HttpStatusCode.OK, status);
        JsonElement answer = JsonDocument.Parse(body).RootElement;
        Assert.Equal(7, answer.GetProperty("id").GetInt32());
        return answer.GetProperty("result");
    }

    [Fact]
    public async Task ServerSpeaksMcpBehindItsTokenAndHandsToolsToTheCaller()
    {
        int port = FreePort();
        List<(string Name, string Args)> calls = [];
        // The handler records every tool call it receives and throws for click, so the test sees
        // both which calls reach it and how a thrown ArgumentException comes back.
        using (AssistantServer server = new("secret", (name, args, _) =>
        {
            calls.Add((name, args.GetRawText()));
            if (name == "click") throw new ArgumentException("Take a fresh screenshot before input.");
            return Task.FromResult<object?>(AssistantTools.Text(new { closed = true }));
        }, port))
        {
            JsonElement initialized = await RpcAsync(port, "initialize", """{"protocolVersion":"2025-06-18","capabilities":{}}""");
            Assert.Equal("2025-06-18", initialized.GetProperty("protocolVersion").GetString());
            Assert.Equal(JsonValueKind.Object, initialized.GetProperty("capabilities").GetProperty("tools").ValueKind);
            Assert.False(string.IsNullOrEmpty(initialized.GetProperty("serverInfo").GetProperty("name").GetString()));

            // A message without an id is a notification: the server answers 202 Accepted with an
            // empty body and no JSON-RPC response.
            Assert.Equal((HttpStatusCode.Accepted, ""), await PostAsync(port, "secret", """{"jsonrpc":"2.0","method":"notifications/initialized"}"""));

            JsonElement[] tools = [.. (await RpcAsync(port, "tools/list", "{}")).GetProperty("tools").EnumerateArray()];
            // The list is compared in order, so adding or reordering a tool changes this
            // expectation.
            Assert.Equal(["list_sessions", "list_computers", "connect", "screenshot", "disconnect", "take_control", "click", "scroll", "press_key", "type_text"],
                tools.Select(tool => tool.GetProperty("name").GetString()));
            JsonElement click = tools.Single(tool => tool.GetProperty("name").GetString() == "click").GetProperty("inputSchema");
            Assert.Equal(["sessionId", "snapshotId", "x", "y"], click.GetProperty("required").EnumerateArray().Select(item => item.GetString()));

            // The arguments reach the handler as their raw JSON text, and the handler's return
            // value comes back as the first content item's text.
            JsonElement result = await RpcAsync(port, "tools/call", """{"name":"disconnect","arguments":{"sessionId":"s1"}}""");
            Assert.Equal(("disconnect", """{"sessionId":"s1"}"""), calls.Single());
            Assert.Equal("""{"closed":true}""", result.GetProperty("content")[0].GetProperty("text").GetString());
            Assert.False(result.TryGetProperty("isError", out _));

            // This click lacks sessionId, snapshotId and y, yet the server hands it on without
            // checking the schema's required fields; the thrown message returns as a tool result
            // with isError true, not as a JSON-RPC error.
            JsonElement refused = await RpcAsync(port, "tools/call", """{"name":"click","arguments":{"x":1}}""");
            Assert.True(refused.GetProperty("isError").GetBoolean());
            Assert.Equal("Take a fresh screenshot before input.", refused.GetProperty("content")[0].GetProperty("text").GetString());

            string list = """{"jsonrpc":"2.0","id":1,"method":"tools/list"}""";
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(port, null, list)).Status);
            // The token comparison is case-sensitive: a token differing only in one letter's case
            // is refused like a missing one.
            Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(port, "secreT", list)).Status);
            // Only the disconnect and click calls were recorded, so refused requests never reach
            // the handler.
            Assert.Equal(2, calls.Count);
        }
        // Once the server is disposed the port no longer accepts connections, so the request fails
        // at the HTTP level.
        await Assert.ThrowsAsync<HttpRequestException>(() => PostAsync(port, "secret", "{}"));
    }

    [Fact]
    public void InputMapsScreenshotPixelsAndKeyNamesAndRefusesTheRest()
    {
        // The expected values fit the pixel centre scaled to 0 to 65535 and rounded down: x = 960
        // of 1920 gives (2·960+1)·65535/3840 ≈ 32784.06, so 32784; a value equal to the width, or
        // below zero, is outside the screenshot and refused.
        Assert.Equal((17, 30), AssistantInput.Coordinates(0, 0, 1920, 1080));
        Assert.Equal((32784, 32797), AssistantInput.Coordinates(960, 540, 1920, 1080));
        Assert.Equal((65517, 65504), AssistantInput.Coordinates(1919, 1079, 1920, 1080));
        Assert.Throws<ArgumentException>(() => AssistantInput.Coordinates(1920, 0, 1920, 1080));
        Assert.Throws<ArgumentException>(() => AssistantInput.Coordinates(0, -1, 1920, 1080));

        // The expected codes are the Windows virtual-key codes for these names, and lower-case
        // "ctrl" is accepted beside "Enter" and "Win"; F13, an accented letter and null are
        // refused with ArgumentException.
        Assert.Equal([0x41, 0x37, 0x0D, 0x11, 0x74, 0x2E, 0x5B], new[] { "a", "7", "Enter", "ctrl", "F5", "Delete", "Win" }.Select(AssistantInput.Key));
        Assert.Throws<ArgumentException>(() => AssistantInput.Key("F13"));
        Assert.Throws<ArgumentException>(() => AssistantInput.Key("é"));
        Assert.Throws<ArgumentException>(() => AssistantInput.Key(null));
    }

    [Fact]
    public void CodexEntryIsAddedReplacedAndRemovedLeavingTheRestOfTheFile()
    {
        // Each run works on a fresh temporary folder and points the home variable at it; finally
        // restores the earlier value, or removes the variable when it had none.
        string home = Directory.CreateTempSubdirectory().FullName, path = Path.Combine(home, "config.toml");
        string? previous = Environment.GetEnvironmentVariable("CODEX_HOME");
        // CODEX_HOME is process-wide: no other test reads it.
        Environment.SetEnvironmentVariable("CODEX_HOME", home);
        try
        {
            // The original has CRLF line endings and another server section, and both must survive
            // every change below.
            string original = "model = \"o3\"\r\n\r\n[mcp_servers.docs]\r\nurl = \"https://docs.example/mcp\"\r\n";
            File.WriteAllText(path, original);

            // Adding appends the entry after a blank line and returns true; a second identical
            // call returns false because the file already holds exactly that entry.
            Assert.True(AssistantConfiguration.ConfigureCodex("abc", true));
            Assert.Equal(original + "\r\n[mcp_servers.remote_control]\r\nurl = \"http://127.0.0.1:27752/\"\r\n" +
                "http_headers = { Authorization = \"Bearer abc\" }\r\n", File.ReadAllText(path));
            Assert.False(AssistantConfiguration.ConfigureCodex("abc", true));

            // A section placed after the entry checks that a new token rewrites the entry in
            // place, keeping the blank line and the following section.
            File.AppendAllText(path, "\r\n[profiles.fast]\r\nmodel = \"mini\"\r\n");
            Assert.True(AssistantConfiguration.ConfigureCodex("def", true));
            string replaced = File.ReadAllText(path);
            Assert.Contains("Bearer def\" }\r\n\r\n[profiles.fast]", replaced);
            Assert.DoesNotContain("abc", replaced);

            // Removing deletes the entry with the blank line before it, giving back the original
            // text plus the later section; removing again changes nothing and returns false.
            Assert.True(AssistantConfiguration.ConfigureCodex("", false));
            Assert.Equal(original + "\r\n[profiles.fast]\r\nmodel = \"mini\"\r\n", File.ReadAllText(path));
            Assert.False(AssistantConfiguration.ConfigureCodex("", false));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CODEX_HOME", previous);
            Directory.Delete(home, true);
        }
    }
}
