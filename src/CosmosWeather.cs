/*
 * Adds extra game environments by cloning the game's own EnvSetup entries under the "Renreren_"
 * prefix, and forces one of them on EnvMan while the local player stands in a dome or sky region.
 * Each zone keeps its choice in its ZDO: a pinned preset id or a comma-separated rotation, a light
 * mode and an ambience key, all written by the setters after a ward access check and an ownership
 * claim. Tick runs at most every quarter second. It registers the presets once per EnvMan, finds
 * the zone with some slack at its edges, resolves the environment name (building a light or sound
 * variant the first time one is asked for) and forces it, briefly lengthening the transition.
 * Shutdown releases the force, restores the transition, removes every appended environment and
 * resets the static state so the next EnvMan registers afresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    // -------------------------------------------------------------------
    // Weather you can stand inside.  While the player is in a zone, the
    // zone's chosen environment is forced on the game, and released again
    // on the way out.
    // -------------------------------------------------------------------
    internal static class CosmosWeather
    {
        /// <summary>
        /// Indexed by the mode stored under LightKey: HoldLight acts on 1 to 3, and 0 leaves the
        /// clone's light as it is. SetLight clamps to this range, and HoverLine names only modes
        /// above 0.
        /// </summary>
        internal static readonly string[] LightNames = { "Follow the world", "Always day", "Always dusk", "Always night" };

        // A game weather's particles and lights are the weather, and they
        // attach to the player, so they come with it.  A preset keeps them
        // only if none of their parts carries an effect that acts on its
        // own: a lightning strike, a creature, anything that deals damage.
        private static readonly string[] Unsafe = { "Aoe", "Projectile", "Spawn", "ZNetView", "Character", "Humanoid", "Destructible", "EffectArea", "Lightning", "Meteor", "Damage", "Attack", "Ragdoll", "Rigidbody" };
        /// <summary>
        /// Matched case-insensitively against every child transform's name; this check runs before
        /// the component check.
        /// </summary>
        private static readonly string[] UnsafeNames = { "lightning", "thunder", "meteor", "flash" };

        /// <summary>
        /// Tune step for the boss and dungeon presets. It clears the climate flags, keeps only the
        /// particle systems whose whole hierarchy passes Harmless, and drops the environment object
        /// outright if any part of it fails.
        /// </summary>
        private static void Safe(EnvSetup e)
        {
            Dry(e);
            if (e.m_psystems != null)
            {
                List<GameObject> keep = new List<GameObject>();
                foreach (GameObject ps in e.m_psystems)
                {
                    if (ps != null && Harmless(ps, e.m_name)) { keep.Add(ps); }
                }
                // Rebuilding the array leaves no null slots where rejected systems were.
                e.m_psystems = keep.ToArray();
            }
            if (e.m_envObject != null && !Harmless(e.m_envObject, e.m_name)) { e.m_envObject = null; }
        }

        private static bool Harmless(GameObject go, string env)
        {
            // Passing true includes inactive children, so parts that are disabled now are checked
            // as well; the root itself is among the results.
            Transform[] parts = go.GetComponentsInChildren<Transform>(true);
            foreach (Transform part in parts)
            {
                string what = part.name.ToLowerInvariant();
                foreach (string bad in UnsafeNames)
                {
                    if (what.Contains(bad))
                    {
                        Debug.Log("[AlviLin] weather " + env + ": left out " + go.name + " (" + part.name + ")");
                        return false;
                    }
                }
            }
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                // A null entry, as left by a missing script, gets an empty name, which contains
                // none of the words.
                string type = c != null ? c.GetType().Name : "";
                foreach (string bad in Unsafe)
                {
                    if (type.Contains(bad))
                    {
                        Debug.Log("[AlviLin] weather " + env + ": left out " + go.name + " (" + type + ")");
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Each entry holds the id stored in ZDOs and appended to Prefix, the label shown to
        /// players, the candidate source names, and the tune applied to the clone. Find takes the
        /// first environment in the game's list whose name is anywhere in sources, so the game's
        /// order decides between candidates, not the order written here.
        /// </summary>
        private static readonly (string id, string label, string[] sources, Action<EnvSetup> tune)[] Presets =
        {
            // A shelter is calm: no particles and almost no wind.
            ("shelter", "Shelter", new[] { "Clear" }, e => { Dry(e); e.m_psystems = new GameObject[0]; e.m_windMin = 0f; e.m_windMax = 0.1f; }),
            ("night", "Eternal Night", new[] { "Clear" }, e => { Dry(e); e.m_psystems = new GameObject[0]; e.m_alwaysDark = true; }),
            ("snow", "Snow Globe", new[] { "Snow", "Twilight_Snow" }, Dry),
            ("rain", "Gentle Rain", new[] { "LightRain", "Rain" }, Dry),
            ("mist", "Mist", new[] { "Mistlands_clear", "Misty" }, Dry),
            ("ember", "Ember Glow", new[] { "Ashlands_misty", "Ashlands_ashrain", "Ashrain" }, Dry),
            ("aurora", "Aurora Night", new[] { "Twilight_Clear" }, Dry),
            ("polar", "Polar Snow", new[] { "Twilight_Snow" }, Dry),
            ("blizzard", "Blizzard", new[] { "Twilight_SnowStorm", "SnowStorm" }, Dry),
            ("hollow", "Mörkhalla", new[] { "Morkhalla", "TheHollow" }, Dry),
            // The game's own boss and dungeon weathers, with every visual
            // that acts on its own left out.
            ("eikthyr", "Eikthyr's Storm", new[] { "Eikthyr_no_lightning", "Eikthyr" }, Safe),
            ("elder", "The Elder's Gloom", new[] { "GDKing" }, Safe),
            ("bonemass", "Bonemass Miasma", new[] { "Bonemass" }, Safe),
            ("moder", "Moder's Gale", new[] { "Moder" }, Safe),
            ("yagluth", "Yagluth's Ruin", new[] { "GoblinKing" }, Safe),
            ("queen", "The Queen's Hive", new[] { "Queen" }, Safe),
            ("fader", "Fader's Blaze", new[] { "Fader" }, Safe),
            ("dnlair", "Deep North Lair", new[] { "DN_Bossroom" }, Safe),
            ("crypt", "Burial Chamber", new[] { "Crypt", "CryptHildir" }, Safe),
            ("sunken", "Sunken Crypt", new[] { "SunkenCrypt" }, Safe),
            ("cave", "Frost Cave", new[] { "Caves", "CavesHildir" }, Safe),
            ("infested", "Infested Mine", new[] { "InfectedMine" }, Safe),
            ("ghosts", "Haunted", new[] { "Ghosts" }, Safe),
            ("darkwoods", "Dark Woods", new[] { "Darklands_dark" }, Safe)
        };

        /// <summary>
        /// True while Tick's last forced name is non-empty.
        /// </summary>
        internal static bool Forcing => _forced.Length > 0;

        /// <summary>
        /// Clearing m_default keeps a clone of a default environment from being marked default
        /// itself.
        /// </summary>
        private static void Dry(EnvSetup e)
        {
            e.m_isWet = false;
            e.m_isCold = false;
            e.m_isColdAtNight = false;
            e.m_isFreezing = false;
            e.m_isFreezingAtNight = false;
            e.m_default = false;
        }

        /// <summary>
        /// Filled by EnsureRegistered in Presets order. It holds only presets whose source existed
        /// and whose tune did not throw, and Cycle indexes straight into it.
        /// </summary>
        internal static readonly List<(string id, string label)> Available = new List<(string, string)>();

        // The weather's sound is its own choice.  One entry per ambient loop
        // the game has, taken from the game's own environments; the presets
        // and their variants would only repeat them.
        internal static readonly List<(string env, string label)> Ambiences = new List<(string, string)>();

        /// <summary>
        /// Labels for the sound list and for AmbienceName. Caves and CavesHildir share "Frost
        /// cave", and since each label is claimed once, at most one of them is listed.
        /// </summary>
        private static readonly Dictionary<string, string> FriendlyNames = new Dictionary<string, string>
        {
            { "Clear", "Meadows" }, { "Misty", "Misty" }, { "DeepForest Mist", "Black Forest" },
            { "Darklands_dark", "Dark woods" }, { "Heath clear", "Plains" }, { "GDKing", "The Elder" },
            { "Rain", "Rain" }, { "LightRain", "Light rain" }, { "ThunderStorm", "Thunderstorm" },
            { "SwampRain", "Swamp" }, { "Bonemass", "Bonemass" }, { "Snow", "Mountain snow" },
            { "SnowStorm", "Mountain storm" }, { "Moder", "Moder" }, { "Crypt", "Crypt" },
            { "SunkenCrypt", "Sunken crypt" }, { "Ghosts", "Haunted" }, { "Caves", "Frost cave" },
            { "CavesHildir", "Frost cave" }, { "Mistlands_clear", "Mistlands" },
            { "Mistlands_rain", "Mistlands rain" }, { "Mistlands_thunder", "Mistlands storm" },
            { "InfectedMine", "Infested mine" }, { "Queen", "The Queen" },
            { "Ashlands_ashrain", "Ashlands" }, { "Ashlands_storm", "Ashlands storm" },
            { "Ashlands_misty", "Ashlands haze" }, { "Ashlands_SeaStorm", "Ashlands sea" },
            { "Fader", "Fader" }, { "Twilight_Clear", "Deep North calm" },
            { "Twilight_Snow", "Deep North snow" }, { "Twilight_SnowStorm", "Deep North storm" },
            { "Morkhalla", "Mörkhalla" }, { "TheHollow", "The Hollow" }, { "DN_Bossroom", "Deep North lair" }
        };

        /// <summary>
        /// ZDO string with the pinned preset id, where empty means the outside weather. Settle also
        /// rewrites it on every change.
        /// </summary>
        internal const string Key = "renreren_weather";
        // The weather can take turns on its own: more than one stop, in the
        // order written, each holding the same number of minutes.  The turn
        // follows the shared clock, so every copy shows the same stop.
        internal const string RotKey = "renreren_weather_rot";
        /// <summary>
        /// Float minutes per rotation stop. It is stored as given and clamped to 1 to 240 when
        /// read, with a default of 10.
        /// </summary>
        internal const string RotMinKey = "renreren_weather_rot_min";
        /// <summary>
        /// Int light mode, an index into LightNames.
        /// </summary>
        internal const string LightKey = "renreren_light";
        /// <summary>
        /// Empty follows the weather, Outside means silence, and anything else is the name of the
        /// environment whose loop is borrowed.
        /// </summary>
        internal const string AmbKey = "renreren_ambience";
        /// <summary>
        /// In a rotation this token stands for the outside weather; as an ambience key it means
        /// silence.
        /// </summary>
        internal const string Outside = "-";
        /// <summary>
        /// Marks every environment appended here, so registration and Shutdown can find and remove
        /// them and outside tracking can ignore them.
        /// </summary>
        private const string Prefix = "Renreren_";
        /// <summary>
        /// Minimum transition length while a switch fades in.
        /// </summary>
        private const float SoftSeconds = 4f;

        /// <summary>
        /// The EnvMan the presets were appended to; a different instance triggers a fresh
        /// registration.
        /// </summary>
        private static EnvMan _registeredFor;
        /// <summary>
        /// Last name passed to SetForceEnvironment; empty means nothing is forced.
        /// </summary>
        private static string _forced = "";
        /// <summary>
        /// Last world environment seen while nothing was forced. It is the base for variants of
        /// zones with no weather of their own.
        /// </summary>
        private static string _outside = "";
        /// <summary>
        /// Zone last returned by InsideSoft, kept while the player is near its edge.
        /// </summary>
        private static ZNetView _sticky;
        /// <summary>
        /// Game transition duration saved before a soft switch; -1 means nothing is saved.
        /// </summary>
        private static float _savedTransition = -1f;
        /// <summary>
        /// Time.time after which the saved duration is put back.
        /// </summary>
        private static float _restoreTransitionAt;
        /// <summary>
        /// Tick does nothing before this time. Claim resets it to 0, so a change applies on the
        /// next Tick.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Metres of slack that Near adds around a zone.
        /// </summary>
        private const float Edge = 1.5f;

        // Names of the light and sound variants already built for this
        // environment manager.
        private static readonly System.Collections.Generic.HashSet<string> Variants =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Work happens only when the EnvMan instance differs from the last one registered. Earlier
        /// prefixed copies are removed before appending, so registering again does not duplicate
        /// presets. The sound scan runs afterwards and skips prefixed entries, so only the game's
        /// environments supply loops.
        /// </summary>
        private static void EnsureRegistered()
        {
            EnvMan env = EnvMan.instance;
            if (env == null || _registeredFor == env) { return; }
            _registeredFor = env;
            Available.Clear();
            Ambiences.Clear();
            Variants.Clear();
            Debug.Log("[AlviLin] game weathers: " + string.Join(", ", env.m_environments.FindAll(e => e != null && e.m_name != null && !e.m_name.StartsWith(Prefix, StringComparison.Ordinal)).ConvertAll(e => e.m_name)));
            // Drop copies left from an earlier registration
            env.m_environments.RemoveAll(e => e != null && e.m_name != null && e.m_name.StartsWith(Prefix, StringComparison.Ordinal));
            foreach ((string id, string label, string[] sources, Action<EnvSetup> tune) in Presets)
            {
                // Find returns the first match in the game's list order, as described at Presets.
                EnvSetup clone = env.m_environments.Find(e => e != null && Array.IndexOf(sources, e.m_name) >= 0);
                if (clone == null)
                {
                    Debug.Log("[AlviLin] weather '" + label + "' skipped: none of " + string.Join(", ", sources) + " exists");
                    continue;
                }
                try
                {
                    // The tune works on a copy, so the game's own environment stays unchanged.
                    EnvSetup preset = clone.Clone();
                    preset.m_name = Prefix + id;
                    tune(preset);
                    env.AppendEnvironment(preset);
                    Available.Add((id, label));
                }
                catch (Exception e) { Debug.LogWarning("[AlviLin] weather '" + label + "' failed: " + e.Message); }
            }
            Debug.Log("[AlviLin] weather presets: " + Available.Count + " (" + string.Join(", ", Available.ConvertAll(a => a.label)) + ")");

            // One sound per distinct ambient loop and friendly name
            var clips = new System.Collections.Generic.HashSet<AudioClip>();
            var claimed = new System.Collections.Generic.HashSet<string>();
            foreach (EnvSetup e in env.m_environments)
            {
                if (e == null || e.m_name == null || e.m_name.StartsWith(Prefix, StringComparison.Ordinal)) { continue; }
                // HashSet.Add returns false for a clip already taken, so each AudioClip is listed
                // once, from the first environment in the list that uses it.
                if (e.m_ambientLoop == null || !clips.Add(e.m_ambientLoop)) { continue; }
                string label = Friendly(e.m_name);
                // Two environments with different clips but the same label also give one entry,
                // from the first of them.
                if (!claimed.Add(label)) { continue; }
                Ambiences.Add((e.m_name, label));
            }
            // Ordinal sort by label gives the sound menu a fixed order.
            Ambiences.Sort((a, b) => string.CompareOrdinal(a.label, b.label));
            Debug.Log("[AlviLin] weather sounds: " + Ambiences.Count + " (" + string.Join(", ", Ambiences.ConvertAll(a => a.label + " = " + a.env)) + ")");
        }

        /// <summary>
        /// A name in the table maps to its label, e.g. "Mistlands_clear" gives "Mistlands"; any
        /// other name only has its underscores turned into spaces.
        /// </summary>
        private static string Friendly(string env)
        {
            return FriendlyNames.TryGetValue(env, out string label) ? label : env.Replace('_', ' ');
        }

        /// <summary>
        /// A key not found in Ambiences still gets a readable name through Friendly.
        /// </summary>
        internal static string AmbienceName(string key)
        {
            if (string.IsNullOrEmpty(key)) { return "Follow the weather"; }
            if (key == Outside) { return "Silence"; }
            foreach ((string env, string label) in Ambiences)
            {
                if (env == key) { return label; }
            }
            return Friendly(key);
        }

        /// <summary>
        /// Linear scan that returns null for an unknown id and for "", which callers take to mean
        /// the outside weather.
        /// </summary>
        internal static string NameOf(string id)
        {
            foreach ((string candidate, string label) in Available)
            {
                if (candidate == id) { return label; }
            }
            return null;
        }

        internal static string HoverLine(ZNetView v)
        {
            // Registration comes first so that NameOf can find labels.
            EnsureRegistered();
            ZDO zdo = v != null && v.IsValid() ? v.GetZDO() : null;
            string now = zdo != null ? Current(zdo, CosmosTime.Now, out _, out _) : "";
            int light = zdo != null ? zdo.GetInt(LightKey, 0) : 0;
            string turning = zdo != null && Rotation(zdo).Count >= 2 ? " (changing)" : "";
            // Mode 0 and out-of-range values add nothing.
            string extra = light > 0 && light < LightNames.Length
                ? ", " + LightNames[light].ToLowerInvariant()
                : "";
            return "[<color=yellow><b>$KEY_Use</b></color>] weather: "
                + (NameOf(now) ?? "outside's") + turning + extra;
        }

        // The sequence, in order, or nothing when the weather is pinned
        internal static List<string> Rotation(ZDO zdo)
        {
            // Blank tokens are dropped. A token is kept if it is Outside, a registered id, or
            // anything at all while no presets are registered yet. Fewer than two survivors
            // returns an empty list, the same as a pinned weather, e.g. "snow,bogus" with presets
            // loaded leaves only snow and so gives empty.
            List<string> rotation = new List<string>();
            string raw = zdo != null ? zdo.GetString(RotKey, "") : "";
            if (raw.Length == 0) { return rotation; }
            foreach (string part in raw.Split(','))
            {
                string id = part.Trim();
                if (id.Length == 0) { continue; }
                if (id == Outside || NameOf(id) != null || Available.Count == 0) { rotation.Add(id); }
            }
            return rotation.Count >= 2 ? rotation : new List<string>();
        }

        // The minutes each stop of a rotation holds before the next
        internal static float RotationMinutes(ZDO zdo)
        {
            // A missing value gives 10, 0.5 becomes 1 and 500 becomes 240.
            return Mathf.Clamp(zdo != null ? zdo.GetFloat(RotMinKey, 10f) : 10f, 1f, 240f);
        }

        // What is there now, from the rotation and where the clock sits, so
        // it is the same on every copy.  The coverage carried over from the
        // stops before comes with it.
        internal static string Current(ZDO zdo, double now, out double since, out float startCover)
        {
            // In a rotation the stop comes from the clock alone, e.g. 10 minutes per stop (600 s)
            // and now = 1500 give slot 2 and since = 300; with 3 stops that is index 2. Writing
            // ((k % n) + n) % n keeps negative slots in range, e.g. k = -1 with n = 3 gives 2. The
            // starting coverage folds WeatherFx.Coverage over the eight stops before this one,
            // starting from 0, each given a full slot. A pinned weather reads its start time and
            // coverage as written by Settle.
            since = 0; startCover = 0f;
            if (zdo == null) { return ""; }
            List<string> rotation = Rotation(zdo);
            if (rotation.Count >= 2)
            {
                double minutes = RotationMinutes(zdo) * 60.0;
                long slot = (long)Math.Floor(now / minutes);
                int n = rotation.Count;
                float c = 0f;
                for (long k = slot - 8; k < slot; k++)
                {
                    c = WeatherFx.Coverage(Id(rotation[(int)(((k % n) + n) % n)]), minutes, c);
                }
                since = now - slot * minutes;
                startCover = c;
                return Id(rotation[(int)(((slot % n) + n) % n)]);
            }
            since = now - zdo.GetFloat("renreren_weather_t", 0f);
            startCover = zdo.GetFloat("renreren_snow_c", 0f);
            return zdo.GetString(Key, "");
        }

        // The weather a rotation's slot names
        private static string Id(string token) => token == Outside ? "" : token;

        // A fresh stop starts from where the old one had got to, and its
        // schedule is measured from this moment, so the snow fades in
        // instead of jumping into view.
        private static void Settle(ZDO zdo)
        {
            // It must run before the caller changes RotKey or Key, because Current still reads the
            // old setting. It stores the coverage reached so far, restarts the timer and pins Key
            // to what is showing now, so a replaced rotation leaves its current stop behind; Set
            // then overwrites Key.
            string now = Current(zdo, CosmosTime.Now, out double since, out float start);
            zdo.Set("renreren_snow_c", WeatherFx.Coverage(now, since, start));
            zdo.Set("renreren_weather_t", (float)CosmosTime.Now);
            zdo.Set(Key, now);
        }

        private static ZDO Claim(ZNetView v, Vector3 at)
        {
            // Returns null when the view is invalid or the ward check at the given point fails,
            // and then nothing is written.
            if (v == null || !v.IsValid() || !PrivateArea.CheckAccess(at, 0, true, false)) { return null; }
            // Ownership is claimed before the ZDO is written.
            v.ClaimOwnership();
            _next = 0f;
            return v.GetZDO();
        }

        internal static bool Set(ZNetView v, Vector3 at, string id)
        {
            ZDO zdo = Claim(v, at);
            if (zdo == null) { return false; }
            Settle(zdo);
            // Clearing the rotation makes Current read the pinned keys, and a null id is stored as
            // "", the outside weather.
            zdo.Set(RotKey, "");
            zdo.Set(Key, id ?? "");
            return true;
        }

        // A rotation's stops, in the order they should come
        internal static bool SetRotation(ZNetView v, Vector3 at, List<string> ids, float minutes)
        {
            ZDO zdo = Claim(v, at);
            if (zdo == null) { return false; }
            Settle(zdo);
            // With fewer than two ids the rotation is cleared, so the zone keeps the stop Settle
            // just pinned.
            zdo.Set(RotKey, ids.Count >= 2 ? string.Join(",", ids) : "");
            zdo.Set(RotMinKey, minutes);
            return true;
        }

        internal static bool SetLight(ZNetView v, Vector3 at, int mode)
        {
            ZDO zdo = Claim(v, at);
            if (zdo == null) { return false; }
            // Clamped to 0 to 3, the indices of LightNames.
            zdo.Set(LightKey, Mathf.Clamp(mode, 0, LightNames.Length - 1));
            return true;
        }

        internal static bool SetAmbience(ZNetView v, Vector3 at, string key)
        {
            ZDO zdo = Claim(v, at);
            if (zdo == null) { return false; }
            // Stored unchecked; EnvFor falls back to the base loop if the named environment has
            // none.
            zdo.Set(AmbKey, key ?? "");
            return true;
        }

        internal static int LightModeOf(ZDOID zone)
        {
            // Reads straight from ZDOMan by id, so it needs no ZNetView; a none id or a missing
            // ZDO gives 0.
            if (zone.IsNone() || ZDOMan.instance == null) { return 0; }
            ZDO zdo = ZDOMan.instance.GetZDO(zone);
            return zdo == null ? 0 : zdo.GetInt(LightKey, 0);
        }

        // The environment a zone is to show now, built the first time it is
        // asked for when it needs its own light or sound.
        private static string EnvFor(ZNetView v)
        {
            ZDO zdo = v != null && v.IsValid() ? v.GetZDO() : null;
            if (zdo == null) { return ""; }
            // What the zone's weather is now: its own, its rotation, or none
            string id = Current(zdo, CosmosTime.Now, out double since, out float cover);
            // An id that never registered, e.g. a preset whose sources were missing, is treated as
            // the outside weather.
            if (id.Length > 0 && NameOf(id) == null) { id = ""; }
            int light = Mathf.Clamp(zdo.GetInt(LightKey, 0), 0, LightNames.Length - 1);
            string amb = zdo.GetString(AmbKey, "");
            // With the default light and sound no variant is needed: the preset itself, or "" to
            // release the force.
            if (light == 0 && amb.Length == 0)
            {
                return id.Length > 0 ? Prefix + id : "";
            }
            DomeGrassClear dome = v.GetComponent<DomeGrassClear>();
            bool roofed = dome != null && dome.Roofed;
            // A zone with no weather of its own builds its variant on the last world environment
            // seen.
            string baseName = id.Length > 0 ? Prefix + id : _outside;
            if (string.IsNullOrEmpty(baseName)) { return ""; }
            // Variants are keyed by the stop, or by the outside weather and
            // the roof when there is none
            string env = "Renreren_v." + (id.Length > 0 ? id : "out." + baseName + (roofed ? ".r" : ""))
                + "." + light + "." + amb;
            if (Variants.Contains(env)) { return env; } // resolved before, even if something is missing now

            EnvMan mgr = EnvMan.instance;
            EnvSetup b = mgr != null
                ? mgr.m_environments.Find(e => e != null && e.m_name == baseName)
                : null;
            // Without a base there is nothing to copy, so the plain preset or "" is used instead.
            if (b == null) { return id.Length > 0 ? Prefix + id : ""; }
            try
            {
                EnvSetup clone = b.Clone();
                clone.m_name = env;
                clone.m_default = false;
                // Under a roof with no weather of its own, nothing falls
                if (id.Length == 0 && roofed)
                {
                    Dry(clone);
                    clone.m_psystems = new GameObject[0];
                }
                HoldLight(clone, light);
                // A picked sound replaces the base's
                if (amb == Outside)
                {
                    // Silence
                    clone.m_ambientLoop = null;
                }
                else if (amb.Length > 0)
                {
                    // If the named environment is missing or has no loop, the base's loop and
                    // volume stay.
                    EnvSetup loop = mgr.m_environments.Find(e => e != null && e.m_name == amb);
                    if (loop != null && loop.m_ambientLoop != null)
                    {
                        clone.m_ambientLoop = loop.m_ambientLoop;
                        clone.m_ambientVol = loop.m_ambientVol;
                    }
                }
                mgr.AppendEnvironment(clone);
                Variants.Add(env);
                return env;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[AlviLin] weather variant " + env + " failed: " + e.Message);
                // A failed name is still recorded, so the build is not retried on every tick.
                Variants.Add(env);
                return id.Length > 0 ? Prefix + id : "";
            }
        }

        // Pins the light of an environment to one part of the day
        private static void HoldLight(EnvSetup e, int mode)
        {
            // Mode 1 copies the day values into night, morning and evening, and clears
            // m_alwaysDark.
            if (mode == 1)
            {
                e.m_ambColorNight = e.m_ambColorDay;
                e.m_fogColorNight = e.m_fogColorMorning = e.m_fogColorEvening = e.m_fogColorDay;
                e.m_fogColorSunNight = e.m_fogColorSunMorning = e.m_fogColorSunEvening = e.m_fogColorSunDay;
                e.m_fogDensityNight = e.m_fogDensityMorning = e.m_fogDensityEvening = e.m_fogDensityDay;
                e.m_sunColorNight = e.m_sunColorMorning = e.m_sunColorEvening = e.m_sunColorDay;
                e.m_lightIntensityNight = e.m_lightIntensityDay;
                e.m_cloudOpacityNight = e.m_cloudOpacityMorning = e.m_cloudOpacityEvening = e.m_cloudOpacityDay;
                e.m_auroraIntensityNight = e.m_auroraIntensityMorning = e.m_auroraIntensityEvening = e.m_auroraIntensityDay;
                e.m_aoIntensityNight = e.m_aoIntensityMorning = e.m_aoIntensityEvening = e.m_aoIntensityDay;
                e.m_musicNight = e.m_musicMorning = e.m_musicEvening = e.m_musicDay;
                e.m_alwaysDark = false;
                return;
            }
            // Mode 2 uses the evening values for every part of the day. Ambient colour is an even
            // mix of day and night, and light intensity is 45% of the way from day to night, e.g.
            // day 1.0 and night 0.2 give 0.64.
            if (mode == 2)
            {
                e.m_ambColorDay = e.m_ambColorNight = Color.Lerp(e.m_ambColorDay, e.m_ambColorNight, 0.5f);
                e.m_fogColorNight = e.m_fogColorMorning = e.m_fogColorDay = e.m_fogColorEvening;
                e.m_fogColorSunNight = e.m_fogColorSunMorning = e.m_fogColorSunDay = e.m_fogColorSunEvening;
                e.m_fogDensityNight = e.m_fogDensityMorning = e.m_fogDensityDay = e.m_fogDensityEvening;
                e.m_sunColorNight = e.m_sunColorMorning = e.m_sunColorDay = e.m_sunColorEvening;
                e.m_lightIntensityDay = e.m_lightIntensityNight = Mathf.Lerp(e.m_lightIntensityDay, e.m_lightIntensityNight, 0.45f);
                e.m_cloudOpacityNight = e.m_cloudOpacityMorning = e.m_cloudOpacityDay = e.m_cloudOpacityEvening;
                e.m_auroraIntensityNight = e.m_auroraIntensityMorning = e.m_auroraIntensityDay = e.m_auroraIntensityEvening;
                e.m_aoIntensityNight = e.m_aoIntensityMorning = e.m_aoIntensityDay = e.m_aoIntensityEvening;
                e.m_musicNight = e.m_musicMorning = e.m_musicDay = e.m_musicEvening;
                e.m_alwaysDark = false;
                return;
            }
            // Mode 3 copies the night values everywhere but leaves m_alwaysDark as it was, so a
            // preset that is always dark stays dark. Mode 0 and other values change nothing.
            if (mode == 3)
            {
                e.m_ambColorDay = e.m_ambColorNight;
                e.m_fogColorDay = e.m_fogColorMorning = e.m_fogColorEvening = e.m_fogColorNight;
                e.m_fogColorSunDay = e.m_fogColorSunMorning = e.m_fogColorSunEvening = e.m_fogColorSunNight;
                e.m_fogDensityDay = e.m_fogDensityMorning = e.m_fogDensityEvening = e.m_fogDensityNight;
                e.m_sunColorDay = e.m_sunColorMorning = e.m_sunColorEvening = e.m_sunColorNight;
                e.m_lightIntensityDay = e.m_lightIntensityNight;
                e.m_cloudOpacityDay = e.m_cloudOpacityMorning = e.m_cloudOpacityEvening = e.m_cloudOpacityNight;
                e.m_auroraIntensityDay = e.m_auroraIntensityMorning = e.m_auroraIntensityEvening = e.m_auroraIntensityNight;
                e.m_aoIntensityDay = e.m_aoIntensityMorning = e.m_aoIntensityEvening = e.m_aoIntensityNight;
                e.m_musicDay = e.m_musicMorning = e.m_musicEvening = e.m_musicNight;
            }
        }

        // Steps to the next or previous preset, with "outside's" between
        // the last and the first
        internal static bool Cycle(ZNetView v, Humanoid user, bool back, Vector3 at)
        {
            if (v == null || !v.IsValid()) { return false; }
            EnsureRegistered();
            if (!PrivateArea.CheckAccess(at, 0f, true, false)) { return false; }
            // Current also reads a rotation, so cycling starts from the stop now showing; Set then
            // clears the rotation.
            string id = Current(v.GetZDO(), CosmosTime.Now, out _, out _);
            int index = Available.FindIndex(a => a.id == id);
            int count = Available.Count + 1;
            // The index is shifted by one so that slot 0 is outside's. With 3 presets (count 4),
            // outside going forward gives the first preset, the last preset going forward gives -1
            // (outside's), and outside going back gives ((-1 % 4) + 4) % 4 - 1 = 2, the last
            // preset.
            int next = ((index + 1 + (back ? -1 : 1)) % count + count) % count - 1;
            if (!Set(v, at, next < 0 ? "" : Available[next].id)) { return false; }
            user.Message(MessageHud.MessageType.TopLeft, "Weather inside: " + (next < 0 ? "outside's" : Available[next].label), 0, null, false);
            return true;
        }

        internal static void Tick()
        {
            // Throttled to four checks a second; Claim clears _next so an edit applies at once.
            if (Time.time < _next) { return; }
            _next = Time.time + 0.25f;
            EnsureRegistered();
            Player player = Player.m_localPlayer;
            EnvMan env = EnvMan.instance;
            if (env == null) { return; }
            // Remember the world's own weather while nothing is forced
            if (_forced.Length == 0)
            {
                EnvSetup current = env.GetCurrentEnvironment();
                string name = current != null ? current.m_name : null;
                if (!string.IsNullOrEmpty(name) && !name.StartsWith(Prefix, StringComparison.Ordinal)
                    && env.m_environments.Exists(e => e != null && e.m_name == name))
                {
                    _outside = name;
                }
            }
            string want = "";
            if (player != null)
            {
                // With no local player, want stays "" and any force is released.
                want = EnvFor(InsideSoft(player.transform.position));
            }
            if (want != _forced)
            {
                // A soft fade on every switch, then the game's own duration
                if (_savedTransition < 0f) { _savedTransition = env.m_transitionDuration; }
                env.m_transitionDuration = Mathf.Max(_savedTransition, SoftSeconds);
                // The game's duration comes back on a later tick, one second after a fade of at
                // least SoftSeconds.
                _restoreTransitionAt = Time.time + SoftSeconds + 1f;
                env.SetForceEnvironment(want);
                _forced = want;
                // Returning here leaves the restore check for later ticks.
                return;
            }
            if (_savedTransition >= 0f && Time.time >= _restoreTransitionAt)
            {
                env.m_transitionDuration = _savedTransition;
                _savedTransition = -1f;
            }
        }

        // The zone the player is in, holding on to the last one while the
        // player is still near its edge, unless a smaller one takes over
        internal static ZNetView InsideSoft(Vector3 p)
        {
            ZNetView inside = Inside(p);
            // The last zone is kept while the player is near it, unless a smaller one now contains
            // the player. Leaving a dome for a larger region around it therefore keeps the dome
            // until the player passes its edge slack, while stepping into a smaller nested dome
            // switches at once.
            if (_sticky != null && _sticky.IsValid() && inside != _sticky && Near(_sticky, p))
            {
                if (inside == null || AreaOf(inside) >= AreaOf(_sticky))
                {
                    return _sticky;
                }
            }
            _sticky = inside;
            return inside;
        }

        /// <summary>
        /// A zone that is neither a dome nor a region gets MaxValue, so it never counts as smaller.
        /// </summary>
        private static float AreaOf(ZNetView v)
        {
            DomeGrassClear dome = v != null ? v.GetComponent<DomeGrassClear>() : null;
            if (dome != null) { return Mathf.PI * dome.DomeRadius * dome.DomeRadius; }
            SkyRegion region = v != null ? v.GetComponent<SkyRegion>() : null;
            return region != null ? region.Area : float.MaxValue;
        }

        private static bool Near(ZNetView v, Vector3 p)
        {
            DomeGrassClear dome = v.GetComponent<DomeGrassClear>();
            // Dome slack is the radius plus Edge across, and from 3 m below the centre to the top
            // height plus Edge above, which is wider than Inside's own band.
            if (dome != null && dome.IsReal)
            {
                Vector3 c = dome.transform.position;
                float dy = p.y - c.y;
                return new Vector2(p.x - c.x, p.z - c.z).magnitude < dome.DomeRadius + Edge
                    && dy > -3f && dy < 3f + dome.DomeRadius + 0.5f + Edge;
            }
            SkyRegion region = v.GetComponent<SkyRegion>();
            // A region without an outline never counts as near. Its vertical band reaches 3 m plus
            // Edge past its base and its top.
            if (region == null || !region.HasOutline
                || p.y < region.BasePoint.y - 3f - Edge
                || p.y > region.BasePoint.y + region.Height + 3f + Edge)
            {
                return false;
            }
            if (region.Contains(p)) { return true; }
            Vector2 at = new Vector2(p.x, p.z);
            for (int i = 0; i < region.World.Count; i++)
            {
                Vector3 a = region.World[i];
                Vector3 b = region.World[(i + 1) % region.World.Count];
                Vector2 start = new Vector2(a.x, a.z);
                Vector2 side = new Vector2(b.x, b.z) - start;
                // t is the projection onto the side, clamped to the segment, so the nearest point
                // may be a corner. A side with zero length measures from its start.
                float t = side.sqrMagnitude > 1e-06f ? Mathf.Clamp01(Vector2.Dot(at - start, side) / side.sqrMagnitude) : 0f;
                if ((start + side * t - at).sqrMagnitude < Edge * Edge) { return true; }
            }
            return false;
        }

        // The smallest zone containing the point: a dome or a sky region
        internal static ZNetView Inside(Vector3 p)
        {
            // A dome counts only if the point is strictly inside its radius and between 1.5 m
            // below and r + 3.5 m above its centre. The smallest area wins, and the first loaded
            // dome wins a tie.
            ZNetView best = null;
            float bestArea = float.MaxValue;
            foreach (DomeGrassClear dome in DomeGrassClear.Loaded)
            {
                if (dome == null || !dome.IsReal) { continue; }
                Vector3 c = dome.transform.position;
                float r = dome.DomeRadius;
                float dy = p.y - c.y;
                Vector2 flat = new Vector2(p.x - c.x, p.z - c.z);
                float area = Mathf.PI * r * r;
                if (flat.magnitude < r && dy > -1.5f && dy < 3f + r + 0.5f && area < bestArea)
                {
                    bestArea = area;
                    best = dome.GetComponent<ZNetView>();
                }
            }
            SkyRegion region = SkyRegion.Containing(p);
            // A region replaces the best dome only when strictly smaller, so a dome keeps a tie.
            if (region != null && region.Area < bestArea)
            {
                best = region.GetComponent<ZNetView>();
            }
            return best;
        }

        internal static void Shutdown()
        {
            // Hand the game back what it had before
            EnvMan env = EnvMan.instance;
            if (env != null)
            {
                // Releasing the force, restoring the duration and removing the prefixed copies
                // leaves the manager with only its own environments.
                if (_forced.Length > 0) { env.SetForceEnvironment(""); }
                if (_savedTransition >= 0f) { env.m_transitionDuration = _savedTransition; }
                env.m_environments.RemoveAll(e => e != null && e.m_name != null && e.m_name.StartsWith(Prefix, StringComparison.Ordinal));
            }
            _forced = ""; _outside = ""; _sticky = null;

            _savedTransition = -1f;
            // Clearing this makes the next EnsureRegistered rebuild the presets even on the same
            // EnvMan.
            _registeredFor = null;
            Variants.Clear();
        }
    }
}
