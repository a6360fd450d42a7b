using DorlaZo.Mql4Runtime;

namespace DorlaZo.Desktop.Models;

/// <summary>A breakpoint on a 1-based source line; a non-empty Condition must be true to stop.</summary>
public class Breakpoint
{
    public int Line { get; set; }
    public string? Condition { get; set; }
}

public class EaCompileResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public List<CompileError> Errors { get; set; } = [];
}

/// <summary>
/// A debug session after a start or step: paused at Line (frames innermost first), or Finished.
/// Log carries the script's output since the previous state.
/// </summary>
public class DebugState
{
    public string SessionId { get; set; } = "";
    public bool Finished { get; set; }
    public int Line { get; set; }
    public List<DebugFrame> Frames { get; set; } = [];
    public List<EaLogLine> Log { get; set; } = [];
}

/// <summary>Equity is one value per bar of the run.</summary>
public class EaBacktestResponse
{
    public double[] Equity { get; set; } = [];
    public int Trades { get; set; }
    /// <summary>The closed trades; Trades counts them.</summary>
    public List<Order> Orders { get; set; } = [];
    public double FinalBalance { get; set; }
    public List<EaLogLine> Log { get; set; } = [];
}

// No screen reaches the gallery.
public record EaGalleryItem;
public record EaShareResponse(string Url);
