/*
 * Describes planet lamps as plain data: each spec holds an id, text, a style, a seed, spin and
 * tilt, glow strength, light colour, and optional ring radii with a tint. Nine presets are built
 * as static instances, and Lamps enumerates eight of them, leaving out Sun.
 */
using System.Collections.Generic;

namespace AlviLin.Procedural
{
    /// <summary>
    /// All fields are public and writable and the presets are shared instances, so changing a field
    /// on a preset changes it for every reader.
    /// </summary>
    public sealed class PlanetSpec
    {
        public string Id;
        public string DisplayName;
        public string Description;
        public PlanetStyle Style;
        public int Seed;
        /// <summary>
        /// These defaults apply to any preset that does not set them: a 90-second spin, glow 1.0
        /// and white light.
        /// </summary>
        public float SpinSeconds = 90f;
        public float TiltDeg;
        public float Glow = 1.0f;
        public Col LightColor = Col.Hex("FFFFFF");

        // optional rings: inner/outer (0 = none).
        public float RingInner;
        public float RingOuter;
        public Col RingTint = Col.Hex("D8C3A0");
        /// <summary>
        /// True only for a real band: outer must be positive and larger than inner, so the 0/0
        /// defaults and reversed radii both mean no ring.
        /// </summary>
        public bool HasRing => RingOuter > RingInner && RingOuter > 0f;

        public static readonly PlanetSpec Terra = new PlanetSpec
        {
            Id = "terra", DisplayName = "Terra Lamp", Style = PlanetStyle.Terra,
            Seed = 1337, TiltDeg = 23f, Description = "A glowing little world: oceans, continents, clouds.",
            Glow = 0.75f, LightColor = Col.Hex("9FC8FF")
        };
        public static readonly PlanetSpec GasGiant = new PlanetSpec
        {
            Id = "gasgiant", DisplayName = "Gas Giant Lamp", Style = PlanetStyle.GasGiant,
            Seed = 4242, TiltDeg = 18f, Description = "Banded storms and a dusty ring.",
            Glow = 0.7f, LightColor = Col.Hex("FFC98A"),
            RingInner = 1.35f, RingOuter = 2.25f, RingTint = Col.Hex("E2CBA4"), SpinSeconds = 45f
        };
        public static readonly PlanetSpec Moon = new PlanetSpec
        {
            Id = "moon", DisplayName = "Moon Lamp", Style = PlanetStyle.Moon,
            Seed = 777, TiltDeg = 6f, Description = "Pale, cratered, calm.",
            Glow = 0.65f, LightColor = Col.Hex("DDE6FF"), SpinSeconds = 140f
        };
        public static readonly PlanetSpec Ember = new PlanetSpec
        {
            Id = "ember", DisplayName = "Ember World Lamp", Style = PlanetStyle.Ember,
            Seed = 9001, TiltDeg = 12f, Description = "Black crust split by molten seams.",
            Glow = 1.6f, LightColor = Col.Hex("FF7A2A"), SpinSeconds = 70f
        };
        /// <summary>
        /// Sun sets no Description, so it stays null, and Lamps does not yield it.
        /// </summary>
        public static readonly PlanetSpec Sun = new PlanetSpec
        {
            Id = "sun", DisplayName = "Sun", Style = PlanetStyle.Sun,
            Seed = 1, TiltDeg = 0f, Glow = 0.9f,
            LightColor = Col.Hex("FFD08A"), SpinSeconds = 60f
        };

        public static readonly PlanetSpec Ice = new PlanetSpec
        {
            Id = "ice", DisplayName = "Frost World Lamp", Style = PlanetStyle.Ice,
            Seed = 2024, TiltDeg = 15f, Description = "A frozen world with glowing blue fissures.",
            Glow = 0.75f, LightColor = Col.Hex("BFE6FF"), SpinSeconds = 100f
        };
        public static readonly PlanetSpec Ocean = new PlanetSpec
        {
            Id = "ocean", DisplayName = "Ocean World Lamp", Style = PlanetStyle.Ocean,
            Seed = 5150, TiltDeg = 20f, Description = "Endless sea, scattered islands, storm bands.",
            Glow = 0.7f, LightColor = Col.Hex("7FB8FF"), SpinSeconds = 80f
        };
        public static readonly PlanetSpec Desert = new PlanetSpec
        {
            Id = "desert", DisplayName = "Dune World Lamp", Style = PlanetStyle.Desert,
            Seed = 6060, TiltDeg = 25f, Description = "Rust-red dunes and deep canyons.",
            Glow = 0.65f, LightColor = Col.Hex("FFB27A"), SpinSeconds = 95f
        };
        /// <summary>
        /// One of the two ringed presets; its band (1.5 to 1.95) is narrower than GasGiant's (1.35
        /// to 2.25).
        /// </summary>
        public static readonly PlanetSpec Toxic = new PlanetSpec
        {
            Id = "toxic", DisplayName = "Toxic Giant Lamp", Style = PlanetStyle.Toxic,
            Seed = 8080, TiltDeg = 10f, Description = "Sickly green storms under a thin ring.",
            Glow = 0.9f, LightColor = Col.Hex("B8FF6A"),
            RingInner = 1.5f, RingOuter = 1.95f, RingTint = Col.Hex("9FBF7A"), SpinSeconds = 50f
        };

        /// <summary>
        /// An iterator, so each enumeration walks the list afresh and yields the same static
        /// instances in this fixed order.
        /// </summary>
        public static IEnumerable<PlanetSpec> Lamps
        {
            get
            {
                yield return Terra;
                yield return GasGiant;
                yield return Moon;
                yield return Ember;
                yield return Ice;
                yield return Ocean;
                yield return Desert;
                yield return Toxic;
            }
        }
    }
}
