/*
 * Restyles a celestial piece in one pass: each renderer's materials become crystal or star-lit
 * variants while the bounds of its visible renderers are gathered, and those bounds then place and
 * size a drifting dust emitter and a coloured light. A piece that already has a dust emitter is
 * only re-tinted, so a repeat call adds no second emitter, glints or light.
 */
using System;
using UnityEngine;

namespace AlviLin {
  internal static partial class CosmosBuild {
    // One celestial's look: crystal material on the antler renderers, a star-lit
    // twin (or the given hide) on every other material, a cosmic-dust emitter
    // sized from the piece's live renderer bounds, optional antler glints and a light.
    internal static void CelestialLook(GameObject go, (string, Color, Color, Color, Color) hp, bool antlers, Material hide) {
      Material shard = CosmosAssets.ClearCrystalMaterial(
        Color.Lerp(hp.Item4, Color.white, 0.3f));
      Bounds bounds = new Bounds(go.transform.position, Vector3.zero);
      // The starting box is only a placeholder: the first visible renderer replaces it outright,
      // so the piece's pivot is never encapsulated.
      bool have = false;
      foreach (var r in go.GetComponentsInChildren<Renderer>(true)) {
        // Skipping particle renderers keeps existing emitters' materials and stops them widening
        // the bounds.
        if (r is ParticleSystemRenderer) continue;
        var mats = r.sharedMaterials;
        bool crystal = antlers && r.name.StartsWith("Antlers",
                         StringComparison.OrdinalIgnoreCase);
        for (int i = 0; i < mats.Length; i++) {
          // Null slots stay empty, and a given hide overrides the per-material star-lit twin.
          if (crystal && shard) mats[i] = shard;
          else if (mats[i])
            mats[i] = hide ? hide : StarHideFor(mats[i]);
        }
        // sharedMaterials hands back a copy, so the edited array must be assigned back for the
        // swap to take effect.
        r.sharedMaterials = mats;
        // Hidden or inactive renderers still get new materials but don't shape the dust or light.
        if (r.enabled && r.gameObject.activeInHierarchy) {
          bounds = have ? Encapsulated(bounds, r.bounds) : r.bounds;
          have = true;
        }
      }
      // An existing dust emitter only gets re-tinted to the celestial's palette.
      Transform existing = go.transform.Find("CosmicDust");
      if (existing) {
        var dust = existing.GetComponent<ParticleSystem>();
        if (dust) {
          var dm = dust.main; dm.startColor =
            new ParticleSystem.MinMaxGradient(Color.Lerp(hp.Item4, Color.white, 0.5f),
              Color.Lerp(hp.Item5, Color.white, 0.4f));
        }
        return;
      }
      Vector3 size = have ? bounds.size : new Vector3(0.6f, 1.2f, 1.4f);
      // The dust sits at the bounds center, relative to the piece.
      Vector3 dustAt = have ? go.transform.InverseTransformPoint(bounds.center)
                            : new Vector3(0f, 1f, 0f);
      ParticleSystem ds = Emitter(go.transform, "CosmicDust", dustAt, Quaternion.identity,
        CosmosAssets.Sparkle0Mat, 70, 9f, R(2.5f, 4f), R(0.03f, 0.07f), true);
      var dm2 = ds.main;
      dm2.simulationSpace = ParticleSystemSimulationSpace.World;
      dm2.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(hp.Item4, Color.white, 0.5f),
        Color.Lerp(hp.Item5, Color.white, 0.4f));
      var dshape = ds.shape;
      dshape.enabled = true;
      dshape.shapeType = ParticleSystemShapeType.Box;   // live bounds are world-axis
      // A bounds size of 2×3×1 gives a 1.2×1.8×0.8 box; the floors stop tiny pieces from
      // collapsing the emitter.
      dshape.scale = new Vector3(Mathf.Max(0.3f, size.x * 0.6f),
                                 Mathf.Max(0.3f, size.y * 0.6f),
                                 Mathf.Max(0.4f, size.z * 0.8f));
      Velocity(ds, R(-0.05f, 0.05f), R(-0.12f, -0.03f), R(-0.05f, 0.05f));
      FadeColor(ds, 0.2f, 0.6f);
      ds.Play();
      if (antlers) {
        ParticleSystem glints = Emitter(go.transform, "AntlerGlints",
          new Vector3(0f, 1.75f, 0.55f), Quaternion.identity,
          CosmosAssets.Sparkle4Mat, 12, 3f, R(0.8f, 1.4f), R(0.05f, 0.1f),
          true);   // rides the antlers; soft sheer glints
        var gshape = glints.shape;
        gshape.enabled = true;
        gshape.shapeType = ParticleSystemShapeType.Sphere;
        gshape.radius = 0.3f;
        var gm = glints.main; gm.startColor = new ParticleSystem.MinMaxGradient(
          Color.white, Color.Lerp(hp.Item4, Color.white, 0.4f));
        FadeColor(glints, 0.3f, 0.6f);
        glints.Play();
      }
      // Range is 1.6 times the bounds diagonal clamped to 3–9: a 2×3×1 size has a diagonal near
      // 3.74, giving about 6.
      AddLight(go.transform, dustAt + Vector3.up * 0.3f,
        Color.Lerp(hp.Item5, Color.white, 0.2f),
        Mathf.Clamp(size.magnitude * 1.6f, 3f, 9f), 0.6f);
    }

    static Bounds Encapsulated(Bounds b, Bounds add) {
      b.Encapsulate(add);
      // Bounds is a struct, so only the returned copy holds the union.
      return b;
    }

    // A star-lit twin of a material, cached per source: the same texture with a
    // blue tint and a faint blue emission.
    static Material StarHideFor(Material src) {
      // A cached twin is reused only while it is still a live Unity object; a destroyed one is
      // rebuilt and overwritten.
      if (StarHide.TryGetValue(src, out var have) && have) return have;
      var m = new Material(src) { name = src.name + "_renreren_starlight" };
      // Each property is set only where the shader has it, so other shaders get an untinted copy.
      if (m.HasProperty("_Color"))
        m.SetColor("_Color", new Color(0.36f, 0.42f, 0.78f));
      if (m.HasProperty("_EmissionColor")) {
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", new Color(0.04f, 0.06f, 0.18f));
      }
      StarHide[src] = m;
      StarHide[m] = m;
      return m;
    }
  }
}
