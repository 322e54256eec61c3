/*
 * Checks the V2 squeeze indicator against hand-computed values, and checks that the signals
 * indicator yields the same actions. RunV2 and RunSignals fix the band settings at 20 and 2.0 and
 * the channel multiplier at 1.5, so only the channel length varies. Bars lays out flat runs of
 * bars one point high, and Actions keeps only a signal's nonzero bars.
 */
using System;
using System.Linq;
using Tickblaze.Scripts.Api.Models;
using Xunit;

namespace Tickblaze.Scripts.Indicators.Tests;

public class SqueezeMomentumTests
{
    private static readonly Color UpRising = new(0, 255, 0), UpFalling = new(0, 128, 0),
        DownFalling = new(255, 0, 0), DownRising = new(128, 0, 0),
        SqueezeOn = new(0, 0, 0), SqueezeOff = new(128, 128, 128), SqueezeNeutral = new(0, 0, 255);

    private static SqueezeMomentumIndicator_V2 RunV2(BarSeries bars, int lengthKC = 20)
    {
        var v2 = new SqueezeMomentumIndicator_V2
        {
            LengthBB = 20, MultBB = 2.0, LengthKC = lengthKC, MultKC = 1.5,
            ColorUpBegin = UpRising, ColorUpEnd = UpFalling, ColorDownBegin = DownFalling,
            ColorDownEnd = DownRising, ColorSqzOn = SqueezeOn, ColorSqzOff = SqueezeOff,
            ColorSqzNeutral = SqueezeNeutral,
        };
        v2.Run(bars);
        return v2;
    }

    private static SqueezeMomentumSignals RunSignals(BarSeries bars, int lengthKC = 20)
    {
        var signals = new SqueezeMomentumSignals { LengthBB = 20, MultBB = 2.0, LengthKC = lengthKC, MultKC = 1.5 };
        signals.Run(bars);
        return signals;
    }

    /// <summary>Bars one point high around each close, given as runs of (count, close).</summary>
    private static BarSeries Bars(params (int Count, double Close)[] runs)
    {
        var bars = new BarSeries();
        int index = 0;
        foreach (var (count, close) in runs)
        {
            // index carries on from one run to the next, so the runs sit end to end: (40, 100),
            // (40, 110) puts the jump at bar 40.
            for (int i = 0; i < count; i++, index++)
            {
                bars.High[index] = close + 0.5;
                bars.Low[index] = close - 0.5;
                bars.Close[index] = close;
            }
        }
        return bars;
    }

    /// <summary>
    /// An unwritten bar reads NaN, and NaN is not equal to 0, so such a bar would show up here as
    /// an action.
    /// </summary>
    private static (int Bar, double Action)[] Actions(PlotSeries signal) =>
        Enumerable.Range(0, signal.Count).Where(i => signal[i] != 0).Select(i => (i, signal[i])).ToArray();

    // Flat and quiet (squeeze on), a jump up and flat again, then a jump back down.
    private static BarSeries UpThenDown() => Bars((40, 100), (40, 110), (40, 100));

    [Fact]
    public void HistogramIsTheLeastSquaresLineThroughMomentumColouredByDirection()
    {
        var bars = new BarSeries();
        for (int i = 0; i < 120; i++)
        {
            // A sine wave on a slow upward drift, with highs widened by 0 to 2 points, so momentum
            // and its colour change often.
            double close = 100 + 5 * Math.Sin(i / 4.0) + 0.1 * i;
            bars.High[i] = close + 1 + i % 3;
            bars.Low[i] = close - 1;
            bars.Close[i] = close;
        }
        var v2 = RunV2(bars);

        // Close minus the mean of the 20-bar Donchian midline and the 20-bar mean close.
        double Momentum(int i)
        {
            var window = Enumerable.Range(i - 19, 20);
            double donchian = (window.Max(j => bars.High[j]) + window.Min(j => bars.Low[j])) / 2;
            return bars.Close[i] - (donchian + window.Average(j => bars.Close[j])) / 2;
        }
        const int last = 110;
        // y holds momentum at bars 91 to 110. With x running from 0 to 19, the mean of x is 9.5,
        // so the fitted line at the last x, 19, is the mean of y plus slope times 9.5.
        double[] y = Enumerable.Range(last - 19, 20).Select(Momentum).ToArray();
        double slope = Enumerable.Range(0, 20).Sum(x => (x - 9.5) * (y[x] - y.Average()))
            / Enumerable.Range(0, 20).Sum(x => (x - 9.5) * (x - 9.5));
        Assert.Equal(y.Average() + slope * 9.5, v2.SqueezeDef[last], 9);

        for (int i = 41; i < 120; i++)
        {
            double def = v2.SqueezeDef[i], prev = v2.SqueezeDef[i - 1];
            // Non-negative momentum is UpRising unless it is below the previous bar, and negative
            // momentum is DownFalling only when it is below the previous bar.
            var expected = def >= 0 ? (def >= prev ? UpRising : UpFalling) : (def < prev ? DownFalling : DownRising);
            Assert.Equal(expected, v2.SqueezeDef.Colors[i]);
        }
        Assert.Equal(4, Enumerable.Range(41, 79).Select(i => v2.SqueezeDef.Colors[i]).Distinct().Count());
    }

    [Fact]
    public void DotsAndStateShowSqueezeOnInsideTheChannelAndOffOutsideIt()
    {
        var v2 = RunV2(UpThenDown());

        // Bar 35 lies in the first flat run, with state 1 and the on colour; bar 40 is the jump,
        // with state -1 and the off colour.
        Assert.Equal(1, v2.SqueezeState[35]);
        Assert.Equal(SqueezeOn, v2.SqueezeDots.Colors[35]);
        Assert.Equal(-1, v2.SqueezeState[40]);
        Assert.Equal(SqueezeOff, v2.SqueezeDots.Colors[40]);
    }

    [Fact]
    public void ReleaseEntersInTheMomentumDirectionAndExitsOnceWhenMomentumFades()
    {
        var v2 = RunV2(UpThenDown());

        // 1 comes on the bar after the jump at 40 and 2 follows at 52; the drop at bar 80 gives -1
        // at 81 and -2 at 92.
        Assert.Equal([(41, 1), (52, 2), (81, -1), (92, -2)], Actions(v2.BuilderSignal));
    }

    [Fact]
    public void SignalsIndicatorGivesTheSameActionsAsV2()
    {
        var bars = UpThenDown();

        Assert.Equal(Actions(RunV2(bars).BuilderSignal), Actions(RunSignals(bars).BuilderSignal));
    }

    [Fact]
    public void SqueezeTurningOnAgainEndsThePositionWithNoAction()
    {
        // A jump up enters long; the fall below leaves momentum negative, so no exit, until the
        // squeeze is on again. Momentum then rises above zero and fades, which would exit a long.
        var bars = Bars((40, 100), (1, 110), (60, 80));
        var v2 = RunV2(bars);

        // Only the long entry appears, and no exit follows it.
        Assert.Equal([(41, 1)], Actions(v2.BuilderSignal));
        // Some bar i from 62 to 100 has, at i-1, the squeeze on and positive momentum below the
        // bar before, the pattern that would otherwise exit a long.
        Assert.Contains(Enumerable.Range(62, 39), i => v2.SqueezeState[i - 1] == 1
            && v2.SqueezeDef[i - 1] > 0 && v2.SqueezeDef[i - 1] < v2.SqueezeDef[i - 2]);
    }

    [Fact]
    public void FewerBarsThanWarmupGiveNoAction()
    {
        var bars = Bars((15, 100));
        var v2 = RunV2(bars);
        var signals = RunSignals(bars);

        // The values must equal 0 rather than NaN, so each of the 15 bars must be written even
        // before the 20-bar lengths are filled.
        Assert.All(Enumerable.Range(0, 15), i => Assert.Equal(0, v2.BuilderSignal[i]));
        Assert.All(Enumerable.Range(0, 15), i => Assert.Equal(0, signals.BuilderSignal[i]));
    }

    [Fact]
    public void KeltnerLengthOneFallsBackToTheMomentumItself()
    {
        var bars = UpThenDown();
        var v2 = RunV2(bars, lengthKC: 1);

        // A finite value at the last bar shows that the length-1 channel does not leave the output
        // as NaN, and both indicators still agree.
        Assert.True(double.IsFinite(v2.SqueezeDef[119]));
        Assert.Equal(Actions(v2.BuilderSignal), Actions(RunSignals(bars, lengthKC: 1).BuilderSignal));
    }
}
