// Stand-in for the product's web service (origin), not the service: a plain in-memory server that
// lets the console run on this machine. Licence and identity endpoints always refuse; every other
// endpoint but updates/latest trusts the X-Device-Id header.
// Start: dotnet run --project stubs/CrmServer -- --urls http://127.0.0.1:5080 [--updates <folder>]
using System.Text.Json;

namespace Crm.RemoteControl.Stubs;

public static class CrmServer
{
    private static readonly TimeSpan LongPoll = TimeSpan.FromSeconds(25);

    /// <summary>Licence and identity calls; "licence" is the licence-details call.</summary>
    private static readonly string[] Refused =
        ["pairing", "pairing/exchange", "devices", "activation/redeem", "activation/allowance", "activation/revoke",
         "trial/start", "receiver", "licence"];

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The stand-in, configured from args (e.g. --urls http://127.0.0.1:0), not started.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        app.UseWebSockets();
        var store = new Store();
        foreach (var path in Refused)
            app.MapPost("/api/" + path, () => Error(403, "This stand-in issues no licence and no device identity."));

        void Post(string path, Func<Call, object> handle) => app.MapPost("/api/" + path, async (HttpContext context) =>
        {
            try
            {
                var call = await Call.ReadAsync(context, store);
                lock (store) return Results.Json(handle(call));
            }
            catch (Refusal refusal)
            {
                return Error(refusal.Status, refusal.Message);
            }
        });

        Post("state", c => new
        {
            sessionActive = store.Hosted(c.Device).Any(),
            temporaryAllowed = c.Device.Passwords.Any(password => password.Temporary)
        });
        Post("passwords", c =>
        {
            var temporary = c.Flag("temporary");
            // A new temporary password replaces the previous one.
            if (temporary) c.Device.Passwords.RemoveAll(password => password.Temporary);
            var created = new Password(Store.NewId(), c.Text("label"), c.Text("password"), temporary);
            c.Device.Passwords.Add(created);
            return new { id = created.Id };
        });
        Post("passwords/revoke", c =>
        {
            var id = c.Text("id");
            if (c.Device.Passwords.RemoveAll(password => password.Id == id) == 0) throw new Refusal(404, "Unknown password.");
            return new { };
        });
        Post("temporary/disable", c =>
        {
            c.Device.Passwords.RemoveAll(password => password.Temporary);
            return new { };
        });
        Post("disconnect", c =>
        {
            foreach (var session in store.Hosted(c.Device).ToArray()) store.End(session);
            c.Device.OnlineUntil = DateTimeOffset.UtcNow;
            return new { };
        });
        Post("sessions", c =>
        {
            Device host;
            if (c.Body.TryGetProperty("partnerDeviceId", out _))
            {
                var partner = c.Text("partnerDeviceId");
                var saved = c.Device.Computers.FirstOrDefault(pc => pc.Id == partner && pc.Automatic)
                    ?? throw new Refusal(403, "No automatic access to this computer.");
                host = store.Device(saved.DeviceId);
            }
            else
            {
                host = store.Devices.GetValueOrDefault(c.Text("targetDeviceId")) ?? throw new Refusal(404, "Unknown computer.");
                var password = c.Text("targetPassword");
                if (!host.Passwords.Any(known => known.Secret == password)) throw new Refusal(403, "Wrong password for this computer.");
            }
            var session = new Session(c.Device.Id, host.Id, host.Protocol ?? 5);
            store.Sessions.Add(session.Id, session);
            host.PendingSessions.Add(session.Id);
            host.Notify();
            return new
            {
                sessionId = session.Id, relayUrl = c.RelayUrl, ticket = session.Issue("viewer"), protocol = session.Protocol,
                preparationId = session.PreparationId, targetName = host.Display,
                canSaveAccess = !c.Device.Computers.Any(pc => pc.DeviceId == host.Id && pc.Automatic)
            };
        });
        Post("sessions/end", c =>
        {
            // A session that has already ended (its host stopped receiving, say) ends again for its
            // participants.
            store.End(store.Participant(c.Device, c.Text("sessionId"), ended: true));
            return new { };
        });
        Post("sessions/recover", c =>
        {
            var session = store.Participant(c.Device, c.Text("sessionId"), "viewer");
            if (session.PreparationId != c.Text("preparationId")) throw new Refusal(403, "Wrong preparation id.");
            return new { ticket = session.Issue("viewer") };
        });
        Post("sessions/resume", c =>
        {
            var role = c.Text("role");
            if (role is not ("viewer" or "host")) throw new Refusal(400, "role must be viewer or host.");
            return new { ticket = store.Participant(c.Device, c.Text("sessionId"), role).Issue(role) };
        });
        Post("saved-access/request", c =>
        {
            var session = store.Participant(c.Device, c.Text("sessionId"), "viewer");
            if (c.Device.Computers.Count >= Store.SavedComputers) throw new Refusal(409, "Six computers are already saved.");
            var request = new AccessRequest(c.Device.Id, session.HostId, c.Text("name"));
            store.Requests.Add(request.Id, request);
            var host = store.Device(session.HostId);
            host.PendingAccess.Add(request.Id);
            host.Notify();
            return new { id = request.Id };
        });
        Post("saved-access/status", c => new { status = Request(c, viewer: true).Status });
        Post("saved-access/answer", c =>
        {
            var request = Request(c, viewer: false);
            if (request.Status != "pending") throw new Refusal(409, "This request is already answered.");
            request.Status = c.Flag("approved") && store.Save(store.Device(request.ViewerId), request.HostId, request.Name, true)
                ? "approved" : "refused";
            return new { status = request.Status };
        });
        Post("computers/list", c => store.Computers(c.Device));
        Post("computers/save", c =>
        {
            if (!store.Save(c.Device, c.Text("deviceId"), c.Text("name"), false))
                throw new Refusal(409, "Six computers are already saved.");
            return store.Computers(c.Device);
        });
        Post("computers/delete", c =>
        {
            var id = c.Text("id");
            if (c.Device.Computers.RemoveAll(pc => pc.Id == id) == 0) throw new Refusal(404, "Unknown computer.");
            return store.Computers(c.Device);
        });
        Post("updates/prepare", c => new { ready = !store.Hosted(c.Device).Any() });
        // Answered without a device: the update folder given at start (--updates <folder>) holds
        // {channel}.json = {"version": "…", "file": "…"} beside the file it names, served under
        // /updates/files/. Without the folder, or for another channel, there is no update ({}).
        var updates = app.Configuration["updates"];
        app.MapPost("/api/updates/latest", async (HttpContext context) =>
        {
            using var body = await JsonDocument.ParseAsync(context.Request.Body, default, context.RequestAborted);
            var channel = body.RootElement.TryGetProperty("channel", out var value) ? value.GetString() ?? "" : "";
            var manifest = Path.Combine(updates ?? "", channel + ".json");
            if (updates is null || channel.Length == 0 || !channel.All(char.IsAsciiLetter) || !File.Exists(manifest))
                return Results.Json(new { });
            using var entry = JsonDocument.Parse(File.ReadAllText(manifest));
            var name = Path.GetFileName(entry.RootElement.GetProperty("file").GetString()!);
            var content = File.ReadAllBytes(Path.Combine(updates, name));
            return Results.Json(new
            {
                version = entry.RootElement.GetProperty("version").GetString(),
                url = $"{context.Request.Scheme}://{context.Request.Host}/updates/files/{Uri.EscapeDataString(name)}",
                sizeBytes = content.LongLength,
                sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content))
            });
        });
        app.MapGet("/updates/files/{name}", (string name) =>
            updates is not null && File.Exists(Path.Combine(updates, Path.GetFileName(name)))
                ? Results.File(Path.GetFullPath(Path.Combine(updates, Path.GetFileName(name))), "application/octet-stream")
                : Results.NotFound());

        AccessRequest Request(Call c, bool viewer) =>
            store.Requests.TryGetValue(c.Text("id"), out var request) && (viewer ? request.ViewerId : request.HostId) == c.Device.Id
                ? request : throw new Refusal(404, "Unknown saved-access request.");

        // Long poll: answers at once when something is pending, else when something arrives or
        // after 25 seconds.
        app.MapPost("/api/host/wait", async (HttpContext context) =>
        {
            try
            {
                var call = await Call.ReadAsync(context, store);
                var device = call.Device;
                Task wake;
                lock (store)
                {
                    device.Protocol = call.Number("protocol") ?? device.Protocol;
                    device.Version = call.Optional("version") ?? device.Version;
                    device.Name = call.Optional("name") ?? device.Name;
                    device.LastSeen = DateTimeOffset.UtcNow;
                    device.OnlineUntil = device.LastSeen.Value + LongPoll + TimeSpan.FromSeconds(10);
                    wake = device.PendingSessions.Count + device.PendingAccess.Count > 0 ? Task.CompletedTask : device.Wake.Task;
                }
                await Task.WhenAny(wake, Task.Delay(LongPoll, context.RequestAborted));
                if (context.RequestAborted.IsCancellationRequested) return Results.Empty;
                lock (store) return Results.Json(store.Deliver(device, call.RelayUrl));
            }
            catch (Refusal refusal)
            {
                return Error(refusal.Status, refusal.Message);
            }
        });

        app.Map("/relay", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                await Error(400, "WebSocket expected.").ExecuteAsync(context);
                return;
            }
            string role = context.Request.Query["role"].ToString(), ticket = context.Request.Query["ticket"].ToString();
            Session? session;
            lock (store)
                session = store.Sessions.GetValueOrDefault(context.Request.Query["sessionId"].ToString()) is { } known
                    && role is ("viewer" or "host") && known.Redeem(role, ticket) ? known : null;
            if (session is null)
            {
                await Error(403, "Unknown session or ticket.").ExecuteAsync(context);
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await session.Relay.RunAsync(role, socket, context.RequestAborted);
        });
        return app;
    }

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    /// <summary>One API call: the calling device, the JSON body, and the relay address of this host.</summary>
    private sealed record Call(Device Device, JsonElement Body, string RelayUrl)
    {
        public static async Task<Call> ReadAsync(HttpContext context, Store store)
        {
            var id = context.Request.Headers["X-Device-Id"].ToString();
            if (id.Length == 0) throw new Refusal(401, "The X-Device-Id header is missing.");
            JsonElement body;
            try
            {
                using var document = await JsonDocument.ParseAsync(context.Request.Body, default, context.RequestAborted);
                body = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                throw new Refusal(400, "The body must be a JSON object.");
            }
            if (body.ValueKind != JsonValueKind.Object) throw new Refusal(400, "The body must be a JSON object.");
            lock (store) return new Call(store.Device(id), body, $"ws://{context.Request.Host}/relay");
        }

        public string? Optional(string name) =>
            Body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

        public string Text(string name) => Optional(name) is { Length: > 0 } text ? text : throw new Refusal(400, $"{name} is missing.");

        public bool Flag(string name) => Body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

        public int? Number(string name) =>
            Body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
                ? number : null;
    }
}
