/*
 * Plain data holder for one user-built formula template; its string properties start as empty
 * strings, so a newly constructed entry has no null text.
 */
using ElraNex.Core.Persistence;

namespace ElraNex.Core.Settings;

/// <summary>自定义公式模版条目（用户自建的公式模版）。</summary>
public sealed class CustomFormulaTemplateEntry
{
    public string Id { get; set; } = string.Empty;
    public string TopicId { get; set; } = string.Empty; // 引导课的模版只在该题出现
    public string Title { get; set; } = string.Empty;
    public string Preview { get; set; } = string.Empty; // LaTeX 片段
    public ElraNexNodeDto? Content { get; set; } // null ⇒ 用 Preview
}
