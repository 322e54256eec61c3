// Plays the platform's part: runs both indicators on a CSV of bars and prints what they plot.
// Usage: <bars.csv> [BB Length] [BB MultFactor] [KC Length] [KC MultFactor]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Tickblaze.Scripts.Api.Models;
using Tickblaze.Scripts.Indicators;

var culture = CultureInfo.InvariantCulture;
// Reads an optional positional argument, falling back to the given default text when fewer
// arguments were passed.
string Arg(int index, string absent) => args.Length > index ? args[index] : absent;

var bars = new BarSeries();
var dates = new List<string>();
// Skips the header row and blank lines; each remaining line becomes the next bar.
foreach (var line in File.ReadLines(args[0]).Skip(1).Where(l => l.Trim().Length > 0))
{
    // Date,Open,High,Low,Close
    var fields = line.Split(',');
    // The index is taken before the date is added, so bar i and dates[i] refer to the same row.
    int index = dates.Count;
    dates.Add(fields[0]);
    bars.High[index] = double.Parse(fields[2], culture);
    bars.Low[index] = double.Parse(fields[3], culture);
    bars.Close[index] = double.Parse(fields[4], culture);
}

// Absent arguments default to 20 and 2.0 for the bands and 20 and 1.5 for the channel; both
// indicators get the same values.
int lengthBB = int.Parse(Arg(1, "20"), culture);
double multBB = double.Parse(Arg(2, "2.0"), culture);
int lengthKC = int.Parse(Arg(3, "20"), culture);
double multKC = double.Parse(Arg(4, "1.5"), culture);

var v2 = new SqueezeMomentumIndicator_V2
{
    LengthBB = lengthBB, MultBB = multBB, LengthKC = lengthKC, MultKC = multKC,
    ColorUpBegin = new Color(0, 255, 0), ColorUpEnd = new Color(0, 128, 0),
    ColorDownBegin = new Color(255, 0, 0), ColorDownEnd = new Color(128, 0, 0),
    ColorSqzOn = new Color(255, 165, 0), ColorSqzOff = new Color(128, 128, 128),
    ColorSqzNeutral = new Color(0, 0, 255),
};
var signals = new SqueezeMomentumSignals
{
    LengthBB = lengthBB, MultBB = multBB, LengthKC = lengthKC, MultKC = multKC,
};
// Each Run hands over the bars, creates the output series, then calculates every bar oldest first,
// so all outputs are complete before printing.
v2.Run(bars);
signals.Run(bars);

Console.WriteLine("date,close,sqz_mom_def,def_color,dots_color,state,builder_signal,signals_builder_signal");
for (int i = 0; i < dates.Count; i++)
{
    // Invariant culture keeps the comma-separated output parseable, and colours print as #RRGGBB.
    Console.WriteLine(string.Join(",", dates[i], bars.Close[i].ToString(culture),
        v2.SqueezeDef[i].ToString("0.####", culture), v2.SqueezeDef.Colors[i], v2.SqueezeDots.Colors[i],
        v2.SqueezeState[i].ToString(culture), v2.BuilderSignal[i].ToString(culture),
        signals.BuilderSignal[i].ToString(culture)));
}
