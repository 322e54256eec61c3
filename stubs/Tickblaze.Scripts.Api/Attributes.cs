// Stand-in for the Tickblaze platform's script API, which can't be had here.
using System;

namespace Tickblaze.Scripts.Api;

/// <summary>
/// Marks a setting of a script, shown under its display name.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ParameterAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>
/// Marks a plotted output of a script; the platform creates its series before Initialize.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class OutputAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
