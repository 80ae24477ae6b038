namespace Crm.RemoteControl.Video;

public static class FirstFrameRecovery
{
    /// <summary>How long a viewer waits for the first frame before it abandons the attempt.</summary>
    public static readonly TimeSpan ViewerTimeout = TimeSpan.FromSeconds(30);
}
