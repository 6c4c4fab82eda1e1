namespace PRILERO.Core.Policy
{
    /// <summary>Presence-aware policy resolver above the lifecycle.</summary>
    public static class ServerDetection
    {
        /// <summary>Resolves server PRILERO status at the handshake grace deadline.</summary>
        public static ServerPrilero AtHandshake(bool readable, bool versionReceived, bool settingsReceived)
        {
            // An unreadable handshake yields Unknown rather than concluding absence.
            if (!readable) return ServerPrilero.Unknown;
            // Either a version or a settings message is enough to count as present.
            return versionReceived || settingsReceived ? ServerPrilero.Present : ServerPrilero.Absent;
        }
    }
}
