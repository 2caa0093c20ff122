namespace ElraNex.Core.Model;

/// <summary>Author and title of a document, asked for by the new-document dialog.</summary>
public sealed class DocumentMetadata
{
    public string? Title { get; set; }
    public string? AuthorFirstName { get; set; }
    public string? AuthorLastName { get; set; }
    public DateOnly? CreatedDate { get; set; }

    /// <summary>Takes every field from <paramref name="other"/>.</summary>
    public void CopyFrom(DocumentMetadata other)
    {
        ArgumentNullException.ThrowIfNull(other);
        Title = other.Title;
        AuthorFirstName = other.AuthorFirstName;
        AuthorLastName = other.AuthorLastName;
        CreatedDate = other.CreatedDate;
    }
}
