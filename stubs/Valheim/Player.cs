// Stand-in for the game's Player: the local player with input (through ZInput), hover and interact,
// messages, attach/detach, and the hammer's placement mode (ghost, placing, removing).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public float m_deepSnowSlowMax = 0.6f;
    public float m_deepSnowSlowStartHeight = 0.3f;
    public float m_deepSnowSlowMaxHeight = 1.2f;

    float m_maxPlaceDistance = 8f;
    float m_maxInteractDistance = 5f;
    int m_placeRayMask;
    int m_placeWaterRayMask;
    int m_removeRayMask;
    int m_interactMask;

    PieceTable m_buildPieces;
    readonly List<Piece> m_availablePieces = new List<Piece>();
    string m_selectedPiece = "";
    GameObject m_placementGhost;
    GameObject m_ghostSource;
    int m_placeRotation;

    GameObject m_hovering;
    float m_useHeld = -1f;
    float m_nextHoldUse;

    bool m_attached;
    Transform m_attachPoint;
    Vector3 m_detachOffset;
    bool m_attachWasKinematic;

    protected override void Awake()
    {
        base.Awake();
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_placeWaterRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "Water");
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        m_interactMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character", "item");
    }

    protected override void OnEnable() { base.OnEnable(); if (!s_players.Contains(this)) s_players.Add(this); }
    protected override void OnDisable() { base.OnDisable(); s_players.Remove(this); }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_placementGhost) Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid.UserID : 0L;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool quiet = false)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // Nothing carries the player across the world here, and nothing is heavy.
    public bool IsTeleporting() => false;
    public bool IsEncumbered() => false;

    // ---- input ----

    static bool TakeInput() =>
        !TextInput.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !InventoryGui.IsVisible()
        && !(Chat.instance && Chat.instance.HasFocus());

    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer) return;
        bool takeInput = TakeInput() && !IsDead();
        UpdateAttach();
        UpdateHover();

        // In the game these controls come from PlayerController through SetControls; this stub
        // reads ZInput inside Player.Update itself, so only the local player moves by input.
        m_moveDir = Vector3.zero;
        m_run = false;
        if (takeInput && !m_attached)
        {
            Vector3 fwd = Vector3.ProjectOnPlane(m_lookDir, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            if (ZInput.GetButton("Forward")) m_moveDir += fwd;
            if (ZInput.GetButton("Backward")) m_moveDir -= fwd;
            if (ZInput.GetButton("Right")) m_moveDir += right;
            if (ZInput.GetButton("Left")) m_moveDir -= right;
            m_run = ZInput.GetButton("Run");
            if (ZInput.GetButtonDown("Jump")) m_jumpRequest = true;
        }
        else if (takeInput && ZInput.GetButtonDown("Jump")) AttachStop();

        if (takeInput && !m_attached) UpdateUse();
        if (InPlaceMode()) UpdatePlacement(takeInput, Time.deltaTime);
        else if (m_placementGhost) m_placementGhost.SetActive(false);
    }

    // E: interact with what is hovered; held, it repeats with hold set.
    void UpdateUse()
    {
        bool alt = ZInput.GetButton("AltPlace");
        if (ZInput.GetButtonDown("Use"))
        {
            m_useHeld = Time.time;
            m_nextHoldUse = Time.time + 0.2f;
            Interact(m_hovering, false, alt);
        }
        else if (ZInput.GetButton("Use") && m_useHeld >= 0f)
        {
            if (Time.time >= m_nextHoldUse)
            {
                m_nextHoldUse = Time.time + 0.2f;
                Interact(m_hovering, true, alt);
            }
        }
        else m_useHeld = -1f;
    }

    bool Interact(GameObject go, bool hold, bool alt)
    {
        if (!go) return false;
        Interactable target = go.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }

    // What the camera looks at within reach: the object holding an Interactable or Hoverable.
    void UpdateHover()
    {
        m_hovering = null;
        if (!GameCamera.instance) return;
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_interactMask)) return;
        if (hit.collider.transform.IsChildOf(transform)) return;
        if (Vector3.Distance(GetEyePoint(), hit.point) > m_maxInteractDistance) return;
        for (Transform t = hit.collider.transform; t; t = t.parent)
            if (t.GetComponent<Interactable>() != null || t.GetComponent<Hoverable>() != null)
            {
                m_hovering = t.gameObject;
                return;
            }
    }

    public GameObject GetHoverObject() => m_hovering;

    // ---- attach ----

    public bool IsAttached() => m_attached;

    /// <summary>
    /// Only the attach point and detachOffset are used here; colliderRoot, hideWeapons, isBed,
    /// onShip, attachAnimation and cameraPos are ignored, whereas the game uses them, for instance
    /// to play the attach animation and hide weapons.
    /// </summary>
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached || !attachPoint) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        if (m_body)
        {
            m_attachWasKinematic = m_body.isKinematic;
            m_body.isKinematic = true;
            m_body.linearVelocity = Vector3.zero;
        }
        UpdateAttach();
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        m_attached = false;
        if (m_attachPoint)
        {
            Vector3 pos = m_attachPoint.position + m_attachPoint.rotation * m_detachOffset;
            transform.position = pos;
            if (m_body) m_body.position = pos;
        }
        m_attachPoint = null;
        if (m_body) m_body.isKinematic = m_attachWasKinematic;
    }

    // Seated: the body follows the seat; a seat that is gone lets go.
    void UpdateAttach()
    {
        if (!m_attached) return;
        if (!m_attachPoint || IsDead()) { AttachStop(); return; }
        transform.position = m_attachPoint.position;
        if (m_body) m_body.position = m_attachPoint.position;
    }

    // ---- build mode ----

    public bool InPlaceMode() => m_buildPieces != null;

    internal void SetBuildPieces(PieceTable table)
    {
        m_buildPieces = table;
        UpdateAvailablePiecesList();
    }

    // The pieces of the hammer's table that are enabled.
    void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces == null) return;
        foreach (GameObject go in m_buildPieces.m_pieces)
        {
            Piece piece = go ? go.GetComponent<Piece>() : null;
            if (piece && piece.m_enabled) m_availablePieces.Add(piece);
        }
    }

    internal bool SetSelectedPiece(string prefabName)
    {
        UpdateAvailablePiecesList();
        foreach (Piece p in m_availablePieces)
            if (p.gameObject.name == prefabName)
            {
                m_selectedPiece = prefabName;
                if (Hud.instance) Hud.instance.m_pieceSelection = false;
                return true;
            }
        return false;
    }

    public Piece GetSelectedPiece()
    {
        if (!InPlaceMode()) return null;
        foreach (Piece p in m_availablePieces)
            if (p && p.gameObject.name == m_selectedPiece) return p;
        return null;
    }

    // Not inlined, so that a patch on it takes effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (takeInput) UpdateBuildGuiInput();
        UpdatePlacementGhost(false);
        if (!takeInput || Hud.IsPieceSelectionVisible()) return;
        if (ZInput.GetButtonDown("Attack")) PlacePiece(GetSelectedPiece());
        else if (ZInput.GetButtonDown("Remove")) RemovePiece();
    }

    // The piece menu opens and closes on its button; the wheel turns the ghost.
    void UpdateBuildGuiInput()
    {
        if (ZInput.GetButtonDown("BuildMenu") && Hud.instance) Hud.instance.m_pieceSelection = !Hud.instance.m_pieceSelection;
        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel > 0f) m_placeRotation--;
        else if (wheel < 0f) m_placeRotation++;
    }

    // Not inlined, so that a patch on it takes effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (!selected)
        {
            if (m_placementGhost) { Destroy(m_placementGhost); m_placementGhost = null; m_ghostSource = null; }
            return;
        }
        if (!m_placementGhost || m_ghostSource != selected.gameObject) SetupPlacementGhost(selected.gameObject);
        if (PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, false))
        {
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.SetPositionAndRotation(point, Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f));
        }
        else m_placementGhost.SetActive(false);
    }

    // The ghost is a copy of the piece with no world data and nothing solid.
    void SetupPlacementGhost(GameObject prefab)
    {
        if (m_placementGhost) Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Instantiate(prefab); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = prefab.name;
        m_ghostSource = prefab;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
    }

    // Where the camera's ray meets something to build on, within reach of the eye.
    // Not inlined, so that a patch on it takes effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        if (!GameCamera.instance) return false;
        Transform cam = GameCamera.instance.transform;
        int mask = water ? m_placeWaterRayMask : m_placeRayMask;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, mask)
            || !hit.collider || hit.collider.attachedRigidbody) return false;
        float max = m_maxPlaceDistance;
        Piece ghostPiece = m_placementGhost ? m_placementGhost.GetComponent<Piece>() : null;
        if (ghostPiece) max += ghostPiece.m_extraPlacementDistance;
        if (Vector3.Distance(GetEyePoint(), hit.point) >= max) return false;
        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        waterSurface = hit.collider.gameObject.layer == LayerMask.NameToLayer("Water") ? hit.collider : null;
        return true;
    }

    bool PlacePiece(Piece piece)
    {
        if (!piece || !m_placementGhost || !m_placementGhost.activeSelf) return false;
        Vector3 pos = m_placementGhost.transform.position;
        Quaternion rot = m_placementGhost.transform.rotation;
        if (!PrivateArea.CheckAccess(pos))
        {
            Message(MessageHud.MessageType.Center, "Private area");
            return false;
        }
        // The piece is placed without checking or spending its resources and with no place effect,
        // unlike the game, which requires and consumes the costs outside no-cost mode and plays
        // m_placeEffect.
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        Piece placed = go.GetComponent<Piece>();
        if (placed) placed.SetCreator(GetPlayerID());
        return true;
    }

    // The hammer's remove: the piece under the aim, within reach, through the piece's own removal.
    bool RemovePiece()
    {
        if (!GameCamera.instance) return false;
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_removeRayMask)
            || Vector3.Distance(hit.point, GetEyePoint()) >= m_maxPlaceDistance) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (!piece || !piece.m_canBeRemoved) return false;
        if (!PrivateArea.CheckAccess(piece.transform.position))
        {
            Message(MessageHud.MessageType.Center, "Private area");
            return false;
        }
        ZNetView view = piece.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return false;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear) wear.Remove();
        else
        {
            // On this branch the game also drops the piece's resources and plays its place and
            // remove effects; this stub only destroys the object, so DropResources is never
            // reached from here.
            view.ClaimOwnership();
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }
}
