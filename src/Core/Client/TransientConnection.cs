using System.Net;
using System.Net.Sockets;

namespace Crm.RemoteControl.Client;

/// <summary>Tells passing network failures from refusals, and counts the state poll's failures in a row.</summary>
public sealed class TransientConnection
{
    private const int WarnAfter = 3;
    private int failures;

    /// <summary>True for a failure that a later try may not meet: no answer, a timeout, a gateway
    /// or an overloaded service.</summary>
    public static bool IsTransient(Exception exception) => exception switch
    {
        HttpRequestException { StatusCode: null } => true,
        HttpRequestException { StatusCode: var status } => status is HttpStatusCode.RequestTimeout
            or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout,
        TaskCanceledException { InnerException: TimeoutException } => true,
        IOException or SocketException => true,
        _ => false
    };

    /// <summary>Records one poll, failure null on success, and says whether to warn: after three
    /// transient failures in a row, or at once for any other failure.</summary>
    public bool Record(Exception? failure)
    {
        if (failure is null)
        {
            failures = 0;
            return false;
        }
        failures++;
        return failures >= WarnAfter || !IsTransient(failure);
    }
}
