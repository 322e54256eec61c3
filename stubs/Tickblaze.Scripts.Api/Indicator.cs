// Stand-in for the Tickblaze platform's script API, which can't be had here.
using System.Reflection;
using Tickblaze.Scripts.Api.Models;

namespace Tickblaze.Scripts.Api.Bases;

/// <summary>
/// Base of an indicator script: Initialize once, then Calculate for each bar.
/// </summary>
public abstract class Indicator
{
    public BarSeries Bars { get; private set; } = null!;

    protected virtual void Initialize()
    {
    }

    protected abstract void Calculate(int index);

    /// <summary>
    /// The platform's part: gives the indicator its bars and a series for each output, then runs it
    /// over every bar, oldest first.
    /// </summary>
    public void Run(BarSeries bars)
    {
        Bars = bars;
        foreach (var property in GetType().GetProperties())
        {
            if (property.GetCustomAttribute<OutputAttribute>() != null)
                property.SetValue(this, new PlotSeries());
        }

        Initialize();
        for (int index = 0; index < bars.Count; index++)
            Calculate(index);
    }
}
