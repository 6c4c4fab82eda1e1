// Stand-in for Valheim's MaterialMan (per-object shader property overrides) and ShaderProps (property ids), written from
// the plug-in's calls. The overrides are kept per GameObject; nothing draws them.
using UnityEngine;

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance { get; private set; }
    private readonly Dictionary<GameObject, Dictionary<int, object>> m_values = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SetValue<T>(GameObject go, int nameID, T value, bool propagate)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, object> values)) m_values[go] = values = new Dictionary<int, object>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_values.TryGetValue(go, out Dictionary<int, object> values)) values.Remove(nameID);
    }

    /// <summary>The override set on the object, if any.</summary>
    public bool TryGetValue<T>(GameObject go, int nameID, out T value)
    {
        value = default;
        if (!m_values.TryGetValue(go, out Dictionary<int, object> values) || !values.TryGetValue(nameID, out object set)) return false;
        value = (T)set;
        return true;
    }
}

public static class ShaderProps
{
    public static readonly int _Color = "_Color".GetStableHashCode();
    public static readonly int _EmissionColor = "_EmissionColor".GetStableHashCode();
}
