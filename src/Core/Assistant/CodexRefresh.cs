namespace Crm.RemoteControl.Assistant;

/// <summary>Asks a running Codex to reload its configuration.</summary>
public static class CodexRefresh
{
    /// <summary>Codex documents no way for another program to make a running instance reread
    /// config.toml: its MCP refresh request exists only inside the app-server protocol, spoken over
    /// stdio to the client that started that process. So nothing is attempted and the answer is
    /// false; the caller then tells the user to restart Codex.</summary>
    public static Task<bool> TryAsync() => Task.FromResult(false);
}
