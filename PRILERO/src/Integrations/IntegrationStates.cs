using System;

namespace PRILERO.Integrations;

/// <summary>Where the AzuAutoStore integration stands: not installed, hooked in, or turned off after a mismatch.</summary>
internal enum AzuIntegrationState { Absent, Active, Disabled }

/// <summary>How far AzuAutoStore's exclusion config can be read: not installed, unreadable, partly readable, or whole.</summary>
internal enum AzuExclusionState { Absent, Unavailable, Limited, Active }

/// <summary>Finds a type of an optional mod by its full name; null when the mod lacks it.</summary>
internal delegate Type OptionalTypeResolver(string name);
