// Stand-in for the game's EffectList (effect prefabs spawned together, e.g. when a piece is placed).
using System;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}
