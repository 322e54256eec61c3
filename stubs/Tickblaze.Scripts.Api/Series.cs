// Stand-in for the Tickblaze platform's script API, which can't be had here.
using System.Collections.Generic;
using Tickblaze.Scripts.Api.Interfaces;

namespace Tickblaze.Scripts.Api.Models;

/// <summary>
/// A series read and written by bar index. It grows as bars are written; a bar never written reads
/// as the missing value.
/// </summary>
public class Series<T>(T missing) : ISeries<T>
{
    private readonly List<T> _values = new();

    public int Count => _values.Count;

    public T this[int index]
    {
        get => index < _values.Count ? _values[index] : missing;
        set
        {
            while (_values.Count <= index) _values.Add(missing);
            _values[index] = value;
        }
    }
}

/// <summary>
/// A series of numbers; a bar never written reads as double.NaN.
/// </summary>
public class DataSeries() : Series<double>(double.NaN);

/// <summary>
/// A plotted series with one colour per bar.
/// </summary>
public class PlotSeries : DataSeries
{
    public Series<Color> Colors { get; } = new(default);
}

/// <summary>
/// The bars a script runs on.
/// </summary>
public class BarSeries
{
    public DataSeries High { get; } = new();
    public DataSeries Low { get; } = new();
    public DataSeries Close { get; } = new();

    public int Count => Close.Count;
}
