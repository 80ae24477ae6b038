namespace Crm.RemoteControl.Client;

/// <summary>This PC's identity at one service origin; Token is the device's bearer token.</summary>
public sealed record DeviceIdentity(string Origin, string Id, string Token, string Kind, string? LicenseId,
    bool Trial = false, bool TrialConsole = false);
