// Stand-in for Jotunn.Managers' CreatureManager: creature prefabs the mod registers by name.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CreatureManager
    {
        private static CreatureManager _instance;
        public static CreatureManager Instance => _instance ??= new CreatureManager();

        private readonly Dictionary<string, CustomCreature> _creatures = new Dictionary<string, CustomCreature>();

        public CustomCreature GetCreature(string name) => _creatures.TryGetValue(name, out var c) ? c : null;

        // The creature's prefab joins the mod's prefabs (and ZNetScene once it is up).
        public void AddCreature(CustomCreature customCreature)
        {
            _creatures[customCreature.Prefab.name] = customCreature;
            var prefabs = PrefabManager.Instance;
            if (!prefabs.Prefabs.TryGetValue(customCreature.Prefab.name, out var known) || !known.Prefab) prefabs.AddPrefab(customCreature.Prefab);
        }

        public void RemoveCreature(CustomCreature customCreature)
        {
            if (customCreature != null && GetCreature(customCreature.Prefab.name) == customCreature) _creatures.Remove(customCreature.Prefab.name);
        }
    }
}
