/*
 * Describes one detected game process, window and start time.
 */
using System.Net.Sockets;

namespace Sellelix.Core;

public sealed record GameInfo(int ProcessId, string ProcessName, string Name, IntPtr Window, DateTime StartedAt);
