using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElraNex.Core.Ocr;

/// <summary>
/// Reads the vision model's reply: the JSON object <c>{kind, content, caption}</c> it is asked for,
/// or plain text when it ignored the format; undoes the escaping models leave in their text.
/// </summary>
public static partial class OcrContentParser
{
    /// <summary>Kind, content and caption of a reply. The kind is inferred from the content when the model gave none.</summary>
    public static (OcrContentKind? Kind, string Content, string? Caption) ParseResponse(string? reply)
    {
        string text = FenceRegex().Replace((reply ?? string.Empty).Trim(), string.Empty).Trim();
        OcrContentKind? kind = null;
        string? caption = null;
        if (TryReadObject(text, out OcrContentKind? readKind, out string? content, out string? readCaption))
        {
            kind = readKind;
            caption = string.IsNullOrWhiteSpace(readCaption) ? null : readCaption.Trim();
            text = content ?? string.Empty;
        }

        text = UnescapeOcrContent(text).Trim();
        if (kind is null && text.Length > 0)
            kind = Classify(text);
        return (kind, text, caption);
    }

    /// <summary>
    /// Undoes escaping left in a reply: a quoted JSON string, literal <c>\n</c> and <c>\"</c>, and
    /// LaTeX whose backslashes were all doubled. LaTeX commands such as <c>\nu</c> or <c>\neq</c>
    /// and <c>\\</c> line breaks are kept.
    /// </summary>
    public static string UnescapeOcrContent(string content)
    {
        string text = content.Trim();
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
        {
            try
            {
                text = JsonSerializer.Deserialize<string>(text) ?? text;
            }
            catch (JsonException)
            {
                // Not a JSON string after all.
            }
        }

        // Doubled backslashes before every command ("\\frac") mean the whole text was escaped once more.
        if (DoubledCommandRegex().IsMatch(text) && !SingleCommandRegex().IsMatch(text))
            text = DoubledCommandRegex().Replace(text, "\\");
        text = EscapedNewlineRegex().Replace(text, "\n");
        return text.Replace("\\\"", "\"", StringComparison.Ordinal);
    }

    /// <summary>True when the text is JSON (an object or array), not something to insert.</summary>
    public static bool LooksLikeJsonDump(string content)
    {
        string text = content.Trim();
        if (text.Length < 2 || !(text[0] == '{' && text[^1] == '}' || text[0] == '[' && text[^1] == ']'))
            return JsonKeyRegex().Matches(text).Count >= 2;
        try
        {
            using JsonDocument _ = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return JsonKeyRegex().Matches(text).Count >= 2;
        }
    }

    /// <summary>Splits text into plain-text blocks and formula blocks (<c>$…$</c>, <c>$$…$$</c>, <c>\(…\)</c>, <c>\[…\]</c>).</summary>
    public static IReadOnlyList<OcrContentBlock> SplitBlocks(string content)
    {
        var blocks = new List<OcrContentBlock>();
        int at = 0;
        foreach (Match match in FormulaRegex().Matches(content))
        {
            AddText(content[at..match.Index]);
            string formula = match.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value.Trim();
            if (formula.Length > 0)
                blocks.Add(new OcrContentBlock(OcrBlockKind.Formula, formula));
            at = match.Index + match.Length;
        }
        AddText(content[at..]);
        return blocks;

        void AddText(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                blocks.Add(new OcrContentBlock(OcrBlockKind.Text, text.Trim()));
        }
    }

    /// <summary>
    /// Mixed when text and delimited formulas meet; otherwise Formula when the text reads as math
    /// (LaTeX commands or operators, at most two words) and Text when it reads as words.
    /// </summary>
    public static OcrContentKind Classify(string content)
    {
        IReadOnlyList<OcrContentBlock> blocks = SplitBlocks(content);
        bool formula = blocks.Any(b => b.Kind == OcrBlockKind.Formula);
        bool text = blocks.Any(b => b.Kind == OcrBlockKind.Text && WordRegex().Matches(b.Content).Count > 0);
        if (formula)
            return text ? OcrContentKind.Mixed : OcrContentKind.Formula;

        int words = WordRegex().Matches(content).Count;
        bool math = content.Contains('\\') || MathOperatorRegex().IsMatch(content);
        return math && words <= 2 ? OcrContentKind.Formula : OcrContentKind.Text;
    }

    private static bool TryReadObject(string text, out OcrContentKind? kind, out string? content, out string? caption)
    {
        kind = null;
        content = null;
        caption = null;
        if (!text.StartsWith('{'))
            return false;
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                string name = property.Name.ToLowerInvariant();
                string value = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString() ?? string.Empty
                    : property.Value.GetRawText();
                if (name is "kind" or "type")
                    kind = ParseKind(value);
                else if (name is "content" or "latex" or "text")
                    content = value;
                else if (name is "caption" or "description")
                    caption = value;
            }
            return content is not null || kind is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static OcrContentKind? ParseKind(string value) => value.Trim().ToLowerInvariant() switch
    {
        "formula" or "math" or "latex" => OcrContentKind.Formula,
        "text" => OcrContentKind.Text,
        "mixed" => OcrContentKind.Mixed,
        "image" or "picture" or "photo" or "drawing" => OcrContentKind.Image,
        _ => null,
    };

    [GeneratedRegex(@"^```[a-zA-Z]*\s*|\s*```$")]
    private static partial Regex FenceRegex();

    [GeneratedRegex(@"\\\\(?=[A-Za-z])")]
    private static partial Regex DoubledCommandRegex();

    [GeneratedRegex(@"(?<!\\)\\(?=[A-Za-z])")]
    private static partial Regex SingleCommandRegex();

    /// <summary>A literal backslash-n that is not the start of a command such as \nu.</summary>
    [GeneratedRegex(@"(?<!\\)\\n(?![A-Za-z])")]
    private static partial Regex EscapedNewlineRegex();

    [GeneratedRegex(@"""[A-Za-z_]+""\s*:")]
    private static partial Regex JsonKeyRegex();

    [GeneratedRegex(@"\$\$(.+?)\$\$|\$(.+?)\$|\\\((.+?)\\\)|\\\[(.+?)\\\]", RegexOptions.Singleline)]
    private static partial Regex FormulaRegex();

    /// <summary>A word of three or more letters that is not a LaTeX command.</summary>
    [GeneratedRegex(@"(?<![\\\p{L}])\p{L}{3,}")]
    private static partial Regex WordRegex();

    [GeneratedRegex(@"[=^_+*/<>]|\d\s*[-+*/]\s*\d")]
    private static partial Regex MathOperatorRegex();
}
