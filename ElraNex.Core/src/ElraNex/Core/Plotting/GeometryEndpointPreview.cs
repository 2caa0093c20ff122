using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraNex.Core.Plotting;

/// <summary>
/// Конечная точка геометрии для предварительного просмотра, представленная простыми значениями
/// (X, Y), безопасными для сериализации.
///
/// <para>
/// Пометка <c>readonly record struct</c> даёт структурное равенство и компактное текстовое представление.
/// </para>
/// </summary>
public readonly record struct GeometryEndpointPreview(double X, double Y);

/// <summary>
/// Простая модель двумерного полигона: упорядоченные вершины, цвет и необязательная
/// принадлежность к логической группе.
/// </summary>
public sealed class GeometryPolygon
{
    /// <param name="vertices">Упорядоченные (X, Y) координаты вершин полигона. <c>null</c> или пустой
    /// список дают пустую коллекцию вершин.</param>
    /// <param name="color">Цвет этого полигона; по умолчанию синий.</param>
    /// <param name="groupId">Идентификатор логической группы, к которой принадлежит полигон;
    /// <c>null</c>, если полигон не принадлежит группе.</param>
    public GeometryPolygon(
        IReadOnlyList<(double X, double Y)>? vertices = null,
        GeometrySegmentColor color = GeometrySegmentColor.Blue,
        Guid? groupId = null)
    {
        // ToArray copies the caller's list, so later changes to that list don't reach this
        // polygon. Null or empty input shares the single empty array.
        Vertices = vertices is null || vertices.Count == 0 ? Array.Empty<(double, double)>() : vertices.ToArray();
        Color = color;
        GroupId = groupId;
    }

    /// <summary>Координаты вершин полигона. Пустая коллекция, если не указана.</summary>
    public IReadOnlyList<(double X, double Y)> Vertices { get; }

    /// <summary>Цвет этого полигона.</summary>
    public GeometrySegmentColor Color { get; }

    /// <summary>Идентификатор логической группы полигона.</summary>
    public Guid? GroupId { get; }

    /// <summary>Цвет полигона в виде hex-строки, вычисляемый через стиль штриха для его цвета.</summary>
    public string ColorHex => new GeometryStrokeStyle(Dashed: false, Thick: false, Color, false).ColorHex;

    /// <summary>Признак того, что полигон можно залить — у него не менее трёх вершин.</summary>
    public bool HasFill => Vertices.Count >= 3;

    /// <summary>Возвращает ту же геометрию с другим цветом (группа сохраняется).
    /// Возвращает this, если запрошенный цвет совпадает с текущим.</summary>
    public GeometryPolygon WithColor(GeometrySegmentColor color) =>
        color == Color ? this : new GeometryPolygon(Vertices, color, GroupId);

    /// <summary>Возвращает ту же геометрию с другой группой (цвет сохраняется).
    /// Возвращает this, если запрошенная группа совпадает с текущей.</summary>
    public GeometryPolygon WithGroup(Guid? groupId) =>
        groupId == GroupId ? this : new GeometryPolygon(Vertices, Color, groupId);

    /// <summary>
    /// Сдвигает все вершины на (<paramref name="dx"/>, <paramref name="dy"/>). Если вершин нет или
    /// сдвиг практически нулевой, возвращается та же геометрия. Цвет, группа и количество вершин
    /// сохраняются.
    /// </summary>
    public GeometryPolygon Translate(double dx, double dy)
    {
        // A shift below 1e-15 on both axes counts as none and returns this same instance. For
        // example, (1e-16, 0) returns this, while (1e-15, 0) builds a new polygon.
        if (Vertices.Count == 0 || (Math.Abs(dx) < 1e-15 && Math.Abs(dy) < 1e-15))
            return this;
        var shifted = new (double X, double Y)[Vertices.Count];
        for (var i = 0; i < Vertices.Count; i++)
            shifted[i] = (Vertices[i].X + dx, Vertices[i].Y + dy);
        return new GeometryPolygon(shifted, Color, GroupId);
    }

    /// <summary>
    /// Заменяет каждую вершину, которую <paramref name="pointsEqual"/> признаёт равной опорной точке
    /// (<paramref name="oldX"/>, <paramref name="oldY"/>), на (<paramref name="newX"/>,
    /// <paramref name="newY"/>). Цвет и группа сохраняются. Если ни одна вершина не совпала,
    /// геометрия возвращается без изменений.
    /// </summary>
    public GeometryPolygon RemapVertex(double oldX, double oldY, double newX, double newY,
        Func<double, double, double, double, bool> pointsEqual)
    {
        // This check comes before the empty-vertex shortcut, so a null comparer throws even on an
        // empty polygon.
        ArgumentNullException.ThrowIfNull(pointsEqual);
        if (Vertices.Count == 0)
            return this;
        (double X, double Y)[]? shifted = null;
        for (var i = 0; i < Vertices.Count; i++)
        {
            var v = Vertices[i];
            // The comparer receives the vertex first, then the reference point.
            if (!pointsEqual(v.X, v.Y, oldX, oldY))
                continue;
            // The array is copied only at the first match, so a polygon with no matching vertex
            // allocates nothing. Later matches write into that same copy, and the current Vertices
            // list is never modified.
            shifted ??= Vertices.ToArray();
            shifted[i] = (newX, newY);
        }

        // Every matching vertex has been replaced, not only the first one.
        return shifted is null ? this : new GeometryPolygon(shifted, Color, GroupId);
    }
}
