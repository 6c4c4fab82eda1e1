// Stand-in for Valheim's ZNetView and ZNetScene (networked objects and the prefab registry), written from the plug-in's calls.
using UnityEngine;

/// <summary>Ties a GameObject to its ZDO: on Awake it makes a ZDO owned by this session, unless m_forceDisableInit is set
/// (or no world is running).</summary>
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject.name).GetStableHashCode());
        ZNetScene.s_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.s_instances.Remove(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

/// <summary>The registry of network prefabs and of the live object for each ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    /// <summary>The live view of each ZDO, filled by ZNetView.Awake.</summary>
    internal static readonly Dictionary<ZDO, ZNetView> s_instances = new();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);

    public ZNetView FindInstance(ZDO zdo) => s_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;
}
