// Stand-in for Jotunn.Entities' CustomCreature: a creature prefab the mod registers by its name.
using System;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomCreature
    {
        public GameObject Prefab { get; }

        public CustomCreature(GameObject creaturePrefab, bool fixReference, CreatureConfig creatureConfig)
        {
            if (fixReference) throw new NotSupportedException("fixReference: the stand-in has no mock references");
            Prefab = creaturePrefab ? creaturePrefab : throw new ArgumentNullException(nameof(creaturePrefab));
        }
    }
}
