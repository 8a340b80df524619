using Sellelix.Core;

namespace Sellelix.UI;

/// The screen being sent, and the TV it is being sent to.
public sealed record CastChoice(
    BrowserTab Tab,
    CastService.WindowInfo? Window,
    CastDevice? Device,
    bool UseMiracast);
