using Crm.RemoteControl.Client;
using Crm.RemoteControl.Stubs;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Crm.RemoteControl.Tests;

/// <summary>Runs the service stand-in (stubs/CrmServer) in the test process on a free loopback port.
/// Use it through [Collection(ServiceFixture.Name)].</summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public const string Name = "service";
    private WebApplication? server;

    /// <summary>The stand-in's origin, e.g. http://127.0.0.1:41234/.</summary>
    public string Origin { get; private set; } = "";

    /// <summary>The stand-in's update folder (--updates): no update until a test writes a manifest.</summary>
    public string Updates { get; } = Directory.CreateTempSubdirectory("remote-control-updates").FullName;

    public async Task InitializeAsync()
    {
        server = CrmServer.Build(["--urls", "http://127.0.0.1:0", "--updates", Updates, "--Logging:LogLevel:Default=Warning"]);
        await server.StartAsync();
        Origin = server.Urls.Single() + "/";
    }

    public async Task DisposeAsync()
    {
        if (server is null) return;
        await server.StopAsync();
        await server.DisposeAsync();
    }

    /// <summary>A client of a new device of its own; the test makes the identity, as the stand-in
    /// issues none.</summary>
    public CrmClient Device() =>
        new(Origin) { Device = new DeviceIdentity(Origin, Guid.NewGuid().ToString("N"), "token", "installed", "licence") };
}

[CollectionDefinition(ServiceFixture.Name)]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture>;
