namespace Crm.RemoteControl.Video;

/// <summary>The user's choice to turn video on, kept in a file so it holds across starts. The
/// stand-in codec is built in, so enabling downloads nothing.</summary>
public static class CodecRuntime
{
    private static readonly string choicePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VELRILOR", "RemoteControl", "video.enabled");

    public static bool IsEnabled => File.Exists(choicePath);

    public static async Task EnableAsync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(choicePath)!);
        await File.WriteAllTextAsync(choicePath, "1").ConfigureAwait(false);
    }

    public static void Disable()
    {
        if (File.Exists(choicePath)) File.Delete(choicePath);
    }

    public static void EnsureReady()
    {
        if (!IsEnabled) throw new InvalidOperationException(L.T("Activez d’abord la vidéo."));
    }
}
