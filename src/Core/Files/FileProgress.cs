namespace Crm.RemoteControl.Files;

/// <summary>Locally measured progress of one explorer or file-transfer operation.</summary>
public sealed record FileProgress(string Name, long Bytes, long Total,
    int Completed, int Count);
