using System.Formats.Tar;
using System.IO.Compression;
using System.Runtime.InteropServices;
using ElraNex.Core.Localization;

namespace ElraNex.Core.Ocr;

public sealed class OllamaPullResult
{
    public required int ExitCode { get; init; }
    public string? StdOut { get; init; }
    public string? StdErr { get; init; }
    /// <summary>
    /// ExitCode is required even when this is set, so the exit code alone does not show whether the
    /// pull finished.
    /// </summary>
    public bool TimedOut { get; init; }
}

public sealed class OllamaInstallResult
{
    public required bool Succeeded { get; init; }

    // Human-readable, single-line outcome (e.g. what was downloaded, or why it failed).
    public required string Message { get; init; }

    // Absolute path to the `ollama` executable, set when the install left one usable.
    public string? BinaryPath { get; init; }

    public static OllamaInstallResult Ok(string message, string binaryPath)
        => new() { Succeeded = true, Message = message, BinaryPath = binaryPath };

    /// <summary>
    /// BinaryPath stays null here, so only results built by Ok carry a path.
    /// </summary>
    public static OllamaInstallResult Fail(string message)
        => new() { Succeeded = false, Message = message };
}

/// <summary>
/// Finds the local <c>ollama</c> runtime, or downloads Ollama's Linux build into the user's data
/// folder. The download needs the internet; on failure the result says why.
/// </summary>
public static class OllamaInstaller
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>Where the app keeps the runtime it installs itself.</summary>
    public static string InstallDirectory
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ElraNex", "ollama");

    /// <summary>Ollama's release archive for this machine, or null where the app can't install it.</summary>
    public static Uri? DownloadUri => !OperatingSystem.IsLinux() ? null : RuntimeInformation.OSArchitecture switch
    {
        Architecture.X64 => new Uri("https://ollama.com/download/ollama-linux-amd64.tgz"),
        Architecture.Arm64 => new Uri("https://ollama.com/download/ollama-linux-arm64.tgz"),
        _ => null,
    };

    /// <summary><c>ollama</c> on PATH first, then the one the app installed.</summary>
    public static string? FindBinary()
    {
        string name = OperatingSystem.IsWindows() ? "ollama.exe" : "ollama";
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate = Path.Combine(dir, name);
            if (File.Exists(candidate))
                return candidate;
        }

        string installed = Path.Combine(InstallDirectory, "bin", name);
        return File.Exists(installed) ? installed : null;
    }

    /// <summary>Downloads and unpacks the runtime into <see cref="InstallDirectory"/>.</summary>
    public static async Task<OllamaInstallResult> InstallAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (DownloadUri is not { } uri)
            return OllamaInstallResult.Fail(CoreLocalizer.T("Ocr.InstallUnsupported"));

        progress?.Report(CoreLocalizer.Tf("Ocr.Installing", uri.Host));
        string archive = Path.Combine(Path.GetTempPath(), $"elranex-ollama-{Guid.NewGuid():N}.tgz");
        try
        {
            using (HttpResponseMessage response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using FileStream file = File.Create(archive);
                await response.Content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }

            Directory.CreateDirectory(InstallDirectory);
            await using (var gzip = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress))
            {
                await TarFile.ExtractToDirectoryAsync(gzip, InstallDirectory, overwriteFiles: true, cancellationToken).ConfigureAwait(false);
            }

            string binary = Path.Combine(InstallDirectory, "bin", "ollama");
            if (!File.Exists(binary))
                return OllamaInstallResult.Fail(CoreLocalizer.Tf("Ocr.InstallFailed", binary));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(binary, File.GetUnixFileMode(binary) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            return OllamaInstallResult.Ok(CoreLocalizer.Tf("Ocr.Installed", binary), binary);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return OllamaInstallResult.Fail(CoreLocalizer.Tf("Ocr.InstallFailed", ex.Message));
        }
        finally
        {
            try
            {
                File.Delete(archive);
            }
            catch (IOException)
            {
                // A leftover temp file does no harm.
            }
        }
    }
}
