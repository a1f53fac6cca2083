/*
 * The one-shot effects of a beacon jump, played where BeaconLink and BeaconTraveler ask: a burst of
 * sparkles flung outward, a ring of glow that spreads flat over the ground from the stone, and a
 * vanilla sound. Each effect is a throwaway object in world space that removes itself once its
 * particles have died; nothing here is networked (every client plays its own).
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace AlviLin
{
    internal static class BeaconFx
    {
        /// <summary>About 40 sparkles flung out of a small sphere in the colour, fading within a second.</summary>
        public static void Burst(Vector3 at, Color color)
        {
            ParticleSystem ps = OneShot("BeaconBurst", at, CosmosAssets.Sparkle4Mat, 40, 1.5f);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.6f));
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.3f;
            ps.Play(true);
        }

        /// <summary>A flat ring of glow around the point that spreads outward at 4 m/s and fades.</summary>
        public static void RingWave(Vector3 at, Color color)
        {
            ParticleSystem ps = OneShot("BeaconRing", at, CosmosAssets.GlowMat, 48, 1.2f);
            var main = ps.main;
            main.startLifetime = 0.7f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.25f);
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.4f));
            // A circle laid flat by the 90 degree turn about X, its particles pushed straight out.
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.3f;
            shape.radiusThickness = 0f;
            shape.rotation = new Vector3(90f, 0f, 0f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            vel.y = new ParticleSystem.MinMaxCurve(0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);
            vel.radial = new ParticleSystem.MinMaxCurve(4f);
            ps.Play(true);
        }

        /// <summary>One of the game's sound prefabs, played at the point; an unknown name plays nothing.</summary>
        public static void Sound(string prefab, Vector3 at)
        {
            GameObject sfx = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (sfx) Object.Destroy(Object.Instantiate(sfx, at, Quaternion.identity), 10f);
        }

        // A stopped, world-space system that bursts count particles once, with a fade over their
        // life, on an object destroyed after life seconds.
        private static ParticleSystem OneShot(string name, Vector3 at, Material mat, int count, float life)
        {
            GameObject go = new GameObject(name);
            go.transform.position = at;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.duration = 1f;
            main.startSpeed = 0f;
            main.maxParticles = count;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            Object.Destroy(go, life);
            return ps;
        }
    }
}
