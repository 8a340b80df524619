using System.Windows;
using Sellelix.Core;

namespace Sellelix.UI;

/// <summary>A tab's place in the strip when a drag starts: its container, left edge and width.</summary>
public sealed record TabDragSlot(BrowserTab Tab, FrameworkElement Container, double StartX, double Width);
