using Jotunn.Managers;
using UnityEngine;

namespace AlviLin;

// Two floor layouts for a dome, flippable in play with Ctrl + Use:
//  - marble full: the marble disc fills the whole dome
//  - marble center: a smaller marble disc with grass around it
// The chosen layout is stored in the piece's ZDO, so it syncs to everyone and survives world reloads.
public sealed class DomeFloor : MonoBehaviour
{
    #region Schema

    public Transform Floor;
    public GameObject RingCentre;
    public GameObject RingFull;
    public float Radius = 8f;
    internal const string Key = "renreren_dome_marble";
    private ZNetView _nview;

    #endregion

    #region Lifecycle

    private float _next;
    private bool _shown;
    private bool _applied;

    private void Awake()
    {
        _nview = GetComponent<ZNetView>();
    }

    private bool Full => _nview && _nview.IsValid() && _nview.GetZDO().GetBool(Key);

    private void Update()
    {
        if (Time.time < _next) return;
        _next = Time.time + 0.5f;
        Apply();
    }

    #endregion

    #region Interaction

    private void Apply()
    {
        bool full = Full;
        if (_applied && full == _shown) return;
        _applied = true;
        _shown = full;
        if (Floor)
        {
            float r = full ? Radius : Radius * 0.56f;
            Floor.localScale = new Vector3(r, 1f, r);
        }

        if (RingCentre) RingCentre.SetActive(!full);
        if (RingFull) RingFull.SetActive(full);
    }

    public string HoverLine() => "[<color=yellow><b>Ctrl + $KEY_Use</b></color>] floor: " + (Full ? "marble wall to wall" : "marble center, grass around it");

    public bool Toggle(Humanoid user)
    {
        if (!_nview || !_nview.IsValid()) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return false;
        if (!_nview.IsOwner()) _nview.ClaimOwnership();
        bool full = !Full;
        _nview.GetZDO().Set(Key, full);
        Apply();
        GetComponent<DomeGrassClear>()?.BeginResize();
        user.Message(MessageHud.MessageType.Center, full ? "Floor: marble wall to wall" : "Floor: marble center, grass around it");
        return true;
    }

    #endregion
}
