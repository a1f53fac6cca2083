// Stand-in for the game's ZNetView (ties a scene object to its ZDO: validity, ownership, synced scale).
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // While true, a new instance gets no ZDO (used for ghosts and display copies).
    public static bool m_forceDisableInit;

    public bool m_persistent;
    public bool m_distant;

    // src sets this by reflection under this name; when on, the scale rides in the ZDO.
    [SerializeField] private bool m_syncInitialScale;

    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null || !ZNetScene.instance) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.PrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.instance.GetSessionID());
    }

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid() && m_syncInitialScale && IsOwner()) m_zdo.Set(ZDOVars.s_scaleHash, scale);
    }

    // ZNetScene.Destroy forgets the ZDO first.
    internal void ResetZDO() => m_zdo = null;
}
