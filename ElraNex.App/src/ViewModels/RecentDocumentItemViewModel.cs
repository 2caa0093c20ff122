using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.Core.Settings;

namespace ElraNex.App.ViewModels;

public sealed partial class RecentDocumentItemViewModel : ObservableObject
{
    private readonly Func<string, Task> _openAsync;

    public RecentDocumentItemViewModel(RecentDocumentEntry entry, Func<string, Task> openAsync)
    {
        Entry = entry;
        _openAsync = openAsync;
        // Checked once at construction. FileExists does not follow later creation or deletion of
        // the file.
        FileExists = File.Exists(entry.Path);
        DisplayName = RecentDocumentDisplay.BuildDisplayName(entry);
    }

    public RecentDocumentEntry Entry { get; }

    public string DisplayName { get; }

    public bool FileExists { get; }

    /// <summary>
    /// Yields first, so the menu showing this item closes before opening rebuilds the recent list:
    /// an item already taken out of the list can no longer close its menu.
    /// </summary>
    [RelayCommand]
    private async Task OpenAsync()
    {
        await Task.Yield();
        await _openAsync(Entry.Path);
    }
}
