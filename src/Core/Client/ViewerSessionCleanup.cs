namespace Crm.RemoteControl.Client;

/// <summary>Ends one viewer session on the service once, whichever exit of the viewer comes first.</summary>
public sealed class ViewerSessionCleanup(CrmClient client, string sessionId) : IDisposable
{
    private readonly object gate = new();
    private Task? ending;

    /// <summary>Later calls share the first call's request; only a failed request is tried again.</summary>
    public Task EndAsync()
    {
        lock (gate)
        {
            if (ending is null || ending.IsFaulted || ending.IsCanceled)
                ending = client.PostAsync("sessions/end", new { sessionId });
            return ending;
        }
    }

    /// <summary>The console is closing: ends the session if nothing did, waiting two seconds at most.</summary>
    public void Dispose()
    {
        try
        {
            EndAsync().Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception exception)
        {
            Diagnostics.Record("viewer.session-end", exception);
        }
    }
}
