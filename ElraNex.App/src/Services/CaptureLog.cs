using System;
using System.Diagnostics;
using System.IO;

namespace ElraNex.App.Services;

/// <summary>
/// Always-on capture diagnostics. Release builds use WinExe, so Debug.WriteLine can vanish entirely;
/// when capture returns a black image, <c>%LOCALAPPDATA%\ElraNex\capture.log</c> must already contain
/// the failure stage.
/// </summary>
internal static class CaptureLog
{
    /// <summary>
    /// Serializes the delete-and-append steps across threads.
    /// </summary>
    private static readonly object Gate = new();

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "ElraNex",
        "capture.log");

    public static void Write(string message)
    {
        // Emitted before any file access, so it appears even when the file write fails.
        Trace.WriteLine("[ElraNex capture] " + message);

        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Keeps the log bounded: once it exceeds 256 * 1024 = 262144 bytes it is deleted,
                // and this line starts a new file.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 256 * 1024)
                {
                    File.Delete(FilePath);
                }

                // Time of day only, with no date, in local time.
                File.AppendAllText(FilePath, $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            /* diagnostics must never break user flows */
        }
    }
}
