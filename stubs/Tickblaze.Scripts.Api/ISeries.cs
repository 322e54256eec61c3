// Stand-in for the Tickblaze platform's script API, which can't be had here.
namespace Tickblaze.Scripts.Api.Interfaces;

/// <summary>
/// A series of values read by bar index, oldest bar first.
/// </summary>
public interface ISeries<T>
{
    T this[int index] { get; }
}
