// Stand-in for the game's Localization: the texts here are English already; $KEY_<button> becomes its key.
using System.Text.RegularExpressions;

public class Localization
{
    public static Localization instance;

    static readonly Regex Key = new Regex(@"\$KEY_(\w+)");

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Key.Replace(text, m => ZInput.KeyName(m.Groups[1].Value));
    }
}
