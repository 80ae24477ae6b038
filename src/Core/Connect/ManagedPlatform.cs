namespace Crm.Connect.RemoteControl;

/// <summary>The managed platform, the service used when no private server is chosen.</summary>
public static class ManagedPlatform
{
    private const string PlatformHost = "remote-control.velrilor.com";
    public const string Origin = "https://" + PlatformHost + "/";

    public static bool IsHost(string host) => string.Equals(host, PlatformHost, StringComparison.OrdinalIgnoreCase);
}
