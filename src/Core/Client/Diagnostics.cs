/*
 * Serializes appends to one diagnostics log, one line per failure, and swallows file errors.
 */
namespace Crm.RemoteControl.Client;

/// <summary>Appends failures to a local log file; logging never throws into the caller.</summary>
public static class Diagnostics
{
    /// <summary>
    /// The lock keeps concurrent records from interleaving within the file.
    /// </summary>
    private static readonly object gate = new();

    private static readonly string logPath = LocalStore.PathOf("diagnostics.log");

    public static void Record(string area, Exception error)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                // Line endings in the message are flattened so that each record stays on one
                // timestamped line.
                File.AppendAllText(logPath, $"{DateTime.UtcNow:O} {area} {error.GetType().Name}: " +
                    error.Message.ReplaceLineEndings(" ") + Environment.NewLine);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
