using ElraNex.Core.Model;

namespace ElraNex.Core.Persistence;

/// <summary>Where documents are saved when the user has not chosen a file.</summary>
public static class DocumentSaveLocations
{
    /// <summary>The "ElraNex" folder in the user's documents folder (the home folder when there is none).</summary>
    public static string DefaultDirectory
    {
        get
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(documents))
                documents = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrWhiteSpace(documents))
                documents = Path.GetTempPath();
            return Path.Combine(documents, "ElraNex");
        }
    }

    /// <summary>The default folder plus the name built from the title, author and date.</summary>
    public static string BuildDefaultFilePath(DocumentMetadata metadata) =>
        Path.Combine(DefaultDirectory, DocumentFileNames.BuildFileName(metadata));

    /// <summary>Creates the folder that will hold <paramref name="filePath"/>.</summary>
    public static void EnsureDirectoryExists(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
    }
}
