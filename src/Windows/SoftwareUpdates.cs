using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Controls;
using Crm.Connect.RemoteControl;
using Crm.RemoteControl.Client;

namespace Crm.RemoteControl.Windows;

/// <summary>An update offered by the service: the file at Url, SizeBytes long, whose SHA-256 is Sha256 (hex).</summary>
public sealed record UpdateManifest(string Version, string Url, long SizeBytes, string Sha256);

/// <summary>
/// Asks the configured origin (updates/latest) for the latest version of this build's channel, the
/// installer or the portable executable, and downloads it.
/// </summary>
public sealed class SoftwareUpdates(bool portable = false)
{
    private static readonly HttpClient http = new();
    private string? target;

    /// <summary>Raised, possibly off the UI thread, when a check finds another update or none any more.</summary>
    public event Action<UpdateManifest?>? DownloadTargetChanged;

    /// <summary>The offered update when it is newer than version, else null.</summary>
    public async Task<UpdateManifest?> CheckAsync(string version, CancellationToken cancellation)
    {
        using var client = new CrmClient(PrivateServerPreference.Load() ?? ManagedPlatform.Origin);
        var answer = await client.PostAsync("updates/latest", new { channel = portable ? "portable" : "installer" }, cancellation)
            .ConfigureAwait(false);
        UpdateManifest? manifest = null;
        if (answer.TryGetProperty("version", out _))
        {
            var offered = answer.Deserialize<UpdateManifest>(JsonSerializerOptions.Web) ?? throw new InvalidDataException();
            // The download address may be given relative to the origin.
            if (Version.Parse(offered.Version) > Version.Parse(version))
            {
                manifest = offered with { Url = new Uri(client.Origin, offered.Url).ToString() };
            }
        }

        if (manifest?.Version != target)
        {
            target = manifest?.Version;
            DownloadTargetChanged?.Invoke(manifest);
        }

        return manifest;
    }

    /// <summary>
    /// Downloads the update into the temporary folder and returns the file's path; progress gets the
    /// bytes received so far, on the caller's thread. OpenVerified checks the file.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateManifest manifest, CancellationToken cancellation, Action<long> progress)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "VELRILOR Remote Control updates"));
        var path = Path.Combine(folder.FullName, $"Crm.RemoteControl-{Version.Parse(manifest.Version)}.exe");
        using var response = await http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellation);
        await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long received = 0;
        for (int read; (read = await source.ReadAsync(buffer, cancellation)) > 0;)
        {
            received += read;
            if (received > manifest.SizeBytes)
            {
                throw new InvalidDataException("The update is larger than announced.");
            }

            await file.WriteAsync(buffer.AsMemory(0, read), cancellation);
            progress(received);
        }

        return path;
    }

    /// <summary>
    /// Opens the downloaded file for reading only, so that it cannot change while the handle is held,
    /// and refuses it when its size or SHA-256 differ from the manifest.
    /// </summary>
    public static IDisposable OpenVerified(string path, UpdateManifest manifest)
    {
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            if (file.Length != manifest.SizeBytes ||
                !Convert.ToHexString(SHA256.HashData(file)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The downloaded update does not match its manifest.");
            }

            return file;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>Shows on the version button the update that waits, or the running version.</summary>
    public static void ApplyChoiceTo(Button button, UpdateManifest? manifest)
    {
        button.Content = manifest is null
            ? "Version " + Assembly.GetEntryAssembly()?.GetName().Version
            : L.T("Mettre à jour") + " · " + manifest.Version;
        button.ToolTip = manifest is null
            ? L.T("Rechercher une mise à jour")
            : L.T("Installer la version") + " " + manifest.Version;
    }
}

public static class PortableUpdate
{
    /// <summary>
    /// A hidden cmd script, written beside the download, that waits for this process to exit, copies
    /// the update over the portable executable and starts it again with the same arguments.
    /// </summary>
    public static ProcessStartInfo Launcher(string path, string executable, UpdateManifest manifest)
    {
        static string Quote(string value) => "\"" + value.Replace("%", "%%") + "\"";
        var process = Environment.ProcessId;
        var script = Path.Combine(Path.GetDirectoryName(path)!, $"apply-{manifest.Version}.cmd");
        File.WriteAllLines(script,
        [
            "@echo off",
            ":wait",
            // ping waits about a second, and needs no console input as timeout does.
            $"tasklist /fi \"PID eq {process}\" | find \"{process}\" >nul && (ping -n 2 127.0.0.1 >nul & goto wait)",
            $"copy /y {Quote(path)} {Quote(executable)} >nul",
            $"start \"\" {Quote(executable)} {string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(Quote))}",
            "del \"%~f0\"",
        ]);
        return new ProcessStartInfo("cmd.exe", $"/d /c \"\"{script}\"\"") { UseShellExecute = false, CreateNoWindow = true };
    }
}
