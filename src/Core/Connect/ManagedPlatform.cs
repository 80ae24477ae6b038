namespace Crm.Connect.RemoteControl;

/// <summary>The managed platform, whose default origin is https://remote-control.velrilor.com/.</summary>
public static class ManagedPlatform
{
    private const string PlatformHost = "remote-control.velrilor.com";

    public static bool IsHost(string host) => string.Equals(host, PlatformHost, StringComparison.OrdinalIgnoreCase);
}
