/*
 * Loads, saves and clears the device identity kept as JSON in local storage.
 */
namespace Crm.RemoteControl.Client;

/// <summary>The installed console's saved device identity.</summary>
public static class IdentityStore
{
    private const string FileName = "identity.json";

    /// <summary>
    /// Null when nothing was saved or the file no longer holds valid JSON.
    /// </summary>
    public static DeviceIdentity? Load() => LocalStore.Read<DeviceIdentity>(FileName);

    public static void Save(DeviceIdentity identity) => LocalStore.Write(FileName, identity);

    public static void Clear() => LocalStore.Delete(FileName);
}
