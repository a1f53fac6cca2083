// Stand-in for Jotunn.Configs' PieceConfig: name, description, icon, table, category, station and costs of a piece.
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name;
        public string Description;
        public Sprite Icon;
        public string PieceTable;
        public string Category;
        public string CraftingStation;   // "" = none (built bare-handed); null = leave the prefab's as it is
        public RequirementConfig[] Requirements;

        internal void Apply(Piece piece)
        {
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon) piece.m_icon = Icon;
            if (CraftingStation == "") piece.m_craftingStation = null;
            else if (CraftingStation != null)
            {
                var station = PrefabManager.Instance.GetPrefab(CraftingStation);
                piece.m_craftingStation = station ? station.GetComponent<CraftingStation>() : null;
            }
            if (Requirements != null)
            {
                var reqs = new List<Piece.Requirement>();
                foreach (var r in Requirements)
                {
                    // Items are looked up in ObjectDB at once, dropping a missing one with a
                    // warning; Jotunn keeps a mock item resolved later.
                    var req = r?.Resolve();
                    if (req != null) reqs.Add(req);
                    else if (r != null) PieceManager.Log.LogWarning(piece.name + ": cost item '" + r.Item + "' not found in ObjectDB");
                }
                piece.m_resources = reqs.ToArray();
            }
        }
    }
}
