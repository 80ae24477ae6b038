namespace Crm.RemoteControl.Client;

/// <summary>The origin of a private server chosen in place of the managed platform.</summary>
public static class PrivateServerPreference
{
    private const string FileName = "private-server.txt";

    /// <summary>The saved origin, or null when the managed platform is used.</summary>
    public static string? Load() => LocalStore.ReadText(FileName);

    public static void Save(string origin) => LocalStore.WriteText(FileName, origin.Trim());

    public static void Clear() => LocalStore.Delete(FileName);
}
