/*
 * Runs the client against the shared test service and checks the link and host rules and the local
 * stores. Each service test takes fresh host and viewer devices from the fixture, and
 * OpenSessionAsync gives them a live session to work on. The local store tests point the data
 * folder at a temporary one through an environment variable, so they sit in a collection that does
 * not run in parallel with others, because that variable is process-wide.
 */
using System.Net;
using Crm.Connect.RemoteControl;
using Crm.RemoteControl.Client;
using Xunit;

namespace Crm.RemoteControl.Tests;

[Collection(ServiceFixture.Name)]
public sealed class ClientServiceTests(ServiceFixture service)
{
    /// <summary>
    /// The host first registers a temporary password, then the viewer opens a session to the host's
    /// id with it; the returned session id is what later calls name.
    /// </summary>
    private static async Task<string> OpenSessionAsync(CrmClient viewer, CrmClient host, string password = "secret")
    {
        await host.PostAsync("passwords", new { label = "Temporaire", password, temporary = true });
        var session = await viewer.PostAsync("sessions", new { targetDeviceId = host.Device!.Id, targetPassword = password });
        return session.GetProperty("sessionId").GetString()!;
    }

    [Fact]
    public async Task DeviceHeadersReachTheService()
    {
        using CrmClient host = service.Device(), viewer = service.Device();
        await OpenSessionAsync(viewer, host);
        // The host's own state call sees the session the viewer opened, so each side's device
        // headers identified it to the service.
        var state = await host.PostAsync("state", new { });
        Assert.True(state.GetProperty("sessionActive").GetBoolean());
        Assert.True(state.GetProperty("temporaryAllowed").GetBoolean());
    }

    [Fact]
    public async Task FailedCallsThrowWithStatusAndServiceText()
    {
        using CrmClient host = service.Device(), viewer = service.Device();
        await host.PostAsync("passwords", new { label = "Temporaire", password = "right", temporary = true });
        // A wrong password must surface as an HttpRequestException carrying the service's status
        // and its error text.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            viewer.PostAsync("sessions", new { targetDeviceId = host.Device!.Id, targetPassword = "wrong" }));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("password", refused.Message);

        var sessionId = await OpenSessionAsync(viewer, host, "right");
        // With six computers saved, the saved-access request is refused with Conflict and a
        // message naming the limit.
        for (var i = 0; i < 6; i++) await viewer.PostAsync("computers/save", new { deviceId = $"pc-{i}", name = $"PC {i}" });
        var full = await Assert.ThrowsAsync<HttpRequestException>(() =>
            viewer.PostAsync("saved-access/request", new { sessionId, name = "Seventh" }));
        Assert.Equal(HttpStatusCode.Conflict, full.StatusCode);
        Assert.Contains("six", full.Message, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task SessionCleanupEndsTheSessionOnce()
    {
        using CrmClient host = service.Device(), viewer = service.Device();
        var cleanup = new ViewerSessionCleanup(viewer, await OpenSessionAsync(viewer, host));
        // The service refuses to end a session twice, so a second request would throw here.
        await Task.WhenAll(cleanup.EndAsync(), cleanup.EndAsync());
        // A later EndAsync and Dispose must also send nothing once the session has ended.
        await cleanup.EndAsync();
        cleanup.Dispose();
        // The host's state confirms that the single end request reached the service.
        Assert.False((await host.PostAsync("state", new { })).GetProperty("sessionActive").GetBoolean());
    }
}

public sealed class ConnectRuleTests
{
    /// <summary>
    /// Each link breaks one rule: plain http, a host that only begins with the platform host, an
    /// explicit port, another path, an empty token, a token with an encoded space, another query
    /// name, or a bare token with no link.
    /// </summary>
    [Theory]
    [InlineData("http://remote-control.velrilor.com/activate?token=abc123")]
    [InlineData("https://remote-control.velrilor.com.evil.example/activate?token=abc123")]
    [InlineData("https://remote-control.velrilor.com:8443/activate?token=abc123")]
    [InlineData("https://remote-control.velrilor.com/other?token=abc123")]
    [InlineData("https://remote-control.velrilor.com/activate?token=")]
    [InlineData("https://remote-control.velrilor.com/activate?token=a%20b")]
    [InlineData("https://remote-control.velrilor.com/activate?code=abc123")]
    [InlineData("abc123")]
    public void ActivationLinkRefusesMalformedLinks(string link) =>
        Assert.Throws<FormatException>(() => ActivationLink.Token(link));

    /// <summary>
    /// Surrounding whitespace is trimmed, and letters, digits, hyphen and underscore are kept as
    /// the token.
    /// </summary>
    [Fact]
    public void ActivationLinkGivesItsToken() =>
        Assert.Equal("Ab-9_x", ActivationLink.Token(" https://remote-control.velrilor.com/activate?token=Ab-9_x "));

    /// <summary>
    /// The host must match exactly, ignoring case; the parent domain, a longer name and an IP
    /// address are refused.
    /// </summary>
    [Theory]
    [InlineData("remote-control.velrilor.com", true)]
    [InlineData("REMOTE-CONTROL.VELRILOR.COM", true)]
    [InlineData("velrilor.com", false)]
    [InlineData("remote-control.velrilor.com.example", false)]
    [InlineData("127.0.0.1", false)]
    public void ManagedPlatformAcceptsOnlyThePlatformHost(string host, bool managed) =>
        Assert.Equal(managed, ManagedPlatform.IsHost(host));
}

/// <summary>
/// Disabling parallelisation makes this collection run while no other collection runs, since its
/// tests change a process-wide variable.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class LocalStoreCollection
{
    public const string Name = "local stores";
}

/// <summary>The stores write under LocalApplicationData, which .NET takes from XDG_DATA_HOME on
/// Linux: the tests point it at a temporary folder and run alone. Elsewhere they do nothing, so as
/// not to touch the user's own files.</summary>
[Collection(LocalStoreCollection.Name)]
public sealed class LocalStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds the class anew for each test, so each test captures the variable's earlier
    /// value and gets its own folder, and Dispose puts both back.
    /// </summary>
    private readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string folder = Directory.CreateTempSubdirectory("crm-stores").FullName;

    public LocalStoreTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RecentComputersKeepPerOriginOrderWithoutDuplicates()
    {
        // On other systems the test returns early and passes without checking anything.
        if (!OperatingSystem.IsLinux()) return;
        Uri first = new("https://remote-control.velrilor.com/"), second = new("http://127.0.0.1:5080/");
        var history = new RecentComputerHistory();
        // Remembering an id already present moves it to the front instead of adding it twice, so
        // 111, 222, 111, 333 reads back newest first as 333, 111, 222.
        foreach (var id in new[] { "111", "222", "111", "333" }) history.Remember(first, id);
        history.Remember(second, "999");
        // A fresh history instance reads the same list, so Remember persists it, and each origin
        // keeps its own list.
        Assert.Equal(["333", "111", "222"], new RecentComputerHistory().Load(first));
        Assert.Equal(["999"], history.Load(second));
    }

    [Fact]
    public void StoresRoundTripAndClear()
    {
        if (!OperatingSystem.IsLinux()) return;
        var identity = new DeviceIdentity("http://127.0.0.1:5080/", "device", "token", "installed", "licence", true, true);
        IdentityStore.Save(identity);
        // The loaded identity must equal the saved one, and after Clear, Load gives null.
        Assert.Equal(identity, IdentityStore.Load());
        IdentityStore.Clear();
        Assert.Null(IdentityStore.Load());

        PrivateServerPreference.Save("http://127.0.0.1:5080/");
        Assert.Equal("http://127.0.0.1:5080/", PrivateServerPreference.Load());
        PrivateServerPreference.Clear();
        Assert.Null(PrivateServerPreference.Load());
    }
}
