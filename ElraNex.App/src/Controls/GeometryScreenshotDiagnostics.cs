using Avalonia;
using ElraNex.App.Services;

namespace ElraNex.App.Controls;

/// <summary>Drawing-plane touch events worth a line in the capture log when a screenshot or menu goes wrong.</summary>
internal static class GeometryScreenshotDiagnostics
{
    public static void LogTouchContextArmed(Point screen, bool posted) =>
        CaptureLog.Write($"draw: touch hold armed the context menu at ({screen.X:0.#}, {screen.Y:0.#}), posted={posted}");
}
