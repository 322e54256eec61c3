/*
 * Emits only a trading signal code for each bar, derived from a squeeze momentum calculation kept
 * in private series. Each bar updates rolling Bollinger and Keltner sums, stores the squeeze state
 * in _sqzSS (1 bands inside channel, -1 outside, 0 mixed) and the regression momentum in _sqzMomS;
 * later bars read both back one and two bars on. The momentum fit runs directly until _lrInitBar,
 * then seeds and slides two sums. BuilderSignal gets 1 or -1 for entries, 2 or -2 for exit
 * warnings and 0 otherwise, with position and exit flags carried per bar in two lists.
 */
#nullable enable
using System;
using System.Collections.Generic;
using Tickblaze.Scripts.Api;
using Tickblaze.Scripts.Api.Bases;
using Tickblaze.Scripts.Api.Interfaces;
using Tickblaze.Scripts.Api.Models;

namespace Tickblaze.Scripts.Indicators;

public class SqueezeMomentumSignals : Indicator
{
    [Parameter("BB Length")]
    public int LengthBB { get; set; }

    [Parameter("BB MultFactor")]
    public double MultBB { get; set; }

    [Parameter("KC Length")]
    public int LengthKC { get; set; }

    [Parameter("KC MultFactor")]
    public double MultKC { get; set; }

    [Parameter("Show Action Arrows")]
    public bool ShowEntries { get; set; }

    [Parameter("Show Exit Status")]
    public bool ShowExits { get; set; }

    [Parameter("Marker Size (px)")]
    public int ArrowSize { get; set; }

    [Parameter("Marker Offset (ticks)")]
    public int ArrowOffsetTicks { get; set; }

    [Parameter("Status: Long")]
    public Color LongColor { get; set; }

    [Parameter("Status: Short")]
    public Color ShortColor { get; set; }

    [Parameter("Status: Exit")]
    public Color ExitColor { get; set; }

    [Output("builder_signal")]
    public PlotSeries BuilderSignal { get; set; } = null!;

    /// <summary>
    /// Windowed sums of closes and squared closes; _kcSumTR instead accumulates true range from bar
    /// 0 and is differenced to get a window total.
    /// </summary>
    private DataSeries _bbSumC  = null!;
    private DataSeries _bbSumC2 = null!;
    private DataSeries _kcSumC  = null!;
    private DataSeries _kcSumTR = null!;
    private DataSeries _data    = null!;
    /// <summary>
    /// _sqzMomS and _sqzSS keep each bar's momentum and squeeze state so the signal logic can read
    /// earlier bars.
    /// </summary>
    private DataSeries _sqzMomS = null!;
    private DataSeries _sqzSS   = null!;
    private DataSeries _lrSumY  = null!;
    private DataSeries _lrSumXY = null!;

    /// <summary>
    /// Position (1, -1, 0) and the exit-sent flag for each bar, read one bar back.
    /// </summary>
    private readonly List<int>  _tradeDirSeries = new();
    private readonly List<bool> _exitSentSeries = new();

    private int    _lrN, _lrInitBar;
    private double _lrSumX, _lrSumX2, _lrDenom;

    protected override void Initialize()
    {
        _bbSumC  = new DataSeries();
        _bbSumC2 = new DataSeries();
        _kcSumC  = new DataSeries();
        _kcSumTR = new DataSeries();
        _data    = new DataSeries();
        _sqzMomS = new DataSeries();
        _sqzSS   = new DataSeries();
        _lrSumY  = new DataSeries();
        _lrSumXY = new DataSeries();

        // x runs 0 .. _lrN-1, so Σx = n(n-1)/2 and Σx² = n(n-1)(2n-1)/6; _lrN 4 gives 6, 14 and
        // denom 4*14 - 36 = 20.
        _lrN       = LengthKC;
        _lrSumX    = _lrN * (_lrN - 1) / 2.0;
        _lrSumX2   = _lrN * (_lrN - 1) * (2 * _lrN - 1) / 6.0;
        _lrDenom   = _lrN * _lrSumX2 - _lrSumX * _lrSumX;
        // The first bar where _data holds _lrN values, since _data starts at max(LengthBB,
        // LengthKC) + 1.
        _lrInitBar = Math.Max(LengthBB, LengthKC) + 1 + _lrN - 1;
    }

    /// <summary>
    /// The lists are padded before anything else so index - 1 can always be read and index written.
    /// </summary>
    protected override void Calculate(int index)
    {
        while (_tradeDirSeries.Count <= index) _tradeDirSeries.Add(0);
        while (_exitSentSeries.Count <= index) _exitSentSeries.Add(false);

        // LengthBB and LengthKC are divisors below and must be at least 1; the extra bar keeps
        // _kcSumTR[index - LengthKC] in range.
        int warmup = Math.Max(LengthBB, LengthKC) + 1;

        double close  = Bars.Close[index];
        // The sums grow from bar 0 until a full window exists, then each bar trades the oldest
        // close for the new one.
        double oldBB  = index >= LengthBB ? Bars.Close[index - LengthBB] : 0.0;
        _bbSumC[index]  = (index > 0 ? _bbSumC[index - 1]  : 0.0) + close - oldBB;
        _bbSumC2[index] = (index > 0 ? _bbSumC2[index - 1] : 0.0) + close*close - oldBB*oldBB;

        // True range uses the prior close; bar 0 falls back to its own high minus low.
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
            _sqzSS[index]        = 0;
            BuilderSignal[index] = 0;
            return;
        }

        double basis      = _bbSumC[index] / LengthBB;
        // Mean of squares minus squared mean, clamped at zero against rounding.
        double sd         = Math.Sqrt(Math.Max(0.0, _bbSumC2[index] / LengthBB - basis * basis));
        double upperBB    = basis + MultBB * sd;
        double lowerBB    = basis - MultBB * sd;
        double kcMa       = _kcSumC[index] / LengthKC;
        // The true-range total of the last LengthKC bars, as a difference of running totals.
        double kcSum      = _kcSumTR[index] - _kcSumTR[index - LengthKC];
        double kcRange    = kcSum / LengthKC;
        double upperKC    = kcMa + MultKC * kcRange;
        double lowerKC    = kcMa - MultKC * kcRange;

        // 1 when both Bollinger bands lie inside the Keltner channel, -1 when both lie outside, 0
        // when they straddle it.
        bool sqzOn  = lowerBB > lowerKC && upperBB < upperKC;
        bool sqzOff = lowerBB < lowerKC && upperBB > upperKC;
        _sqzSS[index] = sqzOn ? 1 : sqzOff ? -1 : 0;

        double extremeHigh = Bars.High[index];
        double extremeLow  = Bars.Low[index];
        for (int i = 1; i < LengthKC && index - i >= 0; i++)
        {
            if (Bars.High[index - i] > extremeHigh) extremeHigh = Bars.High[index - i];
            if (Bars.Low[index - i]  < extremeLow)  extremeLow  = Bars.Low[index - i];
        }
        // The Donchian midpoint of the loop's extremes averaged with the Keltner midline; the
        // momentum input is close minus this.
        double avgMidLine = ((extremeHigh + extremeLow) / 2.0 + (upperKC + lowerKC) / 2.0) / 2.0;
        _data[index] = close - avgMidLine;

        double lrVal;
        // A direct fit over the points available so far; the sliding sums start at _lrInitBar.
        if (index < _lrInitBar)
        {
            lrVal = OlsLinReg(_data, index, _lrN);
            _lrSumY[index]  = 0;
            _lrSumXY[index] = 0;
        }
        else if (index == _lrInitBar)
        {
            // Seeds the sums on the first full window, with the oldest value at x = 0.
            double sy = 0, sxy = 0;
            for (int j = 0; j < _lrN; j++)
            {
                double d = _data[index - (_lrN - 1 - j)];
                sy  += d;
                sxy += j * d;
            }
            _lrSumY[index]  = sy;
            _lrSumXY[index] = sxy;
            lrVal = LrFromSums(sy, sxy);
        }
        else
        {
            // Removing the oldest value moves the others one x lower, so sumXY drops by the
            // remaining sumY before the new value is added at x = _lrN-1.
            double dm   = _data[index - _lrN];
            double dnew = _data[index];
            double tempY  = _lrSumY[index  - 1] - dm;
            double tempXY = _lrSumXY[index - 1] - tempY;
            tempY  += dnew;
            tempXY += (_lrN - 1) * dnew;
            _lrSumY[index]  = tempY;
            _lrSumXY[index] = tempXY;
            lrVal = LrFromSums(tempY, tempXY);
        }
        // Stored so the next bars can compare momentum one and two bars back.
        _sqzMomS[index] = lrVal;

        // Only earlier bars feed the decision; inputs from before the first computed bars read as
        // zero or false.
        int    prevPos        = index > warmup     ? _tradeDirSeries[index - 1]   : 0;
        bool   prevExit       = index > warmup     ? _exitSentSeries[index - 1]   : false;
        int    prevState      = index > warmup     ? (int)_sqzSS[index - 1]       : 0;
        int    prevPrevState  = index > warmup + 1 ? (int)_sqzSS[index - 2]       : 0;
        double curDelta       = index > warmup     ? _sqzMomS[index - 1]          : 0.0;
        double prevDelta      = index > warmup + 1 ? _sqzMomS[index - 2]          : 0.0;

        int    position = prevPos;
        bool   exitSent = prevExit;
        int    action   = 0;

        // A squeeze that was on two bars ago and off one bar ago gives an entry in the direction
        // of the previous momentum; momentum of exactly zero gives none.
        if (prevPrevState == 1 && prevState == -1)
        {
            if (curDelta > 0)      { action = 1;  position = 1;  exitSent = false; }
            else if (curDelta < 0) { action = -1; position = -1; exitSent = false; }
        }
        else if (position == 1 && !exitSent && curDelta > 0 && curDelta < prevDelta)
        {
            // Fires once per long position, when positive momentum falls below the bar before.
            action = 2; exitSent = true;
        }
        else if (position == -1 && !exitSent && curDelta < 0 && curDelta > prevDelta)
        {
            // Fires once per short position, when negative momentum rises above the bar before.
            action = -2; exitSent = true;
        }

        // A squeeze on the previous bar resets the position quietly with no code; same-bar entries
        // need prevState -1, so they survive.
        if (prevState == 1 && position != 0)
        {
            position = 0; exitSent = false;
        }

        _tradeDirSeries[index] = position;
        _exitSentSeries[index] = exitSent;
        BuilderSignal[index] = action;
    }

    private double LrFromSums(double sy, double sxy)
    {
        // A zero denominator only arises for _lrN 1, where the mean of the window is returned.
        if (Math.Abs(_lrDenom) < 1e-14) return sy / _lrN;
        double slope = (_lrN * sxy - _lrSumX * sy) / _lrDenom;
        return (sy - slope * _lrSumX) / _lrN + slope * (_lrN - 1);
    }

    /// <summary>
    /// Direct least-squares fit over min(period, index+1) points, returning the value at the newest
    /// x; with one point the input itself is returned.
    /// </summary>
    private static double OlsLinReg(ISeries<double> src, int index, int period)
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
