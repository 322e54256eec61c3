// Stand-in for the Tickblaze platform's script API, which can't be had here.
namespace Tickblaze.Scripts.Api.Models;

/// <summary>
/// An RGB colour, printed as #RRGGBB.
/// </summary>
public readonly record struct Color(byte R, byte G, byte B)
{
    public override string ToString() => $"#{R:X2}{G:X2}{B:X2}";
}
