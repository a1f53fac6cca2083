// Stand-in for the game's TextReceiver interface (the owner of a text-input dialog's text).
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
