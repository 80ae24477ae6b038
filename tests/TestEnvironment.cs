using System.Runtime.CompilerServices;

/// <summary>Every store under LocalApplicationData (XDG_DATA_HOME on Linux) goes to a fresh folder
/// of this run, never to the user's own profile.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Isolate() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("remote-control-tests").FullName);
}
