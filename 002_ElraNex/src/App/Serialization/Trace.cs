namespace App.Serialization;

using System;
using System.Collections.Generic;

/// <summary>
/// Holds a trace's values, index and id. The values list and id stay null and the index stays 0
/// until set.
/// </summary>
internal sealed class Trace
{
    private List<double> values;
    private int index;
    private Guid? traceId;

    public List<double> GetValues() => values;
    public void SetValues(List<double> value) => values = value;

    public int GetIndex() => index;
    public void SetIndex(int value) => index = value;

    public Guid? GetTraceId() => traceId;
    public void SetTraceId(Guid? value) => traceId = value;
}
