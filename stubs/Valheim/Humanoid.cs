// Stand-in for the game's Humanoid: a character that holds an item in its right hand.
public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    // Takes the item in the right hand; a tool with build pieces puts the player in placement mode.
    internal void EquipTool(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        if (this is Player p) p.SetBuildPieces(item?.m_shared?.m_buildPieces);
    }
}
