namespace PRILERO.Core.Policy;

/// <summary>What applying a local or remote policy did.</summary>
public enum PolicyUpdate { Accepted, Unchanged, Rejected, StaleSession }

/// <summary>Whether the server runs PRILERO, as read at the handshake.</summary>
public enum ServerPrilero { Unknown, Present, Absent }
