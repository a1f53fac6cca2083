// Stand-in for the game's text input dialog: asks for a text for a TextReceiver; the host types it.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    TextReceiver m_queuedSign;
    string m_topic = "";
    int m_charLimit;
    bool m_visible;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic ?? "";
        m_charLimit = charLimit;
        m_visible = true;
    }

    // The open dialog's topic, for the host; null when closed.
    public string Topic => m_visible ? m_topic : null;

    // The host typed text and pressed Enter (null: cancelled).
    public void Submit(string text)
    {
        if (!m_visible) return;
        m_visible = false;
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        if (text == null || sign == null) return;
        if (m_charLimit > 0 && text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        sign.SetText(text);
    }
}
