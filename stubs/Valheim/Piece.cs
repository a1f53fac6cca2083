// Stand-in for the game's Piece (a buildable object: its name, costs, comfort, category and registry).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None }

    public enum PieceCategory { Misc }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    // Every piece in the world, and those that give comfort; src reaches both by reflection under these names.
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private static readonly HashSet<Piece> s_allComfortPieces = new HashSet<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public bool m_canBeRemoved = true;
    public bool m_groundPiece;
    public bool m_randomTarget = true;
    public bool m_primaryTarget;
    public bool m_clipEverything;
    public float m_extraPlacementDistance;

    private void Awake()
    {
        s_allPieces.Add(this);
        if (m_comfort > 0) s_allComfortPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
        s_allComfortPieces.Remove(this);
    }

    // Pieces in the world (a ghost or display copy without a live ZDO is not one) within radius of p.
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (!piece || !piece.gameObject.activeInHierarchy) continue;
            ZNetView view = piece.GetComponent<ZNetView>();
            if (view && !view.IsValid()) continue;
            if (Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
        }
    }

    public void SetCreator(long uid)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    // True when the local player placed this piece.
    public bool IsCreator()
    {
        ZNetView view = GetComponent<ZNetView>();
        long creator = view && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
        return creator != 0L && Player.m_localPlayer && creator == Player.m_localPlayer.GetPlayerID();
    }

    // The costs that recover come back as item drops lying where the piece stood.
    internal void DropResources()
    {
        foreach (Requirement r in m_resources)
        {
            if (r == null || !r.m_resItem || !r.m_recover || r.m_amount <= 0) continue;
            GameObject drop = Instantiate(r.m_resItem.gameObject, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            drop.GetComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_stack = r.m_amount, m_shared = r.m_resItem.m_itemData.m_shared };
        }
    }
}
