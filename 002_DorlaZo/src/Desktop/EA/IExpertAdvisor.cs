using System.Threading.Tasks;
using DorlaZo.Desktop.Models;

namespace DorlaZo.Desktop.EA;

/// <summary>
/// Standard Expert Advisor interface for the Desktop EA Engine
/// </summary>
public interface IExpertAdvisor
{
    string Name { get; }
    string Symbol { get; }
    string Timeframe { get; }
    
    /// <summary>
    /// Every callback is handed the context, so an advisor can query quotes or trade at any stage.
    /// </summary>
    Task OnInitAsync(ITradingContext ctx);
    Task OnTickAsync(Quote quote, ITradingContext ctx);
    Task OnBarAsync(Bar bar, ITradingContext ctx);
    Task OnDeinitAsync(ITradingContext ctx);
}
