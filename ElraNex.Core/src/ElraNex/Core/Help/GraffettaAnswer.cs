using System.Collections.Generic;

namespace ElraNex.Core.Help;

/// <summary>
/// An answer to a free-text question. It holds the answer text, the ordered manual sections
/// the answer is based on, and whether the manual did not cover the question.
/// </summary>
public sealed record GraffettaAnswer(string Text, IReadOnlyList<ManualSection> Sections, bool NotFound);
