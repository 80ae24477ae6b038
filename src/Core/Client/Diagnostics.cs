namespace Crm.RemoteControl.Client;

/// <summary>Appends failures to a local log file; logging never throws into the caller.</summary>
public static class Diagnostics
{
    private static readonly object gate = new();

    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VELRILOR", "RemoteControl", "diagnostics.log");

    public static void Record(string area, Exception error)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.UtcNow:O} {area} {error.GetType().Name}: " +
                    error.Message.ReplaceLineEndings(" ") + Environment.NewLine);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
