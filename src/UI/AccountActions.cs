namespace Sellelix.UI;

/// <summary>The main window's LANLAVEX actions, handed to the settings window.</summary>
public sealed record AccountActions(Func<Task<string?>> Login, Func<Task> Logout, Func<bool, Task<string>> Sync);
