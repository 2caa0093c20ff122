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

    [RelayCommand]
    private Task OpenAsync() => _openAsync(Entry.Path);
}
