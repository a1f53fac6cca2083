// The start: plays the game's part for the mod and no more. Boots the stand-in world, loads CosmosPlugin through
// the BepInEx replacement (the current directory is the game folder), raises the vanilla-prefabs moment, spawns
// the player with the hammer, then runs frames on typed commands (standard input, or a file given as argument).
// Flags: --headless (dedicated server), --vanilla-server (client of a server without the mod). `help` lists commands.
// `reload` does what the game's script reloader does: the plugin's unload, then a fresh copy of the mod's assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

var inv = CultureInfo.InvariantCulture;
bool headless = args.Contains("--headless"), vanilla = args.Contains("--vanilla-server");
string file = args.FirstOrDefault(a => !a.StartsWith("--"));
TextReader input = file != null ? new StreamReader(file) : System.Console.In;

// As in the game: the loader starts the plugin first; entering the world brings up ZNetScene and ObjectDB,
// whose PrefabsReady is Jotunn's OnVanillaPrefabsAvailable (CosmosPieces.Register).
EngineLoop.Headless = headless;
Assembly mod = Assembly.Load("AlviLin");
BaseUnityPlugin plugin = Chainloader.Load(mod, Directory.GetCurrentDirectory());
World.Boot(headless, vanilla);
Player player = World.SpawnPlayer(Vector3.zero);
PieceTable hammer = player.GetRightItem()?.m_shared.m_buildPieces;
Frames(2);
int seenMessages = 0;

const string Help = "commands: select <prefab> | pieces [filter] | tabs | aim <x> [<y>] <z> | aim <prefab> | place [<x> [<y>] <z>] | remove\n"
    + "  key [shift+][ctrl+][alt+]<key> | hold <keys> <seconds> | e (interact) | type <text> | frames <n> | wait <seconds>\n"
    + "  mouse <dx> <dy> [<wheel> [<keys>]] | ui (buttons and toggles on screen) | click <label>\n"
    + "  look | messages | status | reload | quit";
Say(Help);
bool typed = file == null && !System.Console.IsInputRedirected;
for (string line; (line = Prompt()) != null;)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith("#")) continue;
    if (!typed) Say("> " + line);
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string rest = line.Substring(w[0].Length).Trim();
    switch (w[0].ToLowerInvariant())
    {
        case "quit": case "exit": Shutdown(); return;
        case "help": Say(Help); break;
        case "select":
            Say(World.SelectPiece(rest) ? "selected " + rest : "the hammer offers no " + rest);
            Frames(1); break;
        case "pieces":
            foreach (var p in Hammer().Where(p => p.name.Contains(rest)))
                Say($"  {p.name}  \"{p.m_name}\"  [{Tab(p)}]{(p.m_enabled ? "" : " (off)")}");
            break;
        case "tabs":
            foreach (var g in Hammer().GroupBy(Tab))
                Say($"  {g.Key}: {g.Count()}");
            break;
        case "aim":
            if (w.Length >= 3) World.Aim(Vec(w, 1));
            else if (Find(rest) is GameObject target) World.Aim(Centre(target));
            else { Say("nothing placed is called " + rest); break; }
            Frames(1); Look(); break;
        case "place":
        {
            if (w.Length >= 3) World.Aim(Vec(w, 1));
            var before = Placed();
            Click(0);
            var added = Placed().Except(before).ToList();
            if (added.Count == 0) Say("nothing placed");
            foreach (var go in added) Say($"placed {go.name} at {V(go.transform.position)}");
            Messages(); break;
        }
        case "remove":
        {
            var before = Placed();
            Click(2);
            var gone = before.Where(go => !go).Count();
            Say(gone > 0 ? $"removed {gone} piece(s)" : "nothing removed");
            Messages(); break;
        }
        case "key": Press(Keys(w[1]), 1); Messages(); break;
        case "hold": Press(Keys(w[1]), Seconds(w.Length > 2 ? w[2] : "1")); Messages(); break;
        case "e": case "interact": Press(Keys(w.Length > 1 ? w[1] + "+e" : "e"), 1); Messages(); break;
        case "type": World.TypeText(rest); Frames(1); Messages(); break;
        case "frames": Frames(int.Parse(w[1], inv)); Messages(); break;
        case "wait": Frames(Seconds(w[1])); Messages(); break;
        case "mouse":
            ZInput.SetMouseForNextFrame(new Vector2(float.Parse(w[1], inv), float.Parse(w[2], inv)), w.Length > 3 ? float.Parse(w[3], inv) : 0f);
            Press(w.Length > 4 ? Keys(w[4]) : new KeyCode[0], 1); Messages(); break;
        case "ui":
        {
            var all = Widgets();
            if (all.Count == 0) Say("no buttons or toggles on screen");
            foreach (var row in all.GroupBy(x => Mathf.Round(At(x.widget.transform).y)))
                Say("  " + string.Join("  |  ", row.Select(x => x.label)));
            break;
        }
        case "click":
        {
            var all = Widgets();
            var hit = all.Where(x => x.label.Equals(rest, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hit.Count == 0) hit = all.Where(x => x.label.Contains(rest, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hit.Count != 1)
            {
                Say(hit.Count == 0 ? "no button or toggle on screen reads " + rest : "which one? " + string.Join("  |  ", hit.Select(x => x.label)));
                break;
            }
            Say("clicked " + hit[0].label);
            if (hit[0].widget is Toggle toggle) toggle.isOn = !toggle.isOn;
            else if (hit[0].widget is Button button) button.onClick.Invoke();
            Frames(1); Messages(); break;
        }
        case "reload":
            Object.DestroyImmediate(plugin.gameObject);
            plugin = Chainloader.Load(Assembly.Load(File.ReadAllBytes(mod.Location)), Directory.GetCurrentDirectory());
            Frames(1); Messages(); break;
        case "look": Look(); break;
        case "messages": Messages(all: true); break;
        case "status":
            foreach (var se in player.GetSEMan().GetStatusEffects())
                Say($"  {se.name} \"{se.m_name}\" ttl {se.m_ttl:0.##}");
            Say($"  player at {V(player.transform.position)}");
            if (EnvMan.instance is EnvMan env)
            {
                Vector3 wind = env.GetWindDir();
                Say(string.Format(inv, "  weather {0}  wind yaw {1:0.#} intensity {2:0.##}{3}", env.GetCurrentEnvironment()?.m_name,
                    Mathf.Atan2(wind.x, wind.z) * Mathf.Rad2Deg, env.GetWindIntensity(), env.m_debugWind ? " (held)" : ""));
            }
            if (GameCamera.instance is GameCamera gc)
            {
                Vector3 f = gc.transform.forward;
                Say(string.Format(inv, "  camera at {0}  yaw {1:0.#} pitch {2:0.#}  fov {3:0.#}", V(gc.transform.position),
                    Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, Mathf.Asin(f.y) * Mathf.Rad2Deg, gc.GetComponent<Camera>().fieldOfView));
            }
            break;
        default: Say("unknown command; " + Help); break;
    }
}
Shutdown();

string Prompt()
{
    if (typed) System.Console.Write("> ");
    return input.ReadLine();
}

IEnumerable<Piece> Hammer() => hammer ? hammer.m_pieces.Where(go => go).Select(go => go.GetComponent<Piece>()) : Enumerable.Empty<Piece>();

string Tab(Piece p) => Jotunn.Managers.PieceManager.Instance.CategoryName(p.m_category);

// Leaving the game: the plugin's OnDestroy runs (its unload), then the world goes.
void Shutdown()
{
    Object.DestroyImmediate(plugin.gameObject);
    World.Shutdown();
}

void Frames(int n)
{
    for (int i = 0; i < n; i++) EngineLoop.Step();
}

int Seconds(string s) => Mathf.Max(1, Mathf.RoundToInt(float.Parse(s.TrimEnd('s'), inv) * 60f));

void Click(int button)
{
    Input.SetMouseButton(button, true); Frames(1);
    Input.SetMouseButton(button, false); Frames(1);
}

// Holds the keys for n frames (modifiers first), then lets go.
void Press(KeyCode[] keys, int n)
{
    foreach (var k in keys) Input.SetKey(k, true);
    Frames(n);
    foreach (var k in keys.Reverse()) Input.SetKey(k, false);
    Frames(1);
}

KeyCode[] Keys(string combo) => combo.Split('+').Select(k => k.ToLowerInvariant() switch
{
    "shift" => KeyCode.LeftShift, "ctrl" => KeyCode.LeftControl, "alt" => KeyCode.LeftAlt,
    "[" => KeyCode.LeftBracket, "]" => KeyCode.RightBracket, "\\" => KeyCode.Backslash,
    "esc" => KeyCode.Escape, "lmb" => KeyCode.Mouse0, "rmb" => KeyCode.Mouse1, "mmb" => KeyCode.Mouse2,
    _ => Enum.Parse<KeyCode>(k, true),
}).ToArray();

// x y z, or x z on the ground.
Vector3 Vec(string[] w, int i)
{
    float F(int k) => float.Parse(w[k], inv);
    if (w.Length > i + 2) return new Vector3(F(i), F(i + 1), F(i + 2));
    var p = new Vector3(F(i), 0f, F(i + 1));
    p.y = ZoneSystem.instance.GetGroundHeight(p);
    return p;
}

string V(Vector3 v) => string.Format(inv, "({0:0.###}, {1:0.###}, {2:0.###})", v.x, v.y, v.z);

// The pieces in the world: objects with a ZDO (not prefabs, not the ghost).
List<GameObject> Placed() => Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
    .Where(v => v.IsValid() && v.GetComponent<Piece>()).Select(v => v.gameObject).ToList();

GameObject Find(string name) => Placed().Where(go => go.name.StartsWith(name))
    .OrderBy(go => Vector3.Distance(go.transform.position, player.transform.position)).FirstOrDefault();

// Where to aim at a piece: the middle of its first collider, else its pivot.
Vector3 Centre(GameObject go)
{
    var c = go.GetComponentsInChildren<Collider>().FirstOrDefault(c => c.enabled);
    return c ? c.bounds.center : go.transform.position;
}

// What the camera's ray meets first, as the piece (the object with the ZNetView) it belongs to.
void Look()
{
    Transform cam = GameCamera.instance.transform;
    if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "terrain")))
    { Say("aimed at nothing"); return; }
    var view = hit.collider.GetComponentInParent<ZNetView>();
    Say($"aimed at {(view ? view.name : hit.collider.name)}, hit {V(hit.point)}");
    if (!view) return;
    Transform t = view.transform;
    Vector3 f = t.rotation * Vector3.forward;
    Quaternion q = t.rotation;
    Say(string.Format(inv, "  position {0}  rotation yaw {1:0.#} ({2:0.###}, {3:0.###}, {4:0.###}, {5:0.###})  scale {6}",
        V(t.position), Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, q.x, q.y, q.z, q.w, V(t.localScale)));
    Say("  components: " + string.Join(", ", view.GetComponents<Component>().Select(c => c.GetType().Name)));
    var zdo = view.GetZDO();
    if (zdo != null) foreach (var kv in zdo.Values()) Say($"  zdo {kv.Key} = {kv.Value}");
    foreach (var h in view.GetComponentsInChildren<Hoverable>())
        Say("  hover: " + h.GetHoverText().Replace("\n", "\n         "));
}

// The buttons and toggles on screen (the open windows on the GUI canvas), top to bottom and left to right, each with
// what a player reads on it: a button's text; for a toggle, its box and the text next to it on its right.
List<(string label, Selectable widget)> Widgets()
{
    var front = Jotunn.Managers.GUIManager.CustomGUIFront;
    if (!front) return new List<(string, Selectable)>();
    var texts = front.GetComponentsInChildren<Text>().Where(t => !t.GetComponentInParent<Toggle>()).ToList();
    return front.GetComponentsInChildren<Selectable>()
        .OrderByDescending(s => Mathf.Round(At(s.transform).y)).ThenBy(s => At(s.transform).x)
        .Select(s => (s is Toggle t ? (t.isOn ? "[x] " : "[ ] ") + Beside(t, texts)
            : string.Join(" ", s.GetComponentsInChildren<Text>().Select(x => x.text)), s)).ToList();
}

// The nearest text to the right of the toggle on its row.
string Beside(Toggle t, List<Text> texts)
{
    Vector2 p = At(t.transform);
    float half = ((RectTransform)t.transform).sizeDelta.y * 0.5f;
    return texts.Where(x => Mathf.Abs(At(x.transform).y - p.y) <= half && At(x.transform).x > p.x)
        .OrderBy(x => At(x.transform).x).FirstOrDefault()?.text ?? "";
}

// Where a widget sits on the canvas: its position added up through its parents.
Vector2 At(Transform t)
{
    Vector2 p = Vector2.zero;
    for (; t is RectTransform rt; t = t.parent) p += rt.anchoredPosition;
    return p;
}

void Messages(bool all = false)
{
    var shown = MessageHud.instance ? MessageHud.instance.Shown : new List<string>();
    for (int i = all ? 0 : seenMessages; i < shown.Count; i++) Say("message: " + shown[i]);
    seenMessages = shown.Count;
}

static void Say(string text) => System.Console.WriteLine(text);
