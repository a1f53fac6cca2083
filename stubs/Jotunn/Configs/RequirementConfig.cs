// Stand-in for Jotunn.Configs' RequirementConfig: one cost line of a piece, the item named as in ObjectDB.
namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public int AmountPerLevel;
        public bool Recover;

        // Null when ObjectDB lacks the item (or is not up yet).
        internal Piece.Requirement Resolve()
        {
            var prefab = ObjectDB.instance && !string.IsNullOrEmpty(Item) ? ObjectDB.instance.GetItemPrefab(Item) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) return null;
            return new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }
}
