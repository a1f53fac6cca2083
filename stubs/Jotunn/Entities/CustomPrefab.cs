// Stand-in for Jotunn.Entities' CustomPrefab: a prefab the mod registers by its name.
using System;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }

        // fixReference asks for mock references to be swapped for vanilla objects; the stand-in has no mocks.
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            if (fixReference) throw new NotSupportedException("fixReference: the stand-in has no mock references");
            Prefab = prefab ? prefab : throw new ArgumentNullException(nameof(prefab));
        }
    }
}
