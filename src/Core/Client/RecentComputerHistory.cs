namespace Crm.RemoteControl.Client;

/// <summary>The computer ids this console connected to, newest first, kept apart per origin.</summary>
public sealed class RecentComputerHistory
{
    private const string FileName = "recent-computers.json";
    private const int Limit = 10;

    public IReadOnlyList<string> Load(Uri origin) =>
        LocalStore.Read<Dictionary<string, string[]>>(FileName)?.GetValueOrDefault(origin.ToString()) ?? [];

    /// <summary>Puts the id first for this origin; ids are compared ordinally, as the console does.</summary>
    public void Remember(Uri origin, string id)
    {
        var all = LocalStore.Read<Dictionary<string, string[]>>(FileName) ?? [];
        var known = all.GetValueOrDefault(origin.ToString()) ?? [];
        all[origin.ToString()] = [id, .. known.Where(other => other != id).Take(Limit - 1)];
        LocalStore.Write(FileName, all);
    }
}
