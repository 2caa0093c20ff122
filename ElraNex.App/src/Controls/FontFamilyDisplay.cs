using Avalonia.Data;
using Avalonia.Data.Converters;
using ElraNex.Core.Model;

namespace ElraNex.App.Controls;

/// <summary>
/// Отображает семейство без суффикса стиля начертания.
/// </summary>
public static class FontFamilyDisplay
{
    /// <summary>
    /// Binding converter that shows family names through TextTypography.ToDisplayName.
    /// </summary>
    public static FuncValueConverter<string?, string> Name { get; } =
        new FuncValueConverter<string?, string>(TextTypography.ToDisplayName);
}
