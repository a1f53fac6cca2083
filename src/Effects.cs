using System.Collections.Generic;
using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    // The beam's height multiplier, kept on the piece's ZDO and held between Min and Max.
    // It is applied to the rising column and to every part of the piece that takes a
    // beam height.
    public sealed class BeamHeight : MonoBehaviour
    {
        public const string Key = "renreren_beam_h";
        public const float Min = 0.25f;
        public const float Max = 4f;

        public Transform Column;          // the rising cylinder, if it is kept outside the piece
        public string Label = "height";   // for the confirmation line

        private ZNetView _nview;
        private float _applied = -1f;
        private float _next;

        private void Start()
        {
            // Only the emission shape follows the column's scale, so the particles
            // themselves are not stretched with it.
            if (Column)
            {
                var systems = Column.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < systems.Length; i++)
                {
                    var main = systems[i].main;
                    main.scalingMode = ParticleSystemScalingMode.Shape;
                }
            }
            Apply(Current());
        }

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            float h = Current();
            if (!Mathf.Approximately(h, _applied)) Apply(h);
        }

        public float Current()
        {
            if (!_nview) _nview = GetComponent<ZNetView>();
            if (!_nview || !_nview.IsValid()) return 1f;
            return Mathf.Clamp(_nview.GetZDO().GetFloat(Key, 1f), Min, Max);
        }

        // Multiplies the height by the factor, kept between the two limits, claiming
        // the piece first if this client does not own it.
        public float Step(float factor)
        {
            if (!_nview) _nview = GetComponent<ZNetView>();
            if (!_nview || !_nview.IsValid()) return 1f;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();
            float h = Mathf.Clamp(Current() * factor, Min, Max);
            _nview.GetZDO().Set(Key, h);
            Apply(h);               // the hit the player just made should land at once
            return h;
        }

        private void Apply(float h)
        {
            _applied = h;
            // The rising column is stretched upwards only.
            if (Column) Column.localScale = new Vector3(1f, h, 1f);

            // And every part of the piece that answers for its own beam height.
            var all = GetComponents<MonoBehaviour>();
            for (int i = 0; i < all.Length; i++)
                if (all[i] is IBeamHeight b) b.SetBeamHeight(h);
        }
    }

    // Tints the panorama dome by the time of day: white in daylight, the environment's night
    // ambience after dark, and a warm sun glow around dawn and dusk. A value on the piece can
    // pin it to noon, dusk or midnight.
    public sealed class PanoramaTime : MonoBehaviour
    {
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        public Renderer Target;
        public ParticleSystem Stars;    // the dome's own stars, quietened while the sky is bright
        public float StarRate = 16f;

        private MaterialPropertyBlock _mpb;
        private float _next;

        private static Color Norm(Color c, float to)
        {
            float m = Mathf.Max(0.01f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
            return new Color(c.r / m * to, c.g / m * to, c.b / m * to, 1f);
        }

        private void Update()
        {
            if (Time.time < _next || !Target || !EnvMan.instance) return;
            _next = Time.time + 0.5f;

            float t = EnvMan.instance.GetDayFraction();
            var nv = GetComponentInParent<ZNetView>();
            int forced = nv && nv.IsValid() ? nv.GetZDO().GetInt("renreren_light", 0) : 0;
            if (forced == 1) t = 0.5f;
            else if (forced == 2) t = 0.73f;        // dusk
            else if (forced == 3) t = 0f;           // midnight

            // full daylight from 0.3 to 0.7, ramping over a tenth of the day at each end
            float day = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.2f, 0.3f, t)) *
                        (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7f, 0.8f, t)));
            float night = Mathf.Exp(-Mathf.Pow((t - 0.27f) / 0.045f, 2f)) +
                          Mathf.Exp(-Mathf.Pow((t - 0.73f) / 0.045f, 2f));

            EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
            Color ambNight = env != null ? Norm(env.m_ambColorNight, 0.3f) : new Color(0.2f, 0.24f, 0.4f);
            Color sun = env != null ? Norm(t < 0.5f ? env.m_sunColorMorning : env.m_sunColorEvening, 1f)
                                    : new Color(1f, 0.7f, 0.45f);

            Color dome = Color.Lerp(ambNight, Color.white, day);
            dome = Color.Lerp(dome, sun, Mathf.Clamp01(night) * 0.5f);

            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            Target.GetPropertyBlock(_mpb);
            _mpb.SetColor(EmissionId, dome);
            Target.SetPropertyBlock(_mpb);

            // the stars thin out into the day and are back for the night sky
            if (Stars)
            {
                var em = Stars.emission;
                em.rateOverTime = StarRate * (1f - day);
            }
        }
    }

    // Swaps which wrap goes on the dome, once its material is ready.
    public sealed class PanoramaSkin : MonoBehaviour
    {
        public int Scene;           // see CosmosAssets.PanoramaMaterial
        public Renderer Target;     // the dome renderer that gets the wrap

        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;
            var mat = CosmosAssets.PanoramaMaterial(Scene);
            if (mat && Target) { Target.sharedMaterial = mat; enabled = false; }
        }
    }

    // Clears the grass under a dome and, when it stands on the ground and was placed by its
    // creator nearby (or after a move or resize), levels the terrain to its floor. It works
    // through the terrain compiler's own fields, keeps a snapshot of the vertices it changes,
    // and puts them back when the dome is removed, moved or resized.
    public sealed class DomeGrassClear : MonoBehaviour, IRemoved
    {
        private const string Done = "renreren_dome_ground";
        private const string Relevel = "renreren_dome_relevel";
        // The terrain vertices as they were before the first pass.
        private const string Snapshot = "renreren_dome_terrain";

        private const float Margin = 3f;    // past the pieces, so every tile the dome touches is done

        public bool Panorama;
        public float MarbleRadius;      // the grass clear's reach when ClearGrass is off
        public float Radius = 4f;
        public bool Roofed = true;
        public bool ClearGrass = true;  // false clears grass only within MarbleRadius
        // The dome's own radius, a little inside its nominal one.
        internal float DomeRadius => Radius - 0.3f;
        // True while the piece is a networked instance.
        internal bool IsReal => _nview && _nview.IsValid();
        internal static readonly List<DomeGrassClear> Loaded = new List<DomeGrassClear>();
        // When false, domes only clear grass and leave the ground height alone.
        public static bool LevelGround = true;

        private bool FullFloor => _nview && _nview.IsValid() && _nview.GetZDO().GetBool("renreren_dome_marble", false);

        // The terrain compiler's private members, reached by reflection.
        private static readonly System.Reflection.FieldInfo FOps = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_operations");
        private static readonly System.Reflection.FieldInfo FLastPoint = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_lastOpPoint");
        private static readonly System.Reflection.FieldInfo FLastRadius = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_lastOpRadius");
        private static readonly System.Reflection.MethodInfo Init = HarmonyLib.AccessTools.Method(typeof(TerrainComp), "Initialize");
        private static readonly System.Reflection.MethodInfo SaveComp = HarmonyLib.AccessTools.Method(typeof(TerrainComp), "Save");
        private static readonly System.Reflection.FieldInfo Initialized = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_initialized");
        private static readonly System.Reflection.FieldInfo CompView = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_nview");
        private static readonly System.Reflection.FieldInfo FWidth = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_width");
        private static readonly System.Reflection.FieldInfo FHmap = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_hmap");
        private static readonly System.Reflection.FieldInfo FModH = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly System.Reflection.FieldInfo FLevel = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly System.Reflection.FieldInfo FSmooth = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        private static readonly System.Reflection.FieldInfo FModP = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly System.Reflection.FieldInfo FPaint = HarmonyLib.AccessTools.Field(typeof(TerrainComp), "m_paintMask");

        private ZNetView _nview;
        private int _tries;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Loaded.Add(this);
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
        }

        private void Start()
        {
            _nview = GetComponent<ZNetView>();
            if (_nview && _nview.IsValid())
                InvokeRepeating(nameof(TryClear), 1f, 2f);
        }

        // The tile's terrain compiler, initialised and owned by this client.
        private static TerrainComp Prepare(Heightmap map)
        {
            var comp = map.GetAndCreateTerrainCompiler();
            if (!comp) return null;
            if (Initialized != null && !(bool)Initialized.GetValue(comp)) Init?.Invoke(comp, null);
            var owner = CompView?.GetValue(comp) as ZNetView;
            if (owner != null && owner.IsValid() && !owner.IsOwner()) owner.ClaimOwnership();
            return comp;
        }

        private void TryClear()
        {
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || _nview.GetZDO().GetBool(Done))
            { CancelInvoke(nameof(TryClear)); return; }

            // If the compiler's internals ever stop being where expected, quietly do nothing
            // rather than error every piece's frame.
            if (++_tries > 15 || SaveComp == null || FLevel == null)
            { CancelInvoke(nameof(TryClear)); return; }

            var maps = new List<Heightmap>();
            Heightmap.FindHeightmap(transform.position, Radius + Margin, maps);
            if (maps.Count == 0) return;

            // Every nearby tile has to be ready before anything is written, so the pass is
            // done once; only then does the done flag lock it. The ground is levelled for a
            // nearby creator, or once after a move or resize.
            var player = Player.m_localPlayer;
            var self = GetComponent<Piece>();
            // The terrain height under the dome's centre.
            float ground = ZoneSystem.instance ? ZoneSystem.instance.GetGroundHeight(transform.position) : transform.position.y;
            bool creator = self && self.IsCreator();
            bool nearby = player && ((player.InPlaceMode() || Vector3.Distance(player.transform.position, transform.position) < Radius + 30f));
            // Levelling only happens where the dome's own floor is already where the terrain is.
            bool onGround = Mathf.Abs(ground - transform.position.y) < 1.5f;
            bool levelNow = LevelGround && onGround && (_nview.GetZDO().GetBool(Relevel) || (creator && nearby));
            if (LevelGround && !levelNow)
                Debug.Log($"[AlviLin] dome not levelled: creator={creator} nearby={nearby} onGround={onGround} (ground {ground:0.00}, dome {transform.position.y:0.00})");

            try
            {
            var comps = new List<TerrainComp>();
            foreach (var map in maps)
            {
                var comp = Prepare(map);
                var owner = comp ? CompView?.GetValue(comp) as ZNetView : null;
                if (!comp || Initialized == null || !(bool)Initialized.GetValue(comp)
                    || owner == null || !owner.IsValid())
                {
                    Debug.Log($"[AlviLin] dome ground: waiting for the terrain tile at {map.transform.position} (try {_tries})");
                    return;
                }
                comps.Add(comp);
            }

            // Record what was beneath the dome before the first clear moves it
            _nview.GetZDO().Set(Snapshot, Capture(comps));
            Shape(comps, levelNow);
            _nview.GetZDO().Set(Done, true);
            _nview.GetZDO().Set(Relevel, false);

            Debug.Log($"[AlviLin] dome {(levelNow ? "levelled ground and " : "")}cleared grass over {comps.Count} heightmap(s), radius {Radius:0.0} m");
            }
            catch (System.Exception e) { Debug.LogWarning("[AlviLin] dome ground preparation failed: " + e); }

            CancelInvoke(nameof(TryClear));
        }

        // Levels the vertices to the dome's floor, fully inside the dome and fading out over
        // the margin, and wipes the grass paint within the grass radius.
        private void Shape(List<TerrainComp> comps, bool level)
        {
            float floor = transform.position.y - 0.15f;
            float inner = DomeRadius + 0.6f;
            float outer = Radius + Margin;
            // Grass goes over the whole dome, or only within MarbleRadius where it is kept.
            float grassR = ClearGrass || FullFloor ? Radius : MarbleRadius;
            Vector3 center = transform.position;
            int lvl = 0, paint = 0;

            foreach (var comp in comps)
            {
                var map = (Heightmap)FHmap.GetValue(comp);
                int width = (int)FWidth.GetValue(comp);
                var modH = (bool[])FModH.GetValue(comp);
                var lvlA = (float[])FLevel.GetValue(comp);
                var smooA = (float[])FSmooth.GetValue(comp);
                var modP = (bool[])FModP.GetValue(comp);
                var paintM = (UnityEngine.Color[])FPaint.GetValue(comp);
                float baseY = comp.transform.position.y;
                // The floor, in the compiler's own height space.
                float pull = floor - baseY;

                for (int z = 0; z <= width; z++)
                    for (int x = 0; x <= width; x++)
                    {
                        Vector3 p = map.transform.position + new Vector3((x - width / 2) * map.m_scale, 0f, (z - width / 2) * map.m_scale);
                        float d = new Vector2(p.x - center.x, p.z - center.z).magnitude;
                        int i = z * (width + 1) + x;
                        if (d > outer || i >= lvlA.Length) continue;

                        if (level)
                        {
                            float w = d <= inner ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (d - inner) / (outer - inner));
                            if (w > 0.001f)
                            {
                                float tw = map.GetHeight(x, z);
                                lvlA[i] += smooA[i] + w * (pull - tw);
                                smooA[i] = 0f;
                                modH[i] = true;
                                lvl++;
                            }
                        }

                        if (d <= grassR && i < modP.Length && i < paintM.Length)
                        {
                            paintM[i] = new UnityEngine.Color(1f, 0f, 0f, 0f);
                            modP[i] = true;
                            paint++;
                        }
                    }

                Commit(comp);
            }

            if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(center, outer);
            Debug.Log($"[AlviLin] dome ground: {lvl} height and {paint} grass vertices written");
        }

        private static void Commit(TerrainComp comp)
        {
            var owner = CompView?.GetValue(comp) as ZNetView;
            if (owner != null && owner.IsValid() && !owner.IsOwner()) owner.ClaimOwnership();
            if (FOps != null) FOps.SetValue(comp, (int)FOps.GetValue(comp) + 1);
            if (FLastPoint != null) FLastPoint.SetValue(comp, Vector3.zero);
            if (FLastRadius != null) FLastRadius.SetValue(comp, 0f);
            SaveComp.Invoke(comp, new object[] { false });
            // Rebuild the tile from the new data.
            ((Heightmap)FHmap.GetValue(comp)).Poke(0, false);
        }

        // Everything the pass will change, within the dome and its margin.
        private byte[] Capture(List<TerrainComp> comps)
        {
            var pkg = new ZPackage();
            // Every vertex within the dome and its margin.
            float span = Radius + Margin;
            pkg.Write(comps.Count);
            foreach (var comp in comps)
            {
                var map = (Heightmap)FHmap.GetValue(comp);
                int width = (int)FWidth.GetValue(comp);
                var modH = (bool[])FModH.GetValue(comp);
                var lvlA = (float[])FLevel.GetValue(comp);
                var smooA = (float[])FSmooth.GetValue(comp);
                var modP = (bool[])FModP.GetValue(comp);
                var paintM = (UnityEngine.Color[])FPaint.GetValue(comp);
                pkg.Write(map.transform.position);

                var cells = new List<int>();
                for (int z = 0; z <= width; z++)
                    for (int x = 0; x <= width; x++)
                    {
                        Vector3 p = map.transform.position + new Vector3((x - width / 2) * map.m_scale, 0f, (z - width / 2) * map.m_scale);
                        var d = new Vector2(p.x - transform.position.x, p.z - transform.position.z);
                        int i = z * (width + 1) + x;
                        if (d.sqrMagnitude <= span * span && i < lvlA.Length) cells.Add(i);
                    }

                pkg.Write(cells.Count);
                foreach (int i in cells)
                {
                    pkg.Write(i);
                    pkg.Write(modH[i]); pkg.Write(lvlA[i]); pkg.Write(smooA[i]);
                    bool pm = i < modP.Length && i < paintM.Length;
                    pkg.Write(pm && modP[i]);
                    var c = pm ? paintM[i] : UnityEngine.Color.clear;
                    pkg.Write(c.r); pkg.Write(c.g); pkg.Write(c.b); pkg.Write(c.a);
                }
            }
            return pkg.GetArray();
        }

        public void OnRemoved()
        {
            if (_nview && _nview.IsValid())
                LayerFit.RemoveWith(_nview.GetZDO().m_uid, transform.position, DomeRadius);
            RestoreGround();
        }

        // A resize or move puts the old ground back and runs the pass again, levelling
        // once the tiles are ready.
        internal void BeginResize()
        {
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            RestoreGround();
            _nview.GetZDO().Set(Done, false);
            _nview.GetZDO().Set(Relevel, true);
            _tries = 0;
            CancelInvoke(nameof(TryClear));
            InvokeRepeating(nameof(TryClear), 0.2f, 2f);
        }

        internal void BeginMove(Vector3 oldPos)
        {
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            RestoreGround(oldPos);
            _nview.GetZDO().Set(Done, false);
            _nview.GetZDO().Set(Relevel, true);
            _tries = 0;
            CancelInvoke(nameof(TryClear));
            InvokeRepeating(nameof(TryClear), 0.2f, 2f);
        }

        // False while a tile recorded in the snapshot has not loaded yet.
        internal bool SnapshotLoaded()
        {
            var bytes = _nview && _nview.IsValid() ? _nview.GetZDO().GetByteArray(Snapshot) : null;
            if (bytes == null || bytes.Length == 0) return true;
            try
            {
                var pkg = new ZPackage(bytes);
                int maps = pkg.ReadInt();
                for (int m = 0; m < maps; m++)
                {
                    if (!Heightmap.FindHeightmap(pkg.ReadVector3()))
                        return false;
                    int count = pkg.ReadInt();
                    for (int i = 0; i < count; i++)
                    {
                        pkg.ReadInt(); pkg.ReadBool(); pkg.ReadSingle(); pkg.ReadSingle();
                        pkg.ReadBool(); pkg.ReadSingle(); pkg.ReadSingle(); pkg.ReadSingle(); pkg.ReadSingle();
                    }
                }
            }
            catch (System.Exception) { return true; }
            return true;
        }

        // grassAt names the place the grass is reset over: the dome's old spot after a move.
        private void RestoreGround(Vector3? grassAt = null)
        {
            try
            {
                var bytes = _nview && _nview.IsValid() ? _nview.GetZDO().GetByteArray(Snapshot) : null;
                if (bytes == null || bytes.Length == 0) return;
                var pkg = new ZPackage(bytes);
                int maps = pkg.ReadInt();
                for (int m = 0; m < maps; m++)
                {
                    Vector3 tile = pkg.ReadVector3();
                    int count = pkg.ReadInt();
                    var map = Heightmap.FindHeightmap(tile);
                    var comp = map ? Prepare(map) : null;

                    var modH = comp ? (bool[])FModH.GetValue(comp) : null;
                    var lvlA = comp ? (float[])FLevel.GetValue(comp) : null;
                    var smooA = comp ? (float[])FSmooth.GetValue(comp) : null;
                    var modP = comp ? (bool[])FModP.GetValue(comp) : null;
                    var paintM = comp ? (UnityEngine.Color[])FPaint.GetValue(comp) : null;

                    for (int i = 0; i < count; i++)
                    {
                        int idx = pkg.ReadInt();
                        bool mh = pkg.ReadBool(); float lv = pkg.ReadSingle(), sm = pkg.ReadSingle();
                        bool mp = pkg.ReadBool();
                        var pm = new UnityEngine.Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                        if (!comp || idx >= lvlA.Length) continue;
                        modH[idx] = mh; lvlA[idx] = lv; smooA[idx] = sm;
                        if (idx < modP.Length && idx < paintM.Length) { modP[idx] = mp; paintM[idx] = pm; }
                    }
                    if (comp) Commit(comp);
                }
                if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(grassAt ?? transform.position, Radius + Margin);
                Debug.Log("[AlviLin] dome ground restored" + (grassAt.HasValue ? " at its old spot" : ""));
            }
            catch (System.Exception e) { Debug.LogWarning("[AlviLin] dome ground restore failed: " + e); }
        }
    }

    // Rings of light that swell out from a point, each pulsing once before it fades away.
    // Every ring's phase is offset by its own index, so they flow one behind the next
    // rather than all starting together.
    //
    // Phases come from the shared CosmosTime clock, so every placed piece's rings stay in step.
    public sealed class RadiateRings : MonoBehaviour, IBoothPrepare
    {
        private static readonly int TintId = Shader.PropertyToID("_TintColor");

        public Transform[] Rings = new Transform[0];
        public Renderer[] Renderers = new Renderer[0];   // the stock additive material, one per ring
        public float MaxRadius = 5f;                     // how wide a ring gets before it has faded
        public float Period = 3.6f;                      // seconds for one ring to complete
        public float Alpha = 0.45f;
        public Color Color = Color.white;

        private MaterialPropertyBlock _mpb;

        private void Update()
        {
            Apply();
        }

        // Sets the rings before the first frame.
        public void Prepare()
        {
            Apply();
        }

        private void Apply()
        {
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            double t = CosmosTime.Now;
            for (int i = 0; i < Rings.Length; i++)
            {
                if (!Rings[i]) continue;
                float phase = Mathf.Repeat((float)(t % (Period * 1000d) / Period) + (float)i / Rings.Length, 1f);

                float s = Mathf.Lerp(0.3f, MaxRadius, 1f - (1f - phase) * (1f - phase));
                Rings[i].localScale = new Vector3(s, 1f, s);

                float a = Alpha * Mathf.SmoothStep(0f, 1f, phase / 0.15f) * (1f - phase);
                var ren = i < Renderers.Length ? Renderers[i] : null;
                if (ren)
                {
                    // All the rings share the one material, so this is given to each
                    // renderer's own block in turn rather than assigned as sharedMaterial,
                    // which would recolour all of them at once.
                    ren.GetPropertyBlock(_mpb);
                    _mpb.SetColor(TintId, new Color(Color.r * 0.5f, Color.g * 0.5f, Color.b * 0.5f, a));
                    ren.SetPropertyBlock(_mpb);
                }
            }
        }
    }

    // Keeps pieces riding on the beam at their built height times the beam multiplier.
    public sealed class BeamTop : MonoBehaviour, IBeamHeight
    {
        public Transform[] Targets = new Transform[0];
        public float[] BaseY = new float[0];     // at the height the pieces were built

        public void Add(Transform t, float baseY)
        {
            System.Array.Resize(ref Targets, Targets.Length + 1);
            System.Array.Resize(ref BaseY, BaseY.Length + 1);
            Targets[Targets.Length - 1] = t;
            BaseY[BaseY.Length - 1] = baseY;
        }

        public void SetBeamHeight(float multiplier)
        {
            for (int i = 0; i < Targets.Length; i++)
                if (Targets[i])
                {
                    var p = Targets[i].localPosition;
                    Targets[i].localPosition = new Vector3(p.x, BaseY[i] * multiplier, p.z);
                }
        }
    }

    // Higher jumps and no fall damage while active.
    public sealed class SE_Launch : StatusEffect
    {
        public static float JumpBoost = 2.2f;

        public override void ModifyJump(Vector3 baseJump, ref Vector3 jump)
        {
            jump.y *= JumpBoost;
        }

        public override void ModifyFallDamage(float baseDamage, ref float damage)
        {
            damage = 0f;
        }
    }
}
