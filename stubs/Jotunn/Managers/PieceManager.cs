// Stand-in for Jotunn.Managers' PieceManager: pieces added to the game's piece tables (the hammer) under their category.
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private static PieceManager _instance;
        public static PieceManager Instance => _instance ??= new PieceManager();

        internal static ManualLogSource Log => PrefabManager.Log;

        private readonly Dictionary<string, CustomPiece> _pieces = new Dictionary<string, CustomPiece>();
        // Piece name -> the table it was put on, so RemovePiece takes it off again.
        private readonly Dictionary<string, string> _onTable = new Dictionary<string, string>();
        // Category names beyond the game's own PieceCategory values, numbered after them in order of first use.
        private readonly List<string> _categories = new List<string>();

        // Applies the config to the prefab's Piece, keeps the prefab (registered in ZNetScene once that
        // is up), and puts it on its table under its category once the table exists.
        public void AddPiece(CustomPiece customPiece)
        {
            var prefab = customPiece.PiecePrefab;
            if (!prefab || !prefab.GetComponent<Piece>()) { Log.LogError("AddPiece: " + (prefab ? prefab.name : "(no prefab)") + " has no Piece"); return; }
            _pieces[prefab.name] = customPiece;
            PrefabManager.Instance.Prefabs[prefab.name] = new CustomPrefab(prefab, false);
            Register(customPiece);
        }

        // Takes the piece off its table; its prefab stays known, so pieces already built keep working.
        public void RemovePiece(string pieceName)
        {
            _pieces.Remove(pieceName, out var custom);
            if (!_onTable.Remove(pieceName, out var tableName)) return;
            var table = GetPieceTable(tableName);
            if (!table) return;
            var prefab = custom != null && custom.PiecePrefab ? custom.PiecePrefab : PrefabManager.Instance.GetPrefab(pieceName);
            table.m_pieces.Remove(prefab);
        }

        // A table by the name of the build tool that carries it (ObjectDB's item, e.g. "Hammer").
        public PieceTable GetPieceTable(string name)
        {
            if (!ObjectDB.instance || string.IsNullOrEmpty(name)) return null;
            var item = ObjectDB.instance.GetItemPrefab(name);
            var drop = item ? item.GetComponent<ItemDrop>() : null;
            var table = drop ? drop.m_itemData?.m_shared?.m_buildPieces : null;
            return table ? table : null;
        }

        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category)
        {
            var table = GetPieceTable(pieceTable);
            if (!table) { Log.LogWarning("RegisterPieceInPieceTable: no piece table " + pieceTable); return; }
            if (!string.IsNullOrEmpty(category)) prefab.GetComponent<Piece>().m_category = Category(category);
            // One piece per name on a table: a new prefab under a known name takes the old one's place.
            table.m_pieces.RemoveAll(p => p && p != prefab && p.name == prefab.name);
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            _onTable[prefab.name] = pieceTable;
        }

        // The name of a piece's category: a game value's own name, or the custom name it was given for.
        public string CategoryName(Piece.PieceCategory category)
        {
            int i = (int)category - CustomBase;
            return i >= 0 && i < _categories.Count ? _categories[i] : category.ToString();
        }

        private static int CustomBase => System.Enum.GetValues(typeof(Piece.PieceCategory)).Length;

        private Piece.PieceCategory Category(string name)
        {
            foreach (Piece.PieceCategory c in System.Enum.GetValues(typeof(Piece.PieceCategory)))
                if (c.ToString() == name) return c;
            int i = _categories.IndexOf(name);
            if (i < 0) { i = _categories.Count; _categories.Add(name); }
            return (Piece.PieceCategory)(CustomBase + i);
        }

        private void Register(CustomPiece custom)
        {
            var prefab = custom.PiecePrefab;
            var config = custom.Config ?? new PieceConfig();
            config.Apply(prefab.GetComponent<Piece>());
            if (ZNetScene.instance) PrefabManager.Instance.RegisterToZNetScene(prefab);
            if (GetPieceTable(config.PieceTable)) RegisterPieceInPieceTable(prefab, config.PieceTable, config.Category);
        }

        // A new world: the pieces added before go on its tables (and their costs onto its items) again.
        internal void RegisterAll()
        {
            foreach (var custom in _pieces.Values)
                if (custom.PiecePrefab) Register(custom);
        }
    }
}
