using System.Globalization;
using System.Text.Json;
using ElraNex.Core.Model;

namespace ElraNex.Core.Persistence;

/// <summary>
/// Reads and writes <c>.smate</c> documents: a <see cref="MathDocument"/> mapped to the DTOs of
/// DocumentDto.cs (format "elranex", version 2) as JSON. A band of several columns is one line
/// whose <see cref="ElraNexLineDto.Columns"/> holds its cells.
/// </summary>
public static class ElraNexDocumentSerializer
{
    public const string FormatId = "elranex";
    public const int CurrentVersion = 2;
    public const string FileExtension = ".smate";

    /// <summary>
    /// Deepest formula tree (in node levels, the root row being level 1) that is written or read.
    /// Deeper trees would overrun the JSON depth limit.
    /// </summary>
    public const int MaxNodeDepth = 120;

    /// <summary>
    /// Message of the <see cref="InvalidOperationException"/> thrown for a formula nested deeper
    /// than <see cref="MaxNodeDepth"/>; the view model compares it literally.
    /// </summary>
    public const string NestingLimitMessage = "Raggiunto il limite di annidamento della formula.";

    private const string ColumnsKind = "columns";

    public static bool IsElraNexDocumentPath(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && string.Equals(Path.GetExtension(path), FileExtension, StringComparison.OrdinalIgnoreCase);

    public static byte[] ToBytes(MathDocument document) =>
        JsonSerializer.SerializeToUtf8Bytes(ToDto(document), ElraNexDocumentJsonContext.Default.ElraNexFileDto);

    public static void Save(MathDocument document, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var bytes = ToBytes(document);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    public static void Save(MathDocument document, string path) => SaveBytes(ToBytes(document), path);

    /// <summary>Writes through a temporary file beside the target, so a failed write keeps the old file.</summary>
    public static void SaveBytes(byte[] bytes, string path)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }

    public static MathDocument Load(string path)
    {
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    /// <summary>
    /// Throws <see cref="JsonException"/> for text that is not JSON and
    /// <see cref="InvalidDataException"/> for JSON that is not an ElraNex document.
    /// </summary>
    public static MathDocument Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var dto = JsonSerializer.Deserialize(stream, ElraNexDocumentJsonContext.Default.ElraNexFileDto)
                  ?? throw new InvalidDataException("The file holds no document.");
        return FromDto(dto);
    }

    public static ElraNexFileDto ToDto(MathDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var metadata = document.Metadata;
        var dto = new ElraNexFileDto
        {
            Format = FormatId,
            Version = CurrentVersion,
            ActiveLineIndex = document.ActiveLineIndex,
            AuthorFirstName = metadata.AuthorFirstName,
            AuthorLastName = metadata.AuthorLastName,
            DocumentTitle = metadata.Title,
            CreatedDate = metadata.CreatedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        };
        foreach (var band in document.Bands)
        {
            if (band.Count == 1)
            {
                dto.Lines.Add(ToLineDto(band[0]));
                continue;
            }

            dto.Lines.Add(new ElraNexLineDto
            {
                Kind = ColumnsKind,
                Columns = band.Cells.Select(ToLineDto).ToList(),
            });
        }

        return dto;
    }

    public static MathDocument FromDto(ElraNexFileDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        if (!string.Equals(dto.Format, FormatId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Unknown document format '{dto.Format}'.");
        if (dto.Version < 1 || dto.Version > CurrentVersion)
            throw new InvalidDataException($"Unsupported document version {dto.Version}.");

        var bands = new List<DocumentBand>();
        foreach (var lineDto in dto.Lines ?? [])
        {
            if (lineDto is null)
                continue;
            if (lineDto.Columns is not { Count: > 0 } columns)
            {
                bands.Add(new DocumentBand(FromLineDto(lineDto)));
                continue;
            }

            // Nested column lists are flattened; a band holds at most MaxCellCount cells.
            var cells = Flatten(columns).Select(FromLineDto).ToList();
            for (var i = 0; i < cells.Count; i += DocumentBand.MaxCellCount)
                bands.Add(new DocumentBand(cells.Skip(i).Take(DocumentBand.MaxCellCount)));
        }

        var document = new MathDocument
        {
            Metadata = new DocumentMetadata
            {
                Title = dto.DocumentTitle,
                AuthorFirstName = dto.AuthorFirstName,
                AuthorLastName = dto.AuthorLastName,
                CreatedDate = ParseDate(dto.CreatedDate),
            },
        };
        document.SetBands(bands);
        document.ActiveLineIndex = dto.ActiveLineIndex;
        return document;
    }

    /// <summary>A formula node (and its subtree) as the DTO of the file and of custom templates.</summary>
    public static ElraNexNodeDto ToNodeDto(MathNode node) => ToNodeDto(node, 1);

    /// <summary>The node a DTO describes; an unknown type throws <see cref="InvalidDataException"/>.</summary>
    public static MathNode FromNodeDto(ElraNexNodeDto dto) => FromNodeDto(dto, 1);

    /// <summary>A DTO as a row: a row DTO maps to its row, any other node is wrapped in a new row.</summary>
    public static RowNode ToRowNode(ElraNexNodeDto? dto) => ToRow(dto, 1);

    private static IEnumerable<ElraNexLineDto> Flatten(IEnumerable<ElraNexLineDto?> lines)
    {
        foreach (var line in lines)
        {
            if (line is null)
                continue;
            if (line.Columns is { Count: > 0 } nested)
            {
                foreach (var inner in Flatten(nested))
                    yield return inner;
            }
            else
            {
                yield return line;
            }
        }
    }

    private static DateOnly? ParseDate(string? text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : DateOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : null;

    // ---- lines ----

    private static ElraNexLineDto ToLineDto(DocumentLine line)
    {
        switch (line.Kind)
        {
            case DocumentLineKind.Text:
                return new ElraNexLineDto { Kind = "text", Text = ToTextDto(line.Text ?? new FormattedText()) };
            case DocumentLineKind.Separator:
                return new ElraNexLineDto { Kind = "separator", Text = line.Text is { IsEmpty: false } label ? ToTextDto(label) : null };
            case DocumentLineKind.Graph when line.Graph is not null:
                return new ElraNexLineDto { Kind = "graph", Graph = ToGraphDto(line.Graph) };
            default:
                return new ElraNexLineDto { Kind = "formula", Content = ToNodeDto(line.Content, 1) };
        }
    }

    private static DocumentLine FromLineDto(ElraNexLineDto dto)
    {
        switch (dto.Kind?.Trim().ToLowerInvariant())
        {
            case "text":
                return DocumentLine.CreateText(FromTextDto(dto.Text));
            case "separator":
                return DocumentLine.CreateSeparator(dto.Text is null ? null : FromTextDto(dto.Text));
            case "graph":
                if (dto.Graph is null)
                    throw new InvalidDataException("A graph line has no graph.");
                return DocumentLine.CreateGraph(FromGraphDto(dto.Graph));
            case "formula" or null or "":
                return new DocumentLine { Content = ToRow(dto.Content, 1) };
            default:
                throw new InvalidDataException($"Unknown line kind '{dto.Kind}'.");
        }
    }

    private static ElraNexTextDto ToTextDto(FormattedText text) => new()
    {
        FontSize = text.FontSize.ToString(),
        FontSizePx = text.FontSizePx,
        FontFamily = text.FontFamily,
        Alignment = text.Alignment.ToString(),
        Runs = text.Runs.Select(r => new ElraNexTextRunDto
        {
            Text = r.Text,
            Bold = r.Style.Bold,
            Italic = r.Style.Italic,
            Underline = r.Style.Underline,
        }).ToList(),
    };

    private static FormattedText FromTextDto(ElraNexTextDto? dto)
    {
        var text = new FormattedText();
        if (dto is null)
            return text;
        if (Enum.TryParse<TextFontSizeKind>(dto.FontSize, ignoreCase: true, out var size) && Enum.IsDefined(size))
            text.FontSize = size;
        if (dto.FontSizePx is { } px && double.IsFinite(px) && px > 0)
            text.FontSizePx = (float)px;
        if (!string.IsNullOrWhiteSpace(dto.FontFamily))
            text.FontFamily = dto.FontFamily;
        if (Enum.TryParse<TextAlign>(dto.Alignment, ignoreCase: true, out var align) && Enum.IsDefined(align))
            text.Alignment = align;
        foreach (var run in dto.Runs ?? [])
        {
            if (run is null || string.IsNullOrEmpty(run.Text))
                continue;
            text.Append(run.Text, new TextRunStyle { Bold = run.Bold, Italic = run.Italic, Underline = run.Underline });
        }

        return text;
    }

    private static ElraNexGraphDto ToGraphDto(EmbeddedGraph graph) => new()
    {
        Expression = graph.Expression,
        XMin = graph.XMin,
        XMax = graph.XMax,
        YMin = graph.YMin,
        YMax = graph.YMax,
        ImagePngBase64 = graph.ImagePng is { Length: > 0 } png ? Convert.ToBase64String(png) : null,
        DisplayWidthPx = graph.DisplayWidthPx,
        DrawScene = graph.DrawSceneJson,
        SignChartScene = graph.SignChartSceneJson,
    };

    private static EmbeddedGraph FromGraphDto(ElraNexGraphDto dto)
    {
        // Convert throws FormatException for damaged base64.
        var png = string.IsNullOrEmpty(dto.ImagePngBase64) ? null : Convert.FromBase64String(dto.ImagePngBase64);
        return new EmbeddedGraph(
            dto.Expression ?? string.Empty,
            dto.XMin,
            dto.XMax,
            dto.YMin,
            dto.YMax,
            png,
            dto.DisplayWidthPx,
            dto.DrawScene ?? dto.SignChartScene);
    }

    // ---- formula nodes ----

    private static ElraNexNodeDto ToNodeDto(MathNode node, int depth)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (depth > MaxNodeDepth)
            throw new InvalidOperationException(NestingLimitMessage);
        var next = depth + 1;
        switch (node)
        {
            case RowNode row:
                return new ElraNexNodeDto { Type = "row", Children = row.Children.Select(c => ToNodeDto(c, next)).ToList() };
            case TextNode text:
                return new ElraNexNodeDto { Type = "text", Text = text.Text };
            case FractionNode fraction:
                return new ElraNexNodeDto
                {
                    Type = "fraction",
                    Numerator = ToNodeDto(fraction.Numerator, next),
                    Denominator = ToNodeDto(fraction.Denominator, next),
                };
            case PowerNode power:
                return new ElraNexNodeDto { Type = "power", Base = ToNodeDto(power.Base, next), Exponent = ToNodeDto(power.Exponent, next) };
            case SubscriptNode subscript:
                return new ElraNexNodeDto { Type = "subscript", Base = ToNodeDto(subscript.Base, next), Index = ToNodeDto(subscript.Index, next) };
            case RootNode root:
                return new ElraNexNodeDto
                {
                    Type = "root",
                    Radicand = ToNodeDto(root.Radicand, next),
                    WithIndex = root.Index is not null,
                    Index = root.Index is null ? null : ToNodeDto(root.Index, next),
                };
            case FenceNode fence:
                return new ElraNexNodeDto
                {
                    Type = "fence",
                    Open = fence.Open.ToString(),
                    Close = fence.Close.ToString(),
                    Content = ToNodeDto(fence.Content, next),
                };
            case CancelNode cancel:
                return new ElraNexNodeDto { Type = "cancel", Content = ToNodeDto(cancel.Content, next) };
            case MatrixNode matrix:
                var cells = new List<ElraNexNodeDto>(matrix.Rows * matrix.Cols);
                for (var r = 0; r < matrix.Rows; r++)
                {
                    for (var c = 0; c < matrix.Cols; c++)
                        cells.Add(ToNodeDto(matrix.Cell(r, c), next));
                }

                return new ElraNexNodeDto
                {
                    Type = "matrix",
                    Rows = matrix.Rows,
                    Cols = matrix.Cols,
                    Open = matrix.Open.ToString(),
                    Close = matrix.Close.ToString(),
                    Cells = cells,
                };
            case BoxNode box:
                return new ElraNexNodeDto { Type = "box", Text = box.Kind.ToString() };
            case PhantomNode phantom:
                return new ElraNexNodeDto { Type = "phantom", Content = ToNodeDto(phantom.Content, next) };
            case UnderbraceNode underbrace:
                return new ElraNexNodeDto
                {
                    Type = "underbrace",
                    Content = ToNodeDto(underbrace.Content, next),
                    Index = ToNodeDto(underbrace.Label, next),
                };
            default:
                throw new NotSupportedException($"Formula node {node.GetType().Name} cannot be saved.");
        }
    }

    private static MathNode FromNodeDto(ElraNexNodeDto dto, int depth)
    {
        ArgumentNullException.ThrowIfNull(dto);
        if (depth > MaxNodeDepth)
            throw new InvalidDataException(NestingLimitMessage);
        var next = depth + 1;
        switch (dto.Type?.Trim().ToLowerInvariant())
        {
            case "row" or null or "":
                return ToRow(dto, depth);
            case "text":
                return new TextNode(dto.Text ?? string.Empty);
            case "fraction":
                var fraction = new FractionNode();
                Fill(fraction.Numerator, dto.Numerator, next);
                Fill(fraction.Denominator, dto.Denominator, next);
                return fraction;
            case "power":
                var power = new PowerNode();
                Fill(power.Base, dto.Base, next);
                Fill(power.Exponent, dto.Exponent, next);
                return power;
            case "subscript":
                var subscript = new SubscriptNode();
                Fill(subscript.Base, dto.Base, next);
                Fill(subscript.Index, dto.Index, next);
                return subscript;
            case "root":
                var root = new RootNode(dto.WithIndex || dto.Index is not null);
                Fill(root.Radicand, dto.Radicand, next);
                if (root.Index is not null)
                    Fill(root.Index, dto.Index, next);
                return root;
            case "fence":
                var fence = new FenceNode(ToChar(dto.Open, '('), ToChar(dto.Close, ')'));
                Fill(fence.Content, dto.Content, next);
                return fence;
            case "cancel":
                var cancel = new CancelNode();
                Fill(cancel.Content, dto.Content, next);
                return cancel;
            case "matrix":
                if (dto.Rows < 1 || dto.Cols < 1 || dto.Rows * (long)dto.Cols > 10_000)
                    throw new InvalidDataException($"A matrix of {dto.Rows}×{dto.Cols} cells is not valid.");
                var matrix = new MatrixNode(dto.Rows, dto.Cols, ToChar(dto.Open, '('), ToChar(dto.Close, ')'));
                var cellDtos = dto.Cells ?? [];
                for (var i = 0; i < cellDtos.Count && i < dto.Rows * dto.Cols; i++)
                    Fill(matrix.Cell(i / dto.Cols, i % dto.Cols), cellDtos[i], next);
                return matrix;
            case "box":
                return new BoxNode(Enum.TryParse<OrbitalKind>(dto.Text, ignoreCase: true, out var kind) ? kind : OrbitalKind.Single);
            case "phantom":
                var phantom = new PhantomNode();
                Fill(phantom.Content, dto.Content, next);
                return phantom;
            case "underbrace":
                var underbrace = new UnderbraceNode();
                Fill(underbrace.Content, dto.Content, next);
                Fill(underbrace.Label, dto.Index, next);
                return underbrace;
            default:
                throw new InvalidDataException($"Unknown formula node type '{dto.Type}'.");
        }
    }

    private static RowNode ToRow(ElraNexNodeDto? dto, int depth)
    {
        var row = new RowNode();
        Fill(row, dto, depth);
        return row;
    }

    /// <summary>Adds what a slot DTO holds to an existing slot row.</summary>
    private static void Fill(RowNode slot, ElraNexNodeDto? dto, int depth)
    {
        if (dto is null)
            return;
        if (depth > MaxNodeDepth)
            throw new InvalidDataException(NestingLimitMessage);
        if (dto.Type is not (null or "" or "row") && !string.Equals(dto.Type, "row", StringComparison.OrdinalIgnoreCase))
        {
            slot.Add(FromNodeDto(dto, depth + 1));
            return;
        }

        foreach (var child in dto.Children ?? [])
        {
            if (child is not null)
                slot.Add(FromNodeDto(child, depth + 1));
        }
    }

    private static char ToChar(string? text, char fallback) => string.IsNullOrEmpty(text) ? fallback : text[0];
}
