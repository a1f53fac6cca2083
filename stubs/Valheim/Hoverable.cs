// Stand-in for the game's Hoverable interface (the text shown for what the player looks at).
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
