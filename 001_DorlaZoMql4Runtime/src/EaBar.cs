namespace DorlaZo.Mql4Runtime;

/// <summary>
/// Bar struct passed to the EA.
/// </summary>
public readonly record struct EaBar(
    DateTime Time, double Open, double High, double Low, double Close, long Volume);
