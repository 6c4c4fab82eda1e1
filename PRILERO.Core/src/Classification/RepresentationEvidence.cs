/*
 * Validated value types for optional adapters and the definition entries observed through them.
 * OptionalCapability holds an adapter's state, observed version and diagnostic and composes them
 * into Witness. The Absent and Incompatible factories build common states, and Incompatible cleans
 * free text through Bound so it passes the constructor's checks. OptionalDefinitionObservation
 * holds one definition entry with length and index bounds.
 */
using System;
using System.Linq;

namespace PRILERO.Core.Classification;

public sealed class OptionalCapability
{
    public string Adapter { get; }
    public OptionalCapabilityState State { get; }
    public string ObservedVersion { get; }
    public string Diagnostic { get; }
    public bool Supported => State == OptionalCapabilityState.Supported;
    /// <summary>
    /// Adapter "x" from Absent gives "x=Absent; observed=none; plugin not loaded".
    /// </summary>
    public string Witness => Adapter + "=" + State + "; observed=" +
        (ObservedVersion.Length == 0 ? "none" : ObservedVersion) + "; " + Diagnostic;

    public OptionalCapability(string adapter, OptionalCapabilityState state, string observedVersion, string diagnostic)
    {
        if (!Enum.IsDefined(typeof(OptionalCapabilityState), state)) throw new ArgumentOutOfRangeException(nameof(state));
        ClassificationValidation.Text(adapter, 64);
        // Adapter identities allow only lowercase ASCII letters, digits and hyphens.
        if (adapter.Any(c => !(c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))) throw new ArgumentException("Invalid adapter identity.");
        if (observedVersion == null || observedVersion.Length > 64 || observedVersion.Any(char.IsControl))
            throw new ArgumentException("Invalid observed version.");
        ClassificationValidation.Text(diagnostic, 512);
        Adapter = adapter; State = state; ObservedVersion = observedVersion; Diagnostic = diagnostic;
    }

    public static OptionalCapability Absent(string adapter) => new(adapter, OptionalCapabilityState.Absent, "", "plugin not loaded");
    public static OptionalCapability Incompatible(string adapter, string observedVersion, string reason) =>
        new(adapter, OptionalCapabilityState.Incompatible, Bound(observedVersion, 64), Bound(reason, 512));
    /// <summary>
    /// Null counts as empty. Control and surrogate chars become '?', and the result is trimmed and
    /// cut to the maximum. An empty reason becomes "incompatible" so the diagnostic is never empty,
    /// while an empty version stays empty, which the constructor allows.
    /// </summary>
    private static string Bound(string value, int maximum)
    {
        string clean = new string((value ?? "").Select(c => char.IsControl(c) || char.IsSurrogate(c) ? '?' : c).ToArray()).Trim();
        if (clean.Length > maximum) clean = clean[..maximum];
        return clean.Length == 0 && maximum == 512 ? "incompatible" : clean;
    }
}

public sealed class OptionalDefinitionObservation
{
    public OptionalDefinitionKind Kind { get; }
    public string Definition { get; }
    public int Index { get; }
    public string Owner { get; }
    public string Item { get; }
    public int Amount { get; }
    public bool Eligible { get; }

    public OptionalDefinitionObservation(OptionalDefinitionKind kind, string definition, string owner, string item,
        int index = 0, int amount = 1, bool eligible = true)
    {
        if (!Enum.IsDefined(typeof(OptionalDefinitionKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        // Definition must be non-empty, but owner and item may be empty; Amount is not checked.
        if (string.IsNullOrEmpty(definition) || definition.Length > 4096 || owner == null || owner.Length > 4096 ||
            item == null || item.Length > 4096 || index < 0) throw new ArgumentException("Invalid optional definition observation.");
        Kind = kind; Definition = definition; Index = index; Owner = owner; Item = item; Amount = amount; Eligible = eligible;
    }
}
