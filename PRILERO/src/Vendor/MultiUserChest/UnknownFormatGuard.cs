namespace PRILERO.Vendor.MultiUserChest {
  /// Decides what may be handed to a peer whose item format is unknown.
  static class UnknownFormatGuard {
    public static bool ReadsAlike(bool cheated, int customDataCount) =>
      !cheated && customDataCount == 0;

    /// <summary>
    /// A known peer is never refused. An unknown one only gets items with no cheated flag and no
    /// custom data.
    /// </summary>
    public static bool Refuses(bool peerUnknown, bool cheated, int customDataCount) =>
      peerUnknown && !ReadsAlike(cheated, customDataCount);

    public static bool ReturnsSwitchItem(bool hasSwitchItem, bool switchItemStacks) =>
      hasSwitchItem && !switchItemStacks;
  }
}
