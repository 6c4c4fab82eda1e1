using PRILERO.Core.Classification;

namespace PRILERO.Interface {
  /// <summary>Translated category names for display surfaces (PRILERO_17): one
  /// lookup built when the taxonomy or the translation table's generation
  /// changes, never per call.</summary>
  internal static class CategoryText {
    private static CategoryNames cached;
    private static int language;

    internal static CategoryNames For(ClassificationTaxonomy taxonomy) {
      var current = cached;
      // Reused only for the same taxonomy instance and the same translation generation; anything
      // else rebuilds and replaces the single cached lookup.
      if (current != null && ReferenceEquals(current.Taxonomy, taxonomy) && language == Texts.Generation) return current;
      // The generation is stored before the rebuild, so the next call compares against it.
      language = Texts.Generation;
      return cached = new CategoryNames(taxonomy, Texts.Get);
    }

    /// <summary>Convenience for places that hold only the id and the
    /// taxonomy they were chosen from (chips, editors, support dialog).</summary>
    internal static string Name(ClassificationTaxonomy taxonomy, string id) => For(taxonomy).Shown(id);
  }
}
