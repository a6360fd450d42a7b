namespace DorlaZo.Desktop.EA;

/// <summary>Basic identity + placement for every EA chart — no metrics.</summary>
public record AttachedEaInfo(
    string Key,
    string Name,
    string Symbol,
    string Timeframe);
