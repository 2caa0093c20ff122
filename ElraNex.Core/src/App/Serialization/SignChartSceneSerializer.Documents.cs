/*
 * Plain mutable records mirror a sign chart scene for JSON, storing enum values as integers; each
 * list may be null, and the reader treats a null list as empty.
 */
namespace App.Serialization;

internal sealed class SceneDocument
{
	public int Version { get; set; }
	public List<ZeroRecord>? Zeros { get; set; }
	public List<FactorRecord>? Factors { get; set; }
	public List<int>? ProductSigns { get; set; }
	public List<int>? ProductColumnMarks { get; set; }
}

internal sealed class ZeroRecord
{
	public double Position { get; set; }
	public string? Label { get; set; }
	/// <summary>
	/// Numeric zero style; a value outside the defined enum members is restored as the default
	/// style.
	/// </summary>
	public int Style { get; set; }
}

internal sealed class FactorRecord
{
	public string? Label { get; set; }
	public List<int>? IntervalSigns { get; set; }
	public List<int>? ColumnMarks { get; set; }
}
