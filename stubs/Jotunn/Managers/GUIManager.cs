// Stand-in for Jotunn.Managers' GUIManager: the front canvas and the panel, button, toggle and text widgets, as plain UI objects that draw nothing.
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager _instance;
        public static GUIManager Instance => _instance ??= new GUIManager();

        private static GameObject _front;

        // The canvas custom windows are put on; none on a headless server.
        public static GameObject CustomGUIFront
        {
            get
            {
                if (IsHeadless()) return null;
                if (!_front)
                {
                    _front = new GameObject("CustomGUIFront", typeof(RectTransform));
                    Object.DontDestroyOnLoad(_front);
                }
                return _front;
            }
        }

        public static bool IsHeadless() => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        // While a mod's window is open the game's buttons are held (the player neither walks nor uses).
        public static void BlockInput(bool block) => ZInput.Block(block);

        public Color ValheimOrange => new Color(1f, 0.64f, 0.24f, 1f);

        // Fonts are names here: the Text stand-in holds no font.
        public string AveriaSerif => "AveriaSerif";
        public string AveriaSerifBold => "AveriaSerifBold";

        /// <summary>
        /// draggable is ignored and nothing is drawn; Jotunn adds a wood-panel image and, when
        /// draggable, a drag handler, while this stub makes only an empty positioned object.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
            => Widget("Woodpanel", parent, anchorMin, anchorMax, position, width, height);

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = Widget("Button", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Button>();
            var label = Widget("Text", go.transform, Vector2.zero, Vector2.one, Vector2.zero, width, height);
            label.AddComponent<Text>().text = text;
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var go = Widget("Toggle", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            go.AddComponent<Toggle>();
            return go;
        }

        /// <summary>
        /// font, fontSize, outline, outlineColor and addContentSizeFitter are ignored here; Jotunn
        /// applies each to the Text, adding an Outline and a ContentSizeFitter when asked.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, string font, int fontSize,
            Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Widget("Text", parent, anchorMin, anchorMax, position, width, height);
            var t = go.AddComponent<Text>();
            t.text = text;
            t.color = color;
            return go;
        }

        private static GameObject Widget(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
