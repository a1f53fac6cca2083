/*
 * Decides what a player's use does on a dome's weather piece and what its hover text shows. The
 * hover text joins the stored place name, the weather line, the naming hint and, when a DomeFloor
 * sits on the same object, that floor's own line. Interact checks Ctrl first, then the alt flag,
 * and otherwise opens the weather panel.
 */
using UnityEngine;

namespace AlviLin
{
    // The weather screen for dome halls: use opens the weather panel, Shift + use names the
    // place, and Ctrl + use toggles the floor where the dome has one.
    public sealed class DomeWeather : MonoBehaviour, Interactable, IHoverLines
    {
        private ZNetView _nview;

        private void Awake() { _nview = GetComponent<ZNetView>(); }

        public string HoverLines()
        {
            DomeFloor floor = GetComponent<DomeFloor>();
            string nm = PlaceNames.Get(_nview);
            // An empty name gives no title line, so the hover text starts at the weather line.
            string title = nm.Length > 0 ? "<color=#FFD45A>\"" + nm + "\"</color>\n" : "";
            return title + CosmosWeather.HoverLine(_nview) + "\n" +
                   "[<color=yellow><b>Shift + $KEY_Use</b></color>] " + (nm.Length > 0 ? "rename" : "name") + " this place" +
                   (floor ? "\n" + floor.HoverLine() : "");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use is ignored and reports false.
            if (hold) return false;
            DomeFloor floor = GetComponent<DomeFloor>();
            // Ctrl is checked before alt, so Ctrl + Shift on a dome with a floor toggles the
            // floor. Without a floor, Ctrl is ignored and the alt or panel branch runs.
            if (floor && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
                return floor.Toggle(user);
            if (alt)
            {
                return PlaceNames.Request(_nview, transform.position);
            }
            return WeatherPanel.Open(_nview, transform.position, "Dome");
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
