namespace ElraNex.Core.Help;

/// <summary>A chunk selected for the prompt, with its relevance score.</summary>
public sealed record RetrievedSection(ManualSection Section, double Score)
{
}
