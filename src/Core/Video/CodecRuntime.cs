using Crm.RemoteControl.Client;

namespace Crm.RemoteControl.Video;

/// <summary>The user's choice to turn video on, kept in a file so it holds across starts. The
/// stand-in codec is built in, so enabling downloads nothing.</summary>
public static class CodecRuntime
{
    private const string ChoiceFile = "video.enabled";

    public static bool IsEnabled => File.Exists(LocalStore.PathOf(ChoiceFile));

    public static Task EnableAsync()
    {
        LocalStore.WriteText(ChoiceFile, "1");
        return Task.CompletedTask;
    }

    public static void Disable() => LocalStore.Delete(ChoiceFile);

    public static void EnsureReady()
    {
        if (!IsEnabled) throw new InvalidOperationException(L.T("Activez d’abord la vidéo."));
    }
}
