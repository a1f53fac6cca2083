// Stand-in for the game's ItemDrop (an item lying in the world, with its item data).
using System;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public PieceTable m_buildPieces;
    }

    public ItemData m_itemData = new ItemData();
}
