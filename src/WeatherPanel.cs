/*
 * Shows one shared weather panel for a target object, built once and then repainted from the
 * target's ZDO on each open and after every click. Each control's callback writes through
 * CosmosWeather with the stored target and position, then calls Paint, which throws away all
 * content and rebuilds it from the new values. Tick is meant to run every frame and hides the
 * panel once the target or player is gone, the player moves out of reach, or E or Esc is pressed.
 * Hide and Recover also lift the input block that Open set, and Shutdown drops the cached objects
 * so the next Open builds afresh.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AlviLin
{
  // Weather panel: one wood panel over the screen with a ticking box per weather, the turn length, the lighting
  // and an ambient sound. E or Esc puts it away, and so does walking out of reach.
  internal static class WeatherPanel
  {
    /// <summary>
    /// Recover finds leftover panels under the front GUI by this name.
    /// </summary>
    const string RootName = "AlviLinWeatherPanel";
    static GameObject _root, _content;
    static ZNetView _target;
    static Vector3 _at;
    static int _openedFrame;

    internal static bool IsOpen => _root && _root.activeSelf;

    /// <summary>
    /// Hides every active object with the panel's name under the front GUI, even one not held in
    /// _root, and lifts the input block once if any were found.
    /// </summary>
    internal static void Recover()
    {
      var front = GUIManager.CustomGUIFront;
      if (!front) { return; }
      bool were = false;
      foreach (Transform child in front.transform)
        if (child && child.name == RootName && child.gameObject.activeSelf)
        {
          child.gameObject.SetActive(false);
          were = true;
        }
      if (were) { Release(); }
    }

    internal static bool Open(ZNetView target, Vector3 at, string kind)
    {
      // Returns false without showing anything when the target, the GUI or a display is missing,
      // or when the player lacks access at the given position.
      if (!target || !target.IsValid() || GUIManager.Instance == null || !GUIManager.CustomGUIFront || GUIManager.IsHeadless()) { return false; }
      if (!PrivateArea.CheckAccess(at, 0f, flash: true)) { return false; }
      if (!_root) { Build(); }
      _target = target;
      _at = at;
      _kind = kind;
      // Tick ignores keys until at least two frames later, so the E press that opened the panel
      // doesn't close it again.
      _openedFrame = Time.frameCount;
      _root.SetActive(true);
      Paint();
      Cursor.lockState = CursorLockMode.None;
      Cursor.visible = true;
      // A failing input block is ignored so the panel still opens and Open still returns true.
      try { GUIManager.BlockInput(true); } catch (Exception) { }
      return true;
    }

    internal static void Hide()
    {
      if (_root && _root.activeSelf)
      {
        _root.SetActive(false);
        Release();
      }
      // The target is cleared even when the panel was already hidden, so no later callback keeps
      // an old reference.
      _target = null;
    }

    static void Release()
    {
      try { GUIManager.BlockInput(false); } catch (Exception) { }
    }

    internal static void Tick()
    {
      if (!IsOpen) { return; }
      Player player = Player.m_localPlayer;
      // The reach is measured from the target itself, not from the position passed to Open.
      bool invalid = !_target || !_target.IsValid() || !player || player.IsDead() || Vector3.Distance(player.transform.position, _target.transform.position) > PanelReach();
      bool close = Time.frameCount > _openedFrame + 1 && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.E));
      if (invalid || close) { Hide(); }
    }

    /// <summary>
    /// Reach is at least 12 units: a dome radius of 10 gives 16, a region area of 400 gives sqrt
    /// 400 + 6 = 26, and an area of 25 gives 11, raised to 12.
    /// </summary>
    static float PanelReach()
    {
      var grass = _target ? _target.GetComponent<DomeGrassClear>() : null;
      if (grass) { return Mathf.Max(12f, grass.DomeRadius + 6f); }
      var region = _target ? _target.GetComponent<SkyRegion>() : null;
      if (!region) { return 12f; }
      return Mathf.Max(12f, Mathf.Sqrt(region.Area) + 6f);
    }

    internal static void Shutdown()
    {
      Hide();
      // Dropping the references makes the next Open call Build again.
      _root = _content = null;
      _target = null;
    }

    static void Build()
    {
      // A 1000 by 680 wood panel centred on screen; all controls go on the content child, so Paint
      // can clear them without touching the panel.
      _root = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, Mid, Mid, Vector2.zero, 1000f, 680f, draggable: false);
      _root.name = RootName;
      _content = new GameObject("Content", typeof(RectTransform));
      _content.transform.SetParent(_root.transform, false);
      var rt = _content.GetComponent<RectTransform>();
      rt.anchorMin = rt.anchorMax = Mid;
      rt.sizeDelta = new Vector2(1000f, 680f);
      rt.anchoredPosition = Vector2.zero;
    }

    static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);
    static string _kind = "";
    /// <summary>
    /// Turn lengths in minutes that the minus and plus buttons step through.
    /// </summary>
    static readonly float[] Minutes = { 5f, 10f, 20f, 30f, 60f };

    static void Paint()
    {
      if (!_content || !_target || !_target.IsValid()) { return; }
      // Every repaint starts from an empty content object, so controls from the previous paint
      // never pile up.
      foreach (Transform child in _content.transform) { UnityEngine.Object.Destroy(child.gameObject); }
      var gui = GUIManager.Instance;
      ZDO z = _target.GetZDO();
      string placeName = PlaceNames.Get(_target);
      Label(placeName.Length > 0 ? _kind + ": \"" + placeName + "\"" : _kind, new Vector2(0f, 300f), 28, gui.ValheimOrange, 700f, bold: true);

      // Weather: a checkbox per weather — outside's and every custom one — ticked boxes take turns.
      List<string> pinned = CosmosWeather.Rotation(z);
      string current = CosmosWeather.Current(z, CosmosTime.Now, out _, out _);
      Label("Weather", new Vector2(-240f, 258f), 22, gui.ValheimOrange, 400f, bold: true);
      // Each entry pairs a token with its shown name; "-" stands for the outside weather.
      var names = new List<(string, string)> { ("-", "Outside's") };
      foreach (var w in CosmosWeather.Available) { names.Add((w.Item1, w.Item2)); }
      // Half rounded up goes in the left column: with 5 entries half is 3, so entries 0 to 2 sit
      // at x -330 and 3 to 4 at x -60, rows at y 222, 191, 160.
      int half = (names.Count + 1) / 2;
      for (int i = 0; i < names.Count; i++)
      {
        string token = names[i].Item1;
        float x = i < half ? -330f : -60f;
        float y = 222f - (i % half) * 31f;
        bool on = pinned.Contains(token);
        Toggle(new Vector2(x - 120f, y), on, delegate(bool v)
        {
          // With nothing ticked yet, the first tick keeps the weather showing right now in the turns.
          List<string> list = CosmosWeather.Rotation(_target.GetZDO());
          if (list.Count == 0)
          {
            string now = CosmosWeather.Current(_target.GetZDO(), CosmosTime.Now, out _, out _);
            list.Add(now.Length == 0 ? "-" : now);
          }
          // Removing before adding keeps the token from appearing twice and puts a newly ticked
          // one at the end of the turns.
          list.Remove(token);
          if (v) { list.Add(token); }
          // The current turn length is kept; only the list of weathers changes.
          CosmosWeather.SetRotation(_target, _at, list, CosmosWeather.RotationMinutes(_target.GetZDO()));
          Paint();
        });
        // The "-" token maps to an empty id, both for Set and when comparing with the current
        // weather.
        string id = token == "-" ? "" : token;
        bool active = id == current;
        Button((active ? "> " : "") + names[i].Item2, new Vector2(x + 20f, y), 230f, 29f, active,
          delegate { CosmosWeather.Set(_target, _at, id); Paint(); });
      }

      // Places the turn-length row under the taller column: with half 3, y is 222 - 93 - 16 = 113.
      float ruleY = 222f - half * 31f - 16f;
      float min = CosmosWeather.RotationMinutes(z);
      Label(pinned.Count >= 2 ? string.Format("Taking turns: {0} weathers, each for", pinned.Count) : "Tick two or more to take turns, each for",
        new Vector2(-300f, ruleY), 16, Color.white, 360f, bold: false);
      Button("-", new Vector2(-75f, ruleY), 36f, 30f, false, delegate { StepMinutes(-1); });
      Label(min.ToString("0") + " min", new Vector2(-15f, ruleY), 18, gui.ValheimOrange, 80f, bold: true);
      Button("+", new Vector2(45f, ruleY), 36f, 30f, false, delegate { StepMinutes(1); });

      // The cosmos in here: lighting and a sound under it.
      int light = Mathf.Clamp(z.GetInt("renreren_light", 0), 0, CosmosWeather.LightNames.Length - 1);
      Label("Light", new Vector2(330f, 258f), 22, gui.ValheimOrange, 300f, bold: true);
      for (int i = 0; i < CosmosWeather.LightNames.Length; i++)
      {
        int mode = i;
        Button(CosmosWeather.LightNames[i], new Vector2(330f, 222f - i * 34f), 250f, 31f, mode == light,
          delegate { CosmosWeather.SetLight(_target, _at, mode); Paint(); });
      }
      string sound = z.GetString("renreren_ambience", "");
      // The two leading entries are the empty value and "-"; a stored sound missing from the list
      // shows as index 0.
      var sounds = new List<string> { "", "-" };
      foreach (var a in CosmosWeather.Ambiences) { sounds.Add(a.Item1); }
      int si = Mathf.Max(0, sounds.IndexOf(sound));
      Label("Sound", new Vector2(330f, 60f), 22, gui.ValheimOrange, 300f, bold: true);
      Button("<", new Vector2(215f, 24f), 40f, 32f, false, delegate { SetSound(sounds, si - 1); });
      Label(CosmosWeather.AmbienceName(sound), new Vector2(330f, 24f), 18, Color.white, 190f, bold: true);
      Button(">", new Vector2(445f, 24f), 40f, 32f, false, delegate { SetSound(sounds, si + 1); });

      Label("Changes apply for everyone, inside only.\nE or Esc closes.", new Vector2(330f, -90f), 15, Color.white, 300f, bold: false);
      Button("Close", new Vector2(330f, -280f), 160f, 40f, false, Hide);
    }

    static void StepMinutes(int dir)
    {
      ZDO z = _target.GetZDO();
      float cur = CosmosWeather.RotationMinutes(z);
      // Picks the first step at or above the current length: 15 minutes gives index 2 (20), so
      // minus sets 10 and plus sets 30; above 60 counts as the last step, and both ends are
      // clamped.
      int i = Array.FindIndex(Minutes, delegate(float m) { return m >= cur - 0.01f; });
      if (i < 0) { i = Minutes.Length - 1; }
      i = Mathf.Clamp(i + dir, 0, Minutes.Length - 1);
      CosmosWeather.SetRotation(_target, _at, CosmosWeather.Rotation(z), Minutes[i]);
      Paint();
    }

    static void SetSound(List<string> sounds, int i)
    {
      int n = sounds.Count;
      // Wraps the index both ways: with 5 sounds, -1 becomes 4 and 5 becomes 0.
      CosmosWeather.SetAmbience(_target, _at, sounds[((i % n) + n) % n]);
      Paint();
    }

    static void Label(string text, Vector2 pos, int size, Color color, float width, bool bold)
    {
      GUIManager gui = GUIManager.Instance;
      var o = gui.CreateText(text, _content.transform, Mid, Mid, pos, bold ? gui.AveriaSerifBold : gui.AveriaSerif, size, color, true, Color.black, width, size * 2.6f, false);
      IgnoreClicks(o);
    }

    static void Button(string text, Vector2 pos, float width, float height, bool selected, UnityAction click)
    {
      var o = GUIManager.Instance.CreateButton(text, _content.transform, Mid, Mid, pos, width, height);
      // The Button component may sit on the created object or on one of its children.
      Button b = o.GetComponent<Button>() ? o.GetComponent<Button>() : o.GetComponentInChildren<Button>(true);
      if (b != null) { b.onClick.AddListener(click); }
      if (selected)
      {
        Color orange = GUIManager.Instance.ValheimOrange;
        // Both legacy Text and TextMeshPro labels are recoloured, since the button may use either.
        foreach (var label in o.GetComponentsInChildren<Text>(true)) { label.color = orange; }
        foreach (var label in o.GetComponentsInChildren<TMPro.TMP_Text>(true)) { label.color = orange; }
      }
    }

    static void Toggle(Vector2 pos, bool on, Action<bool> changed)
    {
      var o = GUIManager.Instance.CreateToggle(_content.transform, 26f, 26f);
      var rt = o.GetComponent<RectTransform>();
      rt.anchorMin = rt.anchorMax = Mid;
      rt.anchoredPosition = pos;
      // As with buttons, the Toggle component may sit on a child; without one the box is shown but
      // reports no changes.
      Toggle t = o.GetComponent<Toggle>() ? o.GetComponent<Toggle>() : o.GetComponentInChildren<Toggle>(true);
      if (t != null)
      {
        t.isOn = on;
        t.onValueChanged.AddListener(delegate(bool v) { changed(v); });
      }
    }

    // Labels let clicks pass through to whatever lies under them.
    static void IgnoreClicks(GameObject root)
    {
      foreach (Graphic g in root.GetComponentsInChildren<Graphic>(true)) { g.raycastTarget = false; }
    }
  }
}
