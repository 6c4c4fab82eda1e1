namespace PRILERO.Core.Templates;

/// <summary>The answer to a template change; the number goes on the wire.</summary>
public enum TemplateOutcome { Done, NoRule, Full, TooLarge, ListTooLarge, NameTaken, NameInvalid, Unreadable, Changed, NotAdmin, Busy, NoAnswer, Unavailable, Invalid, DiskError }

/// <summary>A server template change; Share and Update carry a template and stay lowest.</summary>
public enum TemplateOperation { Share, Update, Rename, Delete }

/// <summary>Which template list: the server's shared one, or the player's own.</summary>
public enum TemplateListKind { Server, Personal }

/// <summary>What reading a template list found.</summary>
public enum TemplateReadState { Valid, Empty, Newer, Malformed }

/// <summary>The change a template confirm prompt asks about.</summary>
public enum TemplateAsk { UpdateServer, RenameServer, DeleteServer, DeletePersonal, ShareMissing }
