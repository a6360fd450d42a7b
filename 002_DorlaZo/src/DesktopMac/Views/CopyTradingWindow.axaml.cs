using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using DorlaZo.Desktop.Models;
using DorlaZo.DesktopMac.Services;

namespace DorlaZo.DesktopMac.Views;

/// <summary>
/// Social copy trading. Browse the top traders, copy the selected leader at a chosen lot
/// multiplier, see the traders we are copying, and manage our own trader profile —
/// display name, description, performance-fee commission and public listing. A second tab
/// shows performance-fee accruals from both sides: what we pay leaders and what we earn
/// from followers.
/// </summary>
public partial class CopyTradingWindow : Window
{
}
