// Stand-in for Jotunn.Entities' CustomPiece: a piece prefab with the PieceConfig to apply when it is added.
using System;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        internal PieceConfig Config { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            if (fixReference) throw new NotSupportedException("fixReference: the stand-in has no mock references");
            PiecePrefab = piecePrefab;
            Config = pieceConfig;
        }

        // A copy of the vanilla prefab baseName under the new name; PiecePrefab is null when baseName is unknown.
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, baseName), false, pieceConfig)
        {
        }
    }
}
