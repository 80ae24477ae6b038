using System.Text;
using Crm.RemoteControl.Client;

namespace Crm.RemoteControl.Assistant;

/// <summary>The connector's token beside the diagnostics log, and its entry in Codex's config.toml.</summary>
public static class AssistantConfiguration
{
    private const string Entry = "[mcp_servers.remote_control";
    private const string TokenFile = "assistant.token";

    /// <summary>The saved token, or null when the connector is off.</summary>
    public static string? Load() => LocalStore.ReadText(TokenFile);

    public static void Save(string token) => LocalStore.WriteText(TokenFile, token);

    public static void Disable() => LocalStore.Delete(TokenFile);

    /// <summary>Writes (or removes) this connector's streamable HTTP server table in Codex's
    /// config.toml: url and a static Authorization header (http_headers), since Codex takes no
    /// inline bearer token and its bearer_token_env_var needs a variable set in Codex's own
    /// environment. Only that table's lines change; every other byte of the file stays.
    /// Returns whether the file changed.</summary>
    public static bool ConfigureCodex(string token, bool enabled)
    {
        string? home = Environment.GetEnvironmentVariable("CODEX_HOME");
        string path = Path.Combine(string.IsNullOrEmpty(home)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex") : home, "config.toml");
        byte[] bytes = File.Exists(path) ? File.ReadAllBytes(path) : [];
        bool mark = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble);
        string text = Encoding.UTF8.GetString(bytes.AsSpan(mark ? 3 : 0));
        string newline = text.Contains("\r\n") ? "\r\n" : "\n";
        string table = $"{Entry}]{newline}url = \"http://127.0.0.1:27752/\"{newline}" +
            $"http_headers = {{ Authorization = \"Bearer {token}\" }}{newline}";
        (int start, int end) = Find(text);
        string changed;
        if (start >= 0)
        {
            // A blank line left before the table when it was appended goes with it.
            if (!enabled && text[..start].EndsWith(newline + newline, StringComparison.Ordinal)) start -= newline.Length;
            changed = text[..start] + (enabled ? table : "") + text[end..];
        }
        else if (enabled)
            changed = text.Length == 0 ? table : text + (text.EndsWith('\n') ? "" : newline) + newline + table;
        else return false;
        if (changed == text) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, changed, new UTF8Encoding(mark));
        return true;
    }

    /// <summary>The table's span: from its header (or a sub-table's) to the end of its last
    /// non-blank line before the next header; (-1, -1) when absent.</summary>
    private static (int Start, int End) Find(string text)
    {
        int start = -1, end = -1;
        for (int position = 0; position < text.Length;)
        {
            int next = text.IndexOf('\n', position) + 1;
            if (next == 0) next = text.Length;
            string line = text[position..next].Trim();
            bool ours = line.StartsWith(Entry, StringComparison.Ordinal) && line.Length > Entry.Length && line[Entry.Length] is ']' or '.';
            if (line.StartsWith('[') && !ours && start >= 0) break;
            if (ours && start < 0) start = position;
            if (start >= 0 && line.Length > 0) end = next;
            position = next;
        }
        return (start, end);
    }
}
