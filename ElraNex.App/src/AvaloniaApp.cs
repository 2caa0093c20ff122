/*
 * Configures an AppBuilder for App using the Inter font and trace logging.
 */
using Avalonia;
using Avalonia.Themes.Fluent;

namespace ElraNex.App;

public static class AvaloniaApp
{
    public static AppBuilder Build() =>
        AppBuilder.Configure<App>()
                  .WithInterFont()
                  .LogToTrace();
}
