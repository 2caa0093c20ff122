/*
 * Holds an intersection point's coordinates with an optional keys string.
 */
namespace ElraNex.Core.Plotting;

public readonly record struct GeometryIntersectionHit(double X, double Y, string? Keys);
