/*
 * Computes a squeeze momentum study for each bar. Bollinger Bands come from rolling sums of closes
 * and are compared with Keltner channels built from a rolling close mean and a true-range total,
 * giving a squeeze state of 1 (bands inside the channel), -1 (bands outside) or 0. Momentum is the
 * end value of a least-squares line fitted over the last LengthKC values of close minus a combined
 * midline, kept with sliding sums once the first window is full. A small state machine reads the
 * previous two bars' state and momentum to write entry and exit codes to BuilderSignal, carrying
 * position flags from bar to bar.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Tickblaze.Scripts.Api;
using Tickblaze.Scripts.Api.Bases;
using Tickblaze.Scripts.Api.Interfaces;
using Tickblaze.Scripts.Api.Models;

namespace Tickblaze.Scripts.Indicators;

public class SqueezeMomentumIndicator_V2 : Indicator
{
    [Parameter("BB Length")]
    public int LengthBB { get; set; }

    [Parameter("BB MultFactor")]
    public double MultBB { get; set; }

    [Parameter("KC Length")]
    public int LengthKC { get; set; }

    [Parameter("KC MultFactor")]
    public double MultKC { get; set; }

    [Parameter("Show Builder Signals")]
    public bool ShowSignals { get; set; }

    [Parameter("Momentum Up +")]
    public Color ColorUpBegin { get; set; }

    [Parameter("Momentum Up -")]
    public Color ColorUpEnd { get; set; }

    [Parameter("Momentum Down -")]
    public Color ColorDownBegin { get; set; }

    [Parameter("Momentum Down +")]
    public Color ColorDownEnd { get; set; }

    [Parameter("Squeeze ON")]
    public Color ColorSqzOn { get; set; }

    [Parameter("Squeeze OFF")]
    public Color ColorSqzOff { get; set; }

    [Parameter("Squeeze Neutral")]
    public Color ColorSqzNeutral { get; set; }

    [Output("sqz_mom_def")]
    public PlotSeries SqueezeDef { get; set; } = null!;

    [Output("sqz_mom_dots")]
    public PlotSeries SqueezeDots { get; set; } = null!;

    [Output("state")]
    public PlotSeries SqueezeState { get; set; } = null!;

    [Output("builder_signal")]
    public PlotSeries BuilderSignal { get; set; } = null!;

    /// <summary>
    /// _bbSumC and _bbSumC2 hold the sum of closes and of squared closes over the last LengthBB
    /// bars, and _kcSumC the close sum over LengthKC; _kcSumTR is a cumulative true-range total
    /// that is never trimmed, so a window sum is the difference of two entries.
    /// </summary>
    private DataSeries _bbSumC = null!;
    private DataSeries _bbSumC2 = null!;
    private DataSeries _kcSumC = null!;
    private DataSeries _kcSumTR = null!;
    /// <summary>
    /// _data is close minus the combined midline and feeds the regression; _lrSumY and _lrSumXY
    /// carry its windowed sums so later bars update in constant time.
    /// </summary>
    private DataSeries _data = null!;
    private DataSeries _lrSumY = null!;
    private DataSeries _lrSumXY = null!;

    /// <summary>
    /// Per-bar position (1 long, -1 short, 0 flat) and whether its exit code was already emitted,
    /// stored by bar index so each bar only reads the previous bar's entry.
    /// </summary>
    private readonly List<int> _tradeDirSeries = new();
    private readonly List<bool> _exitSentSeries = new();

    private int _lrN;
    private double _lrSumX, _lrSumX2, _lrDenom;
    private int _lrInitBar;

    protected override void Initialize()
    {
        _bbSumC  = new DataSeries();
        _bbSumC2 = new DataSeries();
        _kcSumC  = new DataSeries();
        _kcSumTR = new DataSeries();
        _data    = new DataSeries();
        _lrSumY  = new DataSeries();
        _lrSumXY = new DataSeries();

        // Regression constants for x = 0 .. _lrN-1; for example, _lrN = 3 gives _lrSumX 3,
        // _lrSumX2 5 and _lrDenom 3*5 - 9 = 6.
        _lrN      = LengthKC;
        _lrSumX   = _lrN * (_lrN - 1) / 2.0;
        _lrSumX2  = _lrN * (_lrN - 1) * (2 * _lrN - 1) / 6.0;
        _lrDenom  = _lrN * _lrSumX2 - _lrSumX * _lrSumX;
        // First bar with _lrN momentum inputs, because _data is first written at max(LengthBB,
        // LengthKC) + 1; lengths 20 and 20 give 21 + 19 = 40.
        _lrInitBar = Math.Max(LengthBB, LengthKC) + 1 + _lrN - 1;
    }

    /// <summary>
    /// Runs once per bar index; the lists are padded first so that writing at index and reading
    /// index - 1 stay in range.
    /// </summary>
    protected override void Calculate(int index)
    {
        while (_tradeDirSeries.Count <= index) _tradeDirSeries.Add(0);
        while (_exitSentSeries.Count <= index) _exitSentSeries.Add(false);

        // One bar past the longer length, so that _kcSumTR[index - LengthKC] exists and both
        // windows are full.
        int warmup = Math.Max(LengthBB, LengthKC) + 1;

        double close  = Bars.Close[index];
        // Until a full LengthBB window exists nothing is dropped and the sums grow from bar 0;
        // after that each bar adds the new close and removes the one leaving the window.
        double oldBB  = index >= LengthBB ? Bars.Close[index - LengthBB] : 0.0;
        _bbSumC[index]  = (index > 0 ? _bbSumC[index - 1]  : 0.0) + close - oldBB;
        _bbSumC2[index] = (index > 0 ? _bbSumC2[index - 1] : 0.0) + close*close - oldBB*oldBB;

        // The largest of the bar's range and its gaps from the prior close; bar 0 has no prior
        // close and uses high minus low.
        double tr = index > 0
            ? Math.Max(Bars.High[index] - Bars.Low[index],
                       Math.Max(Math.Abs(Bars.High[index] - Bars.Close[index - 1]),
                                Math.Abs(Bars.Low[index]  - Bars.Close[index - 1])))
            : Bars.High[index] - Bars.Low[index];

        double oldKC  = index >= LengthKC ? Bars.Close[index - LengthKC] : 0.0;
        _kcSumC[index]  = (index > 0 ? _kcSumC[index - 1]  : 0.0) + close - oldKC;
        _kcSumTR[index] = (index > 0 ? _kcSumTR[index - 1] : 0.0) + tr;

        if (index < warmup)
        {
            SqueezeDots[index] = 0;
            SqueezeDots.Colors[index] = ColorSqzOn;
            SqueezeState[index] = 0;
            BuilderSignal[index] = 0;
            _tradeDirSeries[index] = 0;
            _exitSentSeries[index] = false;
            return;
        }

        double basis  = _bbSumC[index] / LengthBB;
        // Population variance as the mean of squares minus the squared mean; rounding can leave it
        // slightly negative, so it is clamped before the square root.
        double v      = _bbSumC2[index] / LengthBB - basis * basis;
        double sd     = Math.Sqrt(Math.Max(0.0, v));
        double upperBB = basis + MultBB * sd;
        double lowerBB = basis - MultBB * sd;

        double kcMa   = _kcSumC[index] / LengthKC;
        double kcSum  = _kcSumTR[index] - _kcSumTR[index - LengthKC];
        double kcRange = kcSum / LengthKC;
        double upperKC = kcMa + MultKC * kcRange;
        double lowerKC = kcMa - MultKC * kcRange;

        // 1 when both bands lie inside the channel, -1 when both lie outside, 0 when only one side
        // crosses.
        bool sqzOn  = lowerBB > lowerKC && upperBB < upperKC;
        bool sqzOff = lowerBB < lowerKC && upperBB > upperKC;
        SqueezeState[index] = sqzOn ? 1 : sqzOff ? -1 : 0;

        // Highest high and lowest low over the last LengthKC bars, the current bar included.
        double extremeHigh = Bars.High[index];
        double extremeLow  = Bars.Low[index];
        for (int i = 1; i < LengthKC && index - i >= 0; i++)
        {
            if (Bars.High[index - i] > extremeHigh) extremeHigh = Bars.High[index - i];
            if (Bars.Low[index - i]  < extremeLow)  extremeLow  = Bars.Low[index - i];
        }
        double avgMidLine = ((extremeHigh + extremeLow) / 2.0 + (upperKC + lowerKC) / 2.0) / 2.0;
        _data[index] = close - avgMidLine;

        double linReg;
        // Before a full window the line is fitted directly over up to _lrN points; the sums are
        // zeroed because nothing reads them before _lrInitBar.
        if (index < _lrInitBar)
        {
            linReg = CalcLinRegBrute(_data, index, _lrN);
            _lrSumY[index]  = 0;
            _lrSumXY[index] = 0;
        }
        else if (index == _lrInitBar)
        {
            // Seeds the sums with x running from 0 for the oldest value to _lrN-1 for the current
            // one.
            double sy0 = 0, sxy0 = 0;
            for (int j = 0; j < _lrN; j++)
            {
                double d = _data[index - (_lrN - 1 - j)];
                sy0  += d;
                sxy0 += j * d;
            }
            _lrSumY[index]  = sy0;
            _lrSumXY[index] = sxy0;
            linReg = LinRegFromSums(sy0, sxy0);
        }
        else
        {
            // Dropping the oldest value (x=0) moves every remaining x down by one, which lowers
            // sumXY by the remaining sumY; the new value enters at x=_lrN-1. For _lrN 3 with data
            // 1,2,3 (sumY 6, sumXY 8), adding 4 gives 5 and 3, then 9 and 11, which matches
            // 0*2+1*3+2*4.
            double dm   = _data[index - _lrN];
            double dnew = _data[index];
            double tempY  = _lrSumY[index  - 1] - dm;
            double tempXY = _lrSumXY[index - 1] - tempY;
            tempY  += dnew;
            tempXY += (_lrN - 1) * dnew;
            _lrSumY[index]  = tempY;
            _lrSumXY[index] = tempXY;
            linReg = LinRegFromSums(tempY, tempXY);
        }

        SqueezeDef[index] = linReg;
        double prevDef = index > 0 ? SqueezeDef[index - 1] : 0;
        // At or above zero, rising or equal momentum uses ColorUpBegin and falling momentum
        // ColorUpEnd; below zero, falling momentum uses ColorDownBegin and the rest ColorDownEnd.
        SqueezeDef.Colors[index] = linReg >= 0.0
            ? (linReg >= prevDef ? ColorUpBegin : ColorUpEnd)
            : (linReg <  prevDef ? ColorDownBegin : ColorDownEnd);

        // The dots stay at zero and carry the squeeze state only through their colour.
        SqueezeDots[index] = 0;
        SqueezeDots.Colors[index] = sqzOn ? ColorSqzOn : sqzOff ? ColorSqzOff : ColorSqzNeutral;

        // Signals use only completed earlier bars: curDelta is the momentum one bar back and
        // prevDelta two bars back; inputs from before the first computed bars default to zero.
        int    prevPos  = index > warmup ? _tradeDirSeries[index - 1] : 0;
        bool   prevExit = index > warmup ? _exitSentSeries[index - 1] : false;
        int    prevState = index > warmup ? (int)SqueezeState[index - 1] : 0;
        int    prevPrevState = index > warmup + 1 ? (int)SqueezeState[index - 2] : 0;

        double curDelta  = index > warmup ? SqueezeDef[index - 1] : 0.0;
        double prevDelta = index > warmup + 1 ? SqueezeDef[index - 2] : 0.0;

        int    position = prevPos;
        bool   exitSent = prevExit;
        int    action   = 0;

        // An entry needs the squeeze to have been on two bars ago and off on the previous bar; its
        // side follows the previous momentum's sign, and zero momentum gives no entry.
        if (prevPrevState == 1 && prevState == -1)
        {
            if (curDelta > 0)      { action = 1;  position = 1;  exitSent = false; }
            else if (curDelta < 0) { action = -1; position = -1; exitSent = false; }
        }
        else if (position == 1 && !exitSent && curDelta > 0 && curDelta < prevDelta)
        {
            // A long position with no exit sent gets a single exit code when its positive momentum
            // shrinks; exitSent blocks repeats until the next entry.
            action = 2; exitSent = true;
        }
        else if (position == -1 && !exitSent && curDelta < 0 && curDelta > prevDelta)
        {
            // The mirror case for shorts: negative momentum rising toward zero gives -2 once.
            action = -2; exitSent = true;
        }

        // A squeeze on the previous bar flattens any position without an action code; an entry
        // needs prevState -1, so a same-bar entry is never undone here.
        if (prevState == 1 && position != 0)
        {
            position = 0; exitSent = false;
        }

        _tradeDirSeries[index] = position;
        _exitSentSeries[index] = exitSent;
        BuilderSignal[index]   = action;
    }

    /// <summary>
    /// Returns the fitted value at x = _lrN-1, with slope (n*Σxy - Σx*Σy)/denom and intercept (Σy -
    /// slope*Σx)/n.
    /// </summary>
    private double LinRegFromSums(double sumY, double sumXY)
    {
        // When _lrN is 1, Σx and Σx² are both 0 and the denominator vanishes, so the mean is
        // returned instead.
        if (Math.Abs(_lrDenom) < 1e-14) return sumY / _lrN;
        double slope = (_lrN * sumXY - _lrSumX * sumY) / _lrDenom;
        return (sumY - slope * _lrSumX) / _lrN + slope * (_lrN - 1);
    }

    /// <summary>
    /// Fits over min(period, index+1) trailing points and returns the line's value at the newest
    /// one. For values 1,3,2: Σy 6, Σxy 7, slope (21-18)/6 = 0.5, intercept (6-1.5)/3 = 1.5, result
    /// 2.5.
    /// </summary>
    private static double CalcLinRegBrute(ISeries<double> src, int index, int period)
    {
        int n = Math.Min(period, index + 1);
        if (n < 2) return src[index];

        double sumX  = n * (n - 1) / 2.0;
        double sumX2 = n * (n - 1) * (2 * n - 1) / 6.0;
        double sumY = 0, sumXY = 0;
        for (int j = 0; j < n; j++)
        {
            double v = src[index - (n - 1 - j)];
            sumY  += v;
            sumXY += j * v;
        }

        double denom = n * sumX2 - sumX * sumX;
        if (Math.Abs(denom) < 1e-14) return src[index];

        double slope = (n * sumXY - sumX * sumY) / denom;
        return (sumY - slope * sumX) / n + slope * (n - 1);
    }
}
