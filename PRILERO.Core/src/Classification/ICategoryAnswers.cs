namespace PRILERO.Core.Classification;

/// <summary>The category answers a chest rule reads: which categories a prefab has, and whether they are ready.</summary>
public interface ICategoryAnswers
{
    /// <summary>Changes whenever the answers change, so a cache keyed on it stays current.</summary>
    long Generation { get; }

    bool CategoriesReady { get; }

    /// <summary>The prefab's classification, or null when it has none.</summary>
    ClassificationResult Resolve(string prefab);
}
