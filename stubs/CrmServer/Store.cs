// Stand-in for the product's web service (origin), not the service: the in-memory state of
// devices, sessions, saved computers and saved-access requests.
using System.Security.Cryptography;

namespace Crm.RemoteControl.Stubs;

/// <summary>A refusal answered as {"error": message} with its HTTP status.</summary>
sealed class Refusal(int status, string message) : Exception(message)
{
    public int Status => status;
}

sealed record Password(string Id, string Label, string Secret, bool Temporary);

sealed class Computer
{
    public required string Id, DeviceId, Name;
    public int Slot;
    public bool Automatic;
}

/// <summary>A device, known from its first call by its X-Device-Id.</summary>
sealed class Device(string id)
{
    public string Id => id;
    public string? Name, Version;
    public int? Protocol;
    public DateTimeOffset? LastSeen;
    public DateTimeOffset OnlineUntil;
    public readonly List<Password> Passwords = [];
    public readonly List<Computer> Computers = [];
    public readonly List<string> PendingSessions = [], PendingAccess = [];
    public TaskCompletionSource Wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public string Display => Name ?? Id;

    /// <summary>Wakes the device's pending host/wait.</summary>
    public void Notify()
    {
        Wake.TrySetResult();
        Wake = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}

sealed class Session(string viewerId, string hostId, int protocol)
{
    private readonly Dictionary<string, string> tickets = [];
    public string Id { get; } = Store.NewId();
    public string PreparationId { get; } = Store.NewId();
    public string ViewerId => viewerId;
    public string HostId => hostId;
    public int Protocol => protocol;
    public RelayPair Relay { get; } = new();

    /// <summary>A fresh ticket for the role's next relay connection; it replaces the previous one.</summary>
    public string Issue(string role) => tickets[role] = Store.NewId();

    /// <summary>A ticket admits one connection.</summary>
    public bool Redeem(string role, string ticket) => tickets.GetValueOrDefault(role) == ticket && tickets.Remove(role);
}

sealed class AccessRequest(string viewerId, string hostId, string name)
{
    public string Id { get; } = Store.NewId();
    public string ViewerId => viewerId;
    public string HostId => hostId;
    public string Name => name;
    public string Status = "pending";
}

/// <summary>All state; callers hold the lock on the store while they read or change it.</summary>
sealed class Store
{
    public const int SavedComputers = 6;
    public readonly Dictionary<string, Device> Devices = [];
    public readonly Dictionary<string, Session> Sessions = [];
    /// <summary>Sessions that have ended, kept so that their viewer and host may end them again.</summary>
    public readonly Dictionary<string, Session> Ended = [];
    public readonly Dictionary<string, AccessRequest> Requests = [];

    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public Device Device(string id) => Devices.TryGetValue(id, out var device) ? device : Devices[id] = new(id);

    public IEnumerable<Session> Hosted(Device device) => Sessions.Values.Where(session => session.HostId == device.Id);

    /// <summary>The session when the device takes part in it, in the role if one is given; an ended
    /// session counts only when asked for.</summary>
    public Session Participant(Device device, string sessionId, string? role = null, bool ended = false) =>
        (Sessions.TryGetValue(sessionId, out var session) || (ended && Ended.TryGetValue(sessionId, out session)))
        && ((role != "host" && session.ViewerId == device.Id) || (role != "viewer" && session.HostId == device.Id))
            ? session : throw new Refusal(404, "Unknown session.");

    public void End(Session session)
    {
        Sessions.Remove(session.Id);
        Ended[session.Id] = session;
        session.Relay.CloseAll();
    }

    /// <summary>Saves or renames a computer in the device's list; false when the list is full.</summary>
    public bool Save(Device device, string deviceId, string name, bool automatic)
    {
        if (device.Computers.FirstOrDefault(pc => pc.DeviceId == deviceId) is { } known)
        {
            known.Name = name;
            known.Automatic |= automatic;
            return true;
        }
        if (device.Computers.Count >= SavedComputers) return false;
        var slot = Enumerable.Range(1, SavedComputers).First(slot => device.Computers.All(pc => pc.Slot != slot));
        device.Computers.Add(new Computer { Id = NewId(), DeviceId = deviceId, Name = name, Slot = slot, Automatic = automatic });
        return true;
    }

    public object Computers(Device device) => new
    {
        computers = device.Computers.OrderBy(pc => pc.Slot).Select(pc =>
        {
            var target = Devices.GetValueOrDefault(pc.DeviceId);
            var availability = target is null ? "offline"
                : Hosted(target).Any() ? "busy"
                : target.OnlineUntil > DateTimeOffset.UtcNow ? "ready" : "offline";
            return new
            {
                id = pc.Id, deviceId = pc.DeviceId, name = pc.Name, slot = pc.Slot, automatic = pc.Automatic, availability,
                lastSeenAt = target?.LastSeen?.ToString("O"), softwareVersion = target?.Version, deviceName = target?.Name
            };
        }).ToArray()
    };

    /// <summary>What host/wait hands the device: its new sessions, each with a host ticket, and the
    /// saved-access requests waiting for its answer. Each is handed out once.</summary>
    public object Deliver(Device device, string relayUrl)
    {
        var sessions = device.PendingSessions.Where(Sessions.ContainsKey).Select(id => Sessions[id]).Select(session => new
        {
            sessionId = session.Id, relayUrl, ticket = session.Issue("host"), protocol = session.Protocol,
            viewerName = Device(session.ViewerId).Display
        }).ToArray();
        var savedAccess = device.PendingAccess.Select(id => Requests[id]).Where(request => request.Status == "pending")
            .Select(request => new { id = request.Id, name = request.Name, viewerName = Device(request.ViewerId).Display }).ToArray();
        device.PendingSessions.Clear();
        device.PendingAccess.Clear();
        return new { sessions, savedAccess };
    }
}
