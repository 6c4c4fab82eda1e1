/*
 * Optional per-setting hints for read-only, visibility and description; null leaves each unset.
 */
namespace PRILERO.Configuration;

internal sealed class ConfigurationManagerAttributes
{
    public bool? ReadOnly;
    public bool? Browsable;
    public string? Description;
}
