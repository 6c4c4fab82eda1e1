/*
 * Modes that decide whether local or server policy governs a session.
 */
namespace PRILERO.Core.Policy;

public enum PolicyMode
{
    Offline,
    UnmanagedLocal,
    AwaitingServer,
    ManagedServer,
    ManagedClient
}
