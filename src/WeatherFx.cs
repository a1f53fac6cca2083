/*
 * Drives the client-side weather look for one dome or canopy object and reports its snow level to
 * other code through SnowAt. Every half second Refresh reads the current preset and a shape
 * version. On a change it clears the old effects, re-reads the bounds through Shape, and rebuilds
 * the particle system, haze band and shell. Each frame Emit places particles by hand inside the
 * outline while the local player is in range, using a per-cell ground cache. Every quarter second
 * Snow eases the cover level from the world-state coverage and builds or removes the snow mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlviLin
{
	/// <summary>
	/// Weather inside one dome or canopy: client-simulated particles kept in the region's XZ bounds, a tinted
	/// haze band along the rim and (canopies) a dome shell, plus a snow cover that builds up and melts with
	/// the world-state coverage. One clamped rate budget per region, one haze mesh.
	/// </summary>
	public sealed class WeatherFx : MonoBehaviour
	{
		/// <summary>
		/// Range is the player distance in metres within which particles are emitted; Cell is the
		/// side, in metres, of a ground-cache cell.
		/// </summary>
		const float Range = 150f, Cell = 2f;

		/// <summary>
		/// Registry of enabled instances that SnowAt scans, kept by OnEnable and OnDisable.
		/// </summary>
		static readonly List<WeatherFx> All = new List<WeatherFx>();
		ZNetView _nview;
		SkyRegion _region;     // canopy
		DomeGrassClear _dome;  // dome
		/// <summary>
		/// Empty means no weather, so no particle system is built and Emit is skipped.
		/// </summary>
		string _preset = "";
		/// <summary>
		/// Starts at -1 so the first Refresh never matches a real version and always builds.
		/// </summary>
		int _shapeVersion = -1;
		float _next;
		/// <summary>
		/// Fractional particles carried from one frame to the next by Emit.
		/// </summary>
		float _budget;

		const float SoftClearSeconds = 12f;  // old particles linger this long after a weather change

		ParticleSystem _ps;
		GameObject _haze;
		Material _hazeMat;
		Mesh _hazeMesh;
		Vector3 _base, _min, _max;
		/// <summary>
		/// _top is the particle ceiling above _base.y, and _area is the floor area in square metres
		/// that feeds the emission rate. _circle is the dome radius, or 0 for canopies, which
		/// switches Inside and the bounds to outline mode.
		/// </summary>
		float _top, _area, _circle;
		// shared particle materials
		static Material _soft, _sparkle;
		/// <summary>
		/// World-space rim points used by Inside's polygon test and by the canopy bounds.
		/// </summary>
		readonly List<Vector3> _outline = new List<Vector3>();
		readonly List<Vector2> _curve = new List<Vector2>();  // smoothed rim, base-relative
		/// <summary>
		/// Ground heights from GroundAt, keyed by cell and cleared whenever Refresh finds a change.
		/// </summary>
		readonly Dictionary<long, float> _ground = new Dictionary<long, float>();
		Look _look;

		// snow persists as a world state
		internal const string TimeKey = "renreren_weather_t", CoverKey = "renreren_snow_c";
		/// <summary>
		/// Minutes to reach full cover for plain snow, and to melt full cover; BuildUp and Coverage
		/// turn them into seconds of at least 5.
		/// </summary>
		public static float SnowMinutes = 4f, MeltMinutes = 2f;
		float _cover;       // eased level of the cover, client-side
		/// <summary>Snow level (0..1) under a point, whatever region holds it.</summary>
		internal static float SnowAt(Vector3 p)
		{
			// Takes the highest cover among regions that have a cover object, contain the point in
			// XZ and have cached ground within 0.8 m of the point's height. A point far above the
			// floor therefore reads 0.
			float s = 0f;
			foreach (var w in All)
				if (w && w._cover > s && w._snow && w.Inside(p.x, p.z)
					&& Mathf.Abs(p.y - w.GroundAt(p.x, p.z)) < 0.8f) s = w._cover;
			return s;
		}
		// snow cover mesh laid over the ground inside the region
		GameObject _snow;
		Mesh _snowMesh;
		Material _snowMat;
		float _nextSnow;
		// dome shell over a canopy
		Mesh _shellMesh;
		Material _shellMat;
		static Texture2D _shellTex;
		/// <summary>
		/// Particle recipe: Rate is particles per second per square metre, Size and Speed are
		/// random ranges, and Drift is the horizontal speed range either way. Stretch, Rise and
		/// Hover pick the render mode and the branch taken in Emit; Life caps or sets the lifetime
		/// of rising and hovering kinds.
		/// </summary>
		struct Look
		{
			public Material Mat;
			public Color Color;
			public float Rate, Size0, Size1, Speed0, Speed1, Drift;
			public bool Stretch, Rise, Hover;
			public float Life;
		}

		// coverage ramps in over MINUTES so the change reads as the weather arriving
		internal static float Coverage(string preset, double since, float start)
		{
			// since is in seconds, and negative values count as 0. With the defaults, a blizzard
			// starting at 0.25 reaches 0.25 + 48/96 = 0.75 after 48 s, and a melt from 1 reaches 1
			// - 60/120 = 0.5 after 60 s.
			since = System.Math.Max(0, since);
			return Snowy(preset)
				? Mathf.Clamp01(start + (float)(since / BuildUp(preset)))
				: Mathf.Clamp01(start - (float)(since / Mathf.Max(5f, MeltMinutes * 60f)));
		}

		/// <summary>
		/// Presets that build snow; every other preset melts it.
		/// </summary>
		static bool Snowy(string preset) =>
			preset == "snow" || preset == "blizzard" || preset == "polar" || preset == "moder" || preset == "dnlair";

		/// <summary>
		/// With 4 minutes this gives 240 s for snow, 96 s for blizzard and moder, and 480 s for
		/// polar.
		/// </summary>
		static float BuildUp(string preset) =>
			Mathf.Max(5f, SnowMinutes * 60f * (preset == "blizzard" || preset == "moder" ? 0.4f : preset == "polar" ? 2f : 1f));

		void OnEnable() => All.Add(this);
		void OnDisable() => All.Remove(this);

		void Awake()
		{
			_nview = GetComponent<ZNetView>();
			_region = GetComponent<SkyRegion>();
			_dome = GetComponent<DomeGrassClear>();
		}

		void OnDestroy()
		{
			// Frees only what this instance made; the static particle materials and shell texture
			// stay for other instances.
			if (_snowMesh) Object.Destroy(_snowMesh);
			if (_snowMat) Object.Destroy(_snowMat);
			if (_hazeMesh) Object.Destroy(_hazeMesh);
			if (_hazeMat) Object.Destroy(_hazeMat);
			if (_shellMesh) Object.Destroy(_shellMesh);
			if (_shellMat) Object.Destroy(_shellMat);
		}

		void Update()
		{
			// Refresh and Snow read the ZDO, so nothing runs until the view is valid.
			if (!_nview || !_nview.IsValid()) return;
			if (Time.time >= _next) { _next = Time.time + 0.5f; Refresh(); }
			// Particles spawn only while the system exists, a preset is set and the local player
			// is within Range of _base, compared squared.
			if (_ps && _preset.Length > 0 && Player.m_localPlayer)
				if ((Player.m_localPlayer.transform.position - _base).sqrMagnitude < Range * Range)
					Emit(Time.deltaTime);
			// snow cover follows the world-state coverage
			if (Time.time >= _nextSnow) { _nextSnow = Time.time + 0.25f; Snow(); }
		}

		void Refresh()
		{
			var preset = CosmosWeather.Current(_nview.GetZDO(), CosmosTime.Now, out _, out _);
			// The version is the canopy's counter, else a hash of the dome, else 0.
			int version = _region ? _region.Version : _dome ? DomeVersion() : 0;
			if (preset == _preset && version == _shapeVersion) return;
			// a weather change lets the old particles fade out; a shape change clears them at once
			bool shapeOnly = version != _shapeVersion;
			_preset = preset; _shapeVersion = version;
			Clear(!shapeOnly);
			_ground.Clear();
			if (!Shape()) return;
			// snow outlives the preset: the cover layer clears only when the shape changes
			if (shapeOnly && _snow) { Object.Destroy(_snow); _snow = null; }
			// An empty preset leaves only the snow cover, which Snow manages on its own.
			if (preset.Length == 0) return;
			BuildParticles();
			if (_region) BuildHaze();
		}

		// a dome's shape key: its radius and position
		int DomeVersion()
		{
			var p = _dome.transform.position;
			// Radius in centimetres and position in quarter metres are mixed with the factor 397,
			// so moves smaller than the rounding step keep the same key.
			int h = Mathf.RoundToInt(_dome.DomeRadius * 100f);
			h = h * 397 + Mathf.RoundToInt(p.x * 4f); h = h * 397 + Mathf.RoundToInt(p.z * 4f);
			return h * 397 + Mathf.RoundToInt(p.y * 4f);
		}

		void Clear(bool soft = false)
		{
			// soft: the old particles live out their fade
			if (_ps) Object.Destroy(_ps.gameObject, soft ? SoftClearSeconds : 0f);
			if (_haze) Object.Destroy(_haze);
			if (_hazeMesh) Object.Destroy(_hazeMesh);
			if (_shellMesh) Object.Destroy(_shellMesh);
			_ps = null;
			_haze = null;
			_ground.Clear();
		}

		/// <summary>Reads the region's outline (or the dome's circle) into world bounds, top and area.</summary>
		bool Shape()
		{
			_outline.Clear();
			_curve.Clear();
			if (_region && _region.HasOutline)
			{
				_base = _region.BasePoint;
				var local = new List<Vector2>();
				// The outline is made relative to the base, smoothed, then mapped back to world
				// points at the base height.
				foreach (Vector3 w in _region.World) local.Add(new Vector2(w.x - _base.x, w.z - _base.z));
				_curve.AddRange(CanopyShape.SmoothOutline(local, 12));
				foreach (var c in _curve) _outline.Add(new Vector3(_base.x + c.x, _base.y, _base.z + c.y));
				_top = _region.Height * 0.85f;
				_area = _region.Area;
				_circle = 0f;
			}
			else if (_dome && _dome.IsReal)
			{
				_base = _dome.transform.position;
				// For a dome of radius 10: circle 9.7, top 8.5 and area about 295.6 square metres.
				_circle = _dome.DomeRadius - 0.3f;
				_top = 3f + _dome.DomeRadius * 0.55f;
				_area = Mathf.PI * _circle * _circle;
			}
			else return false;

			// Bounds start at the base and grow by the circle or by each outline point, so they
			// always contain the base.
			_min = _base;
			_max = _base;
			if (_circle > 0f)
			{
				var r = new Vector3(_circle, 0f, _circle);
				_min -= r;
				_max += r;
			}
			else
				foreach (var p in _outline) { _min = Vector3.Min(_min, p); _max = Vector3.Max(_max, p); }
			return true;
		}

		/// <summary>True if the world XZ point sits inside the dome circle or the region's outline.</summary>
		bool Inside(float x, float z)
		{
			if (_circle > 0f)
			{
				float dx = x - _base.x, dz = z - _base.z;
				return dx * dx + dz * dz < _circle * _circle;
			}
			// Even-odd test: each edge that straddles this z and crosses it right of x flips the
			// result. The straddle check keeps b.z - a.z from being zero in the division.
			bool inside = false;
			for (int i = 0, j = _outline.Count - 1; i < _outline.Count; j = i++)
			{
				Vector3 a = _outline[i], b = _outline[j];
				if (a.z > z != b.z > z && x < (b.x - a.x) * (z - a.z) / (b.z - a.z) + a.x) inside = !inside;
			}
			return inside;
		}

		// ground height per cell, cached until the shape or weather changes
		float GroundAt(float x, float z)
		{
			// The x cell fills the high 32 bits and the z cell, cast to uint, the low 32 bits.
			// With Cell 2, the point (5, -1) uses cells 2 and -1.
			long key = (long)Mathf.FloorToInt(x / Cell) << 32 ^ (uint)Mathf.FloorToInt(z / Cell);
			if (_ground.TryGetValue(key, out float y)) return y;
			y = SurfaceAt(x, z);
			_ground[key] = y;
			return y;
		}

		// highest terrain or piece below the region's top, ignoring this object's own colliders
		float SurfaceAt(float x, float z)
		{
			// Casts down from 2 m above the ceiling for ceiling + 40 m and keeps the highest
			// non-trigger hit outside this object's hierarchy. With no hit it falls back to
			// _base.y.
			int mask = LayerMask.GetMask("terrain", "piece");
			var from = new Vector3(x, _base.y + _top + 2f, z);
			float best = float.MinValue;
			foreach (var hit in Physics.RaycastAll(from, Vector3.down, _top + 40f, mask))
				if (!hit.collider.isTrigger && !hit.collider.transform.IsChildOf(transform) && hit.point.y > best)
					best = hit.point.y;
			return best > float.MinValue ? best : _base.y;
		}

		static Look Make(Material mat, Color color, float rate, float size0, float size1, float speed0, float speed1, float drift,
			bool stretch = false, bool rise = false, bool hover = false, float life = 0f)
		{
			return new Look
			{
				Mat = mat, Color = color, Rate = rate, Size0 = size0, Size1 = size1,
				Speed0 = speed0, Speed1 = speed1, Drift = drift,
				Stretch = stretch, Rise = rise, Hover = hover, Life = life
			};
		}

		Look LookFor(string preset)
		{
			// If an asset is not loaded, presets using it get a null material and build no
			// particles.
			Soft();
			switch (preset)
			{
				case "snow": return Make(_soft, new Color(0.95f, 0.97f, 1f, 0.9f), 0.35f, 0.06f, 0.14f, 0.9f, 1.5f, 0.35f);
				case "rain": return Make(_soft, new Color(0.7f, 0.8f, 1f, 0.45f), 0.6f, 0.025f, 0.04f, 8f, 11f, 0.2f, stretch: true);
				case "ember": return Make(_soft, new Color(1f, 0.5f, 0.15f, 1f), 0.08f, 0.05f, 0.11f, -0.5f, -1.1f, 0.3f, rise: true, life: 6f);
				case "mist": return Make(_soft, new Color(0.85f, 0.85f, 0.9f, 0.12f), 0.02f, 3.5f, 6f, 0f, 0f, 0.25f, hover: true, life: SoftClearSeconds);
				case "night": return Make(_sparkle, new Color(0.75f, 0.85f, 1f, 0.9f), 0.03f, 0.06f, 0.13f, 0f, 0f, 0.08f, hover: true, life: 7f);
				case "aurora": return Make(_sparkle, new Color(0.45f, 1f, 0.7f, 0.9f), 0.03f, 0.05f, 0.12f, 0f, 0f, 0.1f, hover: true, life: 8f);
				case "polar": return Make(_sparkle, new Color(0.85f, 0.93f, 1f, 1f), 0.12f, 0.03f, 0.07f, 0.15f, 0.35f, 0.15f);
				case "blizzard": return Make(_soft, new Color(0.95f, 0.97f, 1f, 0.95f), 1.1f, 0.05f, 0.12f, 2.5f, 4f, 3f);
				case "hollow": return Make(_soft, new Color(0.55f, 0.45f, 0.85f, 0.12f), 0.02f, 3f, 5.5f, 0f, 0f, 0.2f, hover: true, life: SoftClearSeconds);
				case "shelter": return Make(_soft, new Color(1f, 0.92f, 0.7f, 0.5f), 0.006f, 0.04f, 0.07f, 0f, 0f, 0.1f, hover: true, life: 8f);
				case "eikthyr": return Make(_soft, new Color(0.8f, 0.85f, 1f, 0.45f), 0.5f, 0.025f, 0.04f, 7f, 10f, 1.2f, stretch: true);
				case "elder": return Make(_sparkle, new Color(0.6f, 0.85f, 0.35f, 0.9f), 0.03f, 0.05f, 0.1f, 0.1f, 0.25f, 0.15f, hover: true, life: 9f);
				case "bonemass": return Make(_soft, new Color(0.5f, 0.8f, 0.3f, 0.14f), 0.025f, 3f, 5.5f, 0f, 0f, 0.2f, hover: true, life: SoftClearSeconds);
				case "moder": return Make(_soft, new Color(0.95f, 0.97f, 1f, 0.95f), 0.9f, 0.05f, 0.12f, 2f, 3.5f, 3.5f);
				case "yagluth": return Make(_soft, new Color(1f, 0.35f, 0.12f, 1f), 0.1f, 0.04f, 0.1f, -0.4f, -0.9f, 0.4f, rise: true, life: 6f);
				case "queen": return Make(_sparkle, new Color(0.85f, 0.6f, 1f, 0.9f), 0.04f, 0.05f, 0.11f, 0.05f, 0.2f, 0.2f, hover: true, life: 8f);
				case "fader": return Make(_soft, new Color(1f, 0.45f, 0.1f, 1f), 0.18f, 0.05f, 0.12f, -0.8f, -1.6f, 0.5f, rise: true, life: 5f);
				case "dnlair": return Make(_sparkle, new Color(0.7f, 0.85f, 1f, 1f), 0.1f, 0.03f, 0.08f, 0.1f, 0.3f, 0.2f);
				case "crypt": return Make(_soft, new Color(0.85f, 0.78f, 0.6f, 0.4f), 0.01f, 0.03f, 0.06f, 0f, 0f, 0.05f, hover: true, life: 10f);
				case "sunken": return Make(_soft, new Color(0.4f, 0.6f, 0.45f, 0.12f), 0.02f, 3f, 5f, 0f, 0f, 0.15f, hover: true, life: SoftClearSeconds);
				case "cave": return Make(_sparkle, new Color(0.75f, 0.9f, 1f, 1f), 0.05f, 0.03f, 0.06f, 0.1f, 0.25f, 0.1f);
				case "infested": return Make(_soft, new Color(0.55f, 0.3f, 0.75f, 0.13f), 0.02f, 3f, 5f, 0f, 0f, 0.15f, hover: true, life: SoftClearSeconds);
				case "ghosts": return Make(_sparkle, new Color(0.6f, 0.95f, 1f, 0.9f), 0.02f, 0.08f, 0.16f, -0.05f, -0.2f, 0.3f, hover: true, life: 9f);
				case "darkwoods": return Make(_soft, new Color(0.25f, 0.25f, 0.3f, 0.16f), 0.02f, 3f, 5.5f, 0f, 0f, 0.15f, hover: true, life: SoftClearSeconds);
				// Unknown presets get an empty Look whose null material stops BuildParticles.
				default: return default(Look);
			}
		}

		static void Soft()
		{
			// Each shared material is made once, only when its asset exists, with a mid-grey tint;
			// hue comes from each particle's start colour.
			if (!_soft && CosmosAssets.GlowMat)
			{
				_soft = new Material(CosmosAssets.GlowMat) { name = "renreren_weather_soft" };
				_soft.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
			}
			if (!_sparkle && CosmosAssets.Sparkle4Mat)
			{
				_sparkle = new Material(CosmosAssets.Sparkle4Mat) { name = "renreren_weather_sparkle" };
				_sparkle.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
			}
		}

		void BuildParticles()
		{
			_look = LookFor(_preset);
			// With no material _ps stays null, so Emit never runs.
			if (!_look.Mat) return;
			var go = new GameObject("WeatherFx");
			go.transform.SetParent(transform, false);
			_ps = go.AddComponent<ParticleSystem>();
			// Emission and shape are disabled below, so every particle comes from Emit. World
			// simulation space keeps particles in place if the parent moves.
			_ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			var main = _ps.main;
			main.simulationSpace = ParticleSystemSimulationSpace.World;
			main.loop = true;
			main.playOnAwake = false;
			main.startSpeed = 0f;
			main.gravityModifier = 0f;
			main.maxParticles = 3000;
			var emission = _ps.emission;
			emission.enabled = false;
			var shape = _ps.shape;
			shape.enabled = false;
			// fade in and out over each particle's life
			var col = _ps.colorOverLifetime;
			col.enabled = true;
			var grad = new Gradient();
			grad.SetKeys(
				new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
				new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
			col.color = grad;
			var r = go.GetComponent<ParticleSystemRenderer>();
			r.sharedMaterial = _look.Mat;
			r.renderMode = _look.Stretch ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
			// Stretched kinds (rain) draw as streaks scaled by velocity.
			if (_look.Stretch) { r.velocityScale = 0.09f; r.lengthScale = 1f; }
			r.shadowCastingMode = ShadowCastingMode.Off;
			r.receiveShadows = false;
			_ps.Play();
			// The budget restarts so a new system does not burst out the leftover particles.
			_budget = 0f;
		}

		void Emit(float dt)
		{
			// For snow over 200 m², 0.35 × 200 = 70 per second, so a 16 ms frame adds 1.12, emits
			// 1 and carries 0.12. At most 60 particles leave the budget per frame.
			float rate = Mathf.Clamp(_look.Rate * _area, 4f, 900f);
			_budget += rate * dt;
			int n = Mathf.Min(60, Mathf.FloorToInt(_budget));
			_budget -= n;
			var ep = new ParticleSystem.EmitParams();
			// Positions are drawn in the bounding box and rejected outside the outline, with up to
			// 4n tries. A point inside counts toward n even when it is then skipped for having
			// under 1 m between ground and top.
			for (int made = 0, tries = 0; made < n && tries < n * 4; tries++)
			{
				float x = Random.Range(_min.x, _max.x), z = Random.Range(_min.z, _max.z);
				if (!Inside(x, z)) continue;
				made++;
				float ground = GroundAt(x, z), top = _base.y + _top;
				if (top < ground + 1f) continue;
				float speed = Random.Range(_look.Speed0, _look.Speed1);
				var drift = new Vector3(Random.Range(-_look.Drift, _look.Drift), 0f, Random.Range(-_look.Drift, _look.Drift));
				float life;
				Vector3 pos;
				// Rising kinds have negative speeds, so the velocity points up. For a 4 m climb at
				// -0.8 m/s with ember's 6 s cap, life is 5 s × 0.6–1, giving 3–5 s.
				if (_look.Rise)
				{
					pos = new Vector3(x, ground + 0.1f, z);
					life = Mathf.Min(_look.Life, (top - ground) / -speed) * Random.Range(0.6f, 1f);
				}
				else if (_look.Hover)
				{
					// Hovering kinds have zero speed and only drift. They sit 0.3–5 m above the
					// ground but never above the top.
					pos = new Vector3(x, Random.Range(ground + 0.3f, Mathf.Min(top, ground + 5f)), z);
					life = _look.Life * Random.Range(0.7f, 1.2f);
				}
				else
				{
					// Falling particles live until they reach the cached ground; rain dropping 10
					// m at 8 m/s lives 1.25 s.
					pos = new Vector3(x, top, z);
					life = (top - ground) / speed;
				}
				ep.position = pos;
				ep.velocity = drift + Vector3.down * speed;
				ep.startLifetime = Mathf.Max(0.2f, life);
				ep.startSize = Random.Range(_look.Size0, _look.Size1);
				ep.startColor = _look.Color;
				_ps.Emit(ep, 1);
			}
		}

		void Snow()
		{
			// Headless instances draw nothing, so they skip the cover.
			if (!_nview || !_nview.IsValid() || CosmosAssets.Headless) return;
			float c = Coverage(CosmosWeather.Current(_nview.GetZDO(), CosmosTime.Now, out double since, out float start), since, start);
			// Smoothstep: 0.25 eases to about 0.156 and 0.5 stays 0.5. SnowAt reports this eased
			// value.
			_cover = c * c * (3f - 2f * c);
			// Removes the cover object but keeps the mesh and material for a later build.
			if (c <= 0.001f)
			{
				if (_snow) { Object.Destroy(_snow); _snow = null; }
				return;
			}
			// A failed build (no shape or no flat cells) is retried on the next tick.
			if (!_snow && !BuildCover()) return;
			// The alpha cutoff falls from 0.98 with no cover to 0.12 at full cover.
			_snowMat.SetFloat("_Cutoff", Mathf.Lerp(0.98f, 0.12f, _cover));
		}

		// a polar grid over the ground, skipping steep cells and cells above the region's top
		bool BuildCover()
		{
			if (!Shape()) return false;
			// reach is the farthest rim distance from the base. Reach 9.7 gives ceil(2π × 9.7) =
			// 61 segments and 10 rings, about one per metre, within 24..400 and 2..120.
			float reach = _circle;
			foreach (var c in _curve) reach = Mathf.Max(reach, c.magnitude);
			int around = Mathf.Clamp(Mathf.CeilToInt(Mathf.PI * 2f * reach), 24, 400);
			int rings = Mathf.Clamp(Mathf.CeilToInt(reach), 2, 120);
			var rim = new float[around];
			for (int k = 0; k < around; k++)
			{
				float a = (float)k / around * Mathf.PI * 2f;
				// Outward distance per angle: the circle radius for domes, else
				// CanopyShape.ReachOf for that direction.
				rim[k] = _circle > 0f ? _circle : CanopyShape.ReachOf(_curve, new Vector2(Mathf.Cos(a), Mathf.Sin(a)));
			}
			// Each ring holds around + 1 vertices: the last repeats angle 0 to close the seam, and
			// ring 0 collapses onto the base.
			var heights = new float[(rings + 1) * (around + 1)];
			var verts = new List<Vector3>(heights.Length);
			var uvs = new List<Vector2>(heights.Length);
			for (int ring = 0; ring <= rings; ring++)
			{
				float f = (float)ring / rings;
				for (int k = 0; k <= around; k++)
				{
					float a = (float)k / around * Mathf.PI * 2f;
					float r = f * rim[k % around];
					float x = _base.x + Mathf.Cos(a) * r, z = _base.z + Mathf.Sin(a) * r;
					float y = SurfaceAt(x, z);
					heights[ring * (around + 1) + k] = y;
					// Each vertex is lifted 3 cm above its raycast height and stored in local
					// space. UVs tile every 4 world metres.
					verts.Add(transform.InverseTransformPoint(new Vector3(x, y + 0.03f, z)));
					uvs.Add(new Vector2(x / 4f, z / 4f));
				}
			}
			var tris = new List<int>();
			for (int ring = 0; ring < rings; ring++)
				for (int k = 0; k < around; k++)
				{
					int i0 = ring * (around + 1) + k, i1 = i0 + 1, i2 = i0 + around + 1, i3 = i2 + 1;
					float lo = Mathf.Min(Mathf.Min(heights[i0], heights[i1]), Mathf.Min(heights[i2], heights[i3]));
					float hi = Mathf.Max(Mathf.Max(heights[i0], heights[i1]), Mathf.Max(heights[i2], heights[i3]));
					// Quads whose corners differ by more than 0.6 m, or rise above the ceiling,
					// are dropped, so cover lies on gentle ground under the top.
					if (hi - lo > 0.6f || hi > _base.y + _top) continue;
					// keep the faces pointing up
					if (Vector3.Cross(verts[i2] - verts[i1], verts[i3] - verts[i1]).y >= 0f)
						tris.AddRange(new[] { i0, i2, i1, i1, i2, i3 });
					else
						tris.AddRange(new[] { i0, i1, i2, i1, i3, i2 });
				}
			if (tris.Count == 0) return false;

			// The previous mesh is freed before it is replaced; the material is made once and
			// reused.
			if (_snowMesh) Object.Destroy(_snowMesh);
			_snowMesh = new Mesh { name = "renreren_snow_cover", indexFormat = IndexFormat.UInt32 };
			_snowMesh.SetVertices(verts);
			_snowMesh.SetUVs(0, uvs);
			_snowMesh.SetTriangles(tris, 0);
			_snowMesh.RecalculateNormals();
			_snowMesh.RecalculateBounds();
			if (!_snowMat) _snowMat = new Material(CosmosAssets.SnowCoverMaterial()) { name = "renreren_snow_cover_region" };
			_snow = new GameObject("SnowCover");
			_snow.transform.SetParent(transform, false);
			_snow.AddComponent<MeshFilter>().sharedMesh = _snowMesh;
			var mr = _snow.AddComponent<MeshRenderer>();
			mr.sharedMaterial = _snowMat;
			mr.shadowCastingMode = ShadowCastingMode.Off;
			return true;
		}

		static Color HazeColor(string preset)
		{
			switch (preset)
			{
				case "snow": return new Color(0.85f, 0.92f, 1f, 0.3f);
				case "rain": return new Color(0.6f, 0.7f, 0.85f, 0.25f);
				case "mist": return new Color(0.85f, 0.85f, 0.9f, 0.4f);
				case "ember": return new Color(1f, 0.5f, 0.2f, 0.3f);
				case "night": return new Color(0.4f, 0.5f, 1f, 0.28f);
				case "aurora": return new Color(0.35f, 1f, 0.65f, 0.3f);
				case "polar": return new Color(0.75f, 0.88f, 1f, 0.3f);
				case "blizzard": return new Color(0.92f, 0.95f, 1f, 0.5f);
				case "hollow": return new Color(0.55f, 0.4f, 0.9f, 0.3f);
				case "eikthyr": return new Color(0.7f, 0.78f, 1f, 0.3f);
				case "elder": return new Color(0.4f, 0.55f, 0.3f, 0.3f);
				case "bonemass": return new Color(0.45f, 0.75f, 0.3f, 0.4f);
				case "moder": return new Color(0.9f, 0.95f, 1f, 0.5f);
				case "yagluth": return new Color(0.9f, 0.3f, 0.15f, 0.3f);
				case "queen": return new Color(0.6f, 0.4f, 0.85f, 0.35f);
				case "fader": return new Color(1f, 0.35f, 0.1f, 0.35f);
				case "dnlair": return new Color(0.6f, 0.8f, 1f, 0.35f);
				case "crypt": return new Color(0.45f, 0.4f, 0.32f, 0.3f);
				case "sunken": return new Color(0.35f, 0.5f, 0.4f, 0.35f);
				case "cave": return new Color(0.6f, 0.75f, 0.9f, 0.3f);
				case "infested": return new Color(0.5f, 0.3f, 0.7f, 0.35f);
				case "ghosts": return new Color(0.6f, 0.9f, 1f, 0.3f);
				case "darkwoods": return new Color(0.22f, 0.22f, 0.28f, 0.4f);
				default: return new Color(1f, 0.88f, 0.6f, 0.15f);
			}
		}

		// a vertical band of haze standing on the region's path
		void BuildHaze()
		{
			// Needs at least two path points and the glow asset.
			if (!_region || _region.Path.Count < 2 || !CosmosAssets.GlowMat) return;
			float shell = ShellAlpha(_preset);
			// Presets with shell alpha 0.2 or more get a tall band, others a short one. A 20 m
			// canopy gives 16 m or 7 m.
			float height = shell >= 0.2f
				? Mathf.Clamp(_region.Height * 0.8f, 3f, 30f)
				: Mathf.Clamp(_region.Height * 0.45f, 2.5f, 7f);
			var verts = new List<Vector3>();
			var uvs = new List<Vector2>();
			var tris = new List<int>();
			for (int i = 0; i < _region.Path.Count; i++)
			{
				// The height offset is converted as a vector, so the object's rotation and scale
				// are taken into account.
				Vector3 p = transform.InverseTransformPoint(_region.Path[i]);
				verts.Add(p);
				verts.Add(p + transform.InverseTransformVector(Vector3.up * height));
				uvs.Add(new Vector2(0.5f, 0.5f));
				uvs.Add(new Vector2(0.5f, 1f));
				if (i > 0)
				{
					// Each pair of consecutive points forms a quad from vertices b..b+3, so n
					// points give n-1 quads.
					int b = (i - 1) * 2;
					tris.AddRange(new[] { b, b + 1, b + 3, b, b + 3, b + 2 });
				}
			}
			_hazeMesh = new Mesh { name = "renreren_weather_haze" };
			_hazeMesh.SetVertices(verts);
			_hazeMesh.SetUVs(0, uvs);
			_hazeMesh.SetTriangles(tris, 0);
			_hazeMesh.RecalculateBounds();
			if (!_hazeMat) _hazeMat = new Material(CosmosAssets.GlowMat) { name = "renreren_weather_haze" };
			Color tint = HazeColor(_preset);
			_hazeMat.SetColor("_TintColor", new Color(tint.r * 0.5f, tint.g * 0.5f, tint.b * 0.5f, tint.a));
			_haze = new GameObject("WeatherHaze");
			_haze.transform.SetParent(transform, false);
			_haze.AddComponent<MeshFilter>().sharedMesh = _hazeMesh;
			var mr = _haze.AddComponent<MeshRenderer>();
			mr.sharedMaterial = _hazeMat;
			mr.shadowCastingMode = ShadowCastingMode.Off;
			mr.receiveShadows = false;
			// Presets whose ShellAlpha is 0 get no shell.
			if (shell > 0f) BuildShell(tint, shell);
		}

		static float ShellAlpha(string preset)
		{
			// Four opacity tiers; unlisted presets, shelter among them, get 0.
			switch (preset)
			{
				case "mist":
				case "hollow":
				case "dnlair":
				case "blizzard":
				case "bonemass":
				case "infested":
				case "moder":
				case "queen":
				case "fader":
				case "darkwoods":
					return 0.32f;
				case "cave":
				case "sunken":
				case "ghosts":
				case "elder":
				case "crypt":
				case "eikthyr":
				case "yagluth":
					return 0.22f;
				case "snow":
				case "ember":
				case "polar":
					return 0.18f;
				case "rain":
				case "aurora":
				case "night":
					return 0.1f;
				default:
					return 0f;
			}
		}

		// a dome over the canopy's rim, fading from the ground up
		void BuildShell(Color tint, float alpha)
		{
			// Needs a rim polygon and the haze, which becomes the shell's parent so Clear removes
			// both.
			if (_curve.Count < 3 || !_haze) return;
			if (!_shellTex)
			{
				// Shared 4×64 texture whose row alpha eases from 255 at the bottom to about 77 at
				// the top, about 166 halfway. Apply with makeNoLongerReadable drops the CPU copy.
				_shellTex = new Texture2D(4, 64, TextureFormat.RGBA32, false)
				{
					name = "renreren_weather_shell",
					wrapMode = TextureWrapMode.Clamp,
					filterMode = FilterMode.Bilinear
				};
				var px = new Color32[256];
				for (int row = 0; row < 64; row++)
				{
					float t = row / 63f;
					byte a = (byte)Mathf.RoundToInt(Mathf.Lerp(1f, 0.3f, t * t * (3f - 2f * t)) * 255f);
					for (int col = 0; col < 4; col++) px[row * 4 + col] = new Color32(255, 255, 255, a);
				}
				_shellTex.SetPixels32(px);
				_shellTex.Apply(false, true);
			}
			float height = _region.Height;
			var reach = new float[72];
			for (int k = 0; k < 72; k++)
			{
				float a = k / 72f * Mathf.PI * 2f;
				reach[k] = CanopyShape.ReachOf(_curve, new Vector2(Mathf.Cos(a), Mathf.Sin(a)));
			}
			var verts = new List<Vector3>();
			var uvs = new List<Vector2>();
			var tris = new List<int>();
			for (int ring = 0; ring <= 14; ring++)
			{
				float f = ring / 14f;
				// Latitude runs from 0 to 90° over 14 rings. Radius shrinks with cos and height
				// grows with sin, so the bottom ring follows the rim and the top collapses to a
				// point height metres above the base.
				float lat = f * Mathf.PI * 0.5f;
				for (int k = 0; k <= 72; k++)
				{
					float a = k / 72f * Mathf.PI * 2f;
					float r = reach[k % 72] * Mathf.Cos(lat);
					var p = new Vector3(_base.x + Mathf.Cos(a) * r, _base.y + height * Mathf.Sin(lat), _base.z + Mathf.Sin(a) * r);
					verts.Add(transform.InverseTransformPoint(p));
					uvs.Add(new Vector2(k / 72f, f));
				}
			}
			for (int ring = 0; ring < 14; ring++)
				for (int k = 0; k < 72; k++)
				{
					// The row stride is 73 because each ring holds a repeated seam vertex.
					int i0 = ring * 73 + k, i1 = i0 + 1, i2 = i0 + 73, i3 = i2 + 1;
					tris.AddRange(new[] { i0, i2, i1, i1, i2, i3 });
				}
			_shellMesh = new Mesh { name = "renreren_weather_shell" };
			_shellMesh.SetVertices(verts);
			_shellMesh.SetUVs(0, uvs);
			_shellMesh.SetTriangles(tris, 0);
			_shellMesh.RecalculateBounds();
			if (!_shellMat)
			{
				_shellMat = new Material(CosmosAssets.GlowMat) { name = "renreren_weather_shell" };
				_shellMat.SetTexture("_MainTex", _shellTex);
			}
			// The tint is refreshed on every build, although the material is made only once.
			_shellMat.SetColor("_TintColor", new Color(tint.r * 0.5f, tint.g * 0.5f, tint.b * 0.5f, alpha));
			var go = new GameObject("WeatherShell");
			// Haze and shell both sit at identity under this object, so vertices built in its
			// local space land in place.
			go.transform.SetParent(_haze.transform, false);
			go.transform.localPosition = Vector3.zero;
			go.transform.localRotation = Quaternion.identity;
			go.AddComponent<MeshFilter>().sharedMesh = _shellMesh;
			var mr = go.AddComponent<MeshRenderer>();
			mr.sharedMaterial = _shellMat;
			mr.shadowCastingMode = ShadowCastingMode.Off;
			mr.receiveShadows = false;
		}
	}
}
