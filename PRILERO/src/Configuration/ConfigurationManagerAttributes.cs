// ReSharper disable All

namespace PRILERO.Configuration;
#pragma warning restore 0169, 0414

/// <summary>
/// Refer to
/// https://github.com/BepInEx/BepInEx.ConfigurationManager#creating-custom-setting-attributes-for-use-with-configurationmanagerattributes
/// </summary>
#pragma warning disable 0169, 0414, 0649
internal sealed class ConfigurationManagerAttributes {
  /// <summary>
  /// Nullable, so an unset option stays distinct from an explicit false.
  /// </summary>
  public bool? ReadOnly;
  public bool? Browsable;
  public string Description;
}
