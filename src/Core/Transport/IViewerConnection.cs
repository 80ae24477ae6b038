namespace Crm.RemoteControl.Transport;

/// <summary>One viewer's packet channel to a host: a relay connection or a view of a
/// ViewerConnectionGroup.</summary>
public interface IViewerConnection : IDisposable
{
    /// <summary>Rises each time the underlying relay is recovered on a fresh socket.</summary>
    int RecoveryGeneration { get; }
    Task SendAsync(byte[] packet, CancellationToken cancellation);
    /// <summary>Returns one whole packet, or null when the peer ended the connection.</summary>
    Task<byte[]?> ReceiveAsync(CancellationToken cancellation, int maximum = WireProtocol.MaximumMessageBytes);
    Task EndAsync();
}
