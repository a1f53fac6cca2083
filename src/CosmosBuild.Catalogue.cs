/*
 * Holds the static catalogue for the cosmos build pieces: tuple arrays of ids, display names, hex
 * colour strings and descriptions, style objects filled by object initializers, and private lookup
 * dictionaries that start empty. Every field is static readonly, so all of them are created once,
 * in the order they appear, when the class is first touched, and every caller shares the same
 * arrays and dictionaries. Readonly fixes only the reference: array slots and dictionary contents
 * can still change. The Col.Hex calls run during that type initialization, so an exception from
 * any of them surfaces as a TypeInitializationException and leaves the whole class unusable. The
 * dictionaries are keyed by seed, material instance, colour or string, so each distinct key maps
 * to one stored object.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using AlviLin.Procedural;
using static AlviLin.Procedural.Shapes;

namespace AlviLin
{
    /// <summary>
    /// Builds the cosmos pieces, and registers them so Hammer can place them.
    /// </summary>
    internal static partial class CosmosBuild
    {
        /// <summary>Names and pedestal accents for the beacon colours.</summary>
        public static readonly (string id, string name, string hex)[] Beacons =
        {
            ("beacon_gold",    "Gold",    "FFC84A"),
            ("beacon_azure",   "Azure",   "4AC8FF"),
            ("beacon_violet",  "Violet",  "B070FF"),
            ("beacon_emerald", "Emerald", "4AFF9A"),
        };

        /// <summary>
        /// Utility beams: kinds of beam to place anywhere.
        /// </summary>
        public static readonly (string id, string name, string hex, BeamKind kind, string desc)[] UtilityBeams =
        {
            ("beam_clearlight_pale",   "Clearlight Beam (Pale)",   "BFE6FF", BeamKind.Clearlight, "Light falling from a little glowing cloud. Clears the Mistlands mist around it, like a Wisp light. Shift + [ / ] changes its height."),
            ("beam_clearlight_azure",  "Clearlight Beam (Azure)",  "5AB4FF", BeamKind.Clearlight, "Light falling from a little glowing cloud. Clears the Mistlands mist around it, like a Wisp light. Shift + [ / ] changes its height."),
            ("beam_clearlight_violet", "Clearlight Beam (Violet)", "A88CFF", BeamKind.Clearlight, "Light falling from a little glowing cloud. Clears the Mistlands mist around it, like a Wisp light. Shift + [ / ] changes its height."),
            ("beam_warmth_amber",      "Warmth Beam (Amber)",      "FFB05A", BeamKind.Warmth,     "A floating core of warm energy, sending out waves of heat: within 5 m you stay warm, like standing by a fire. Keeps Cold and Freezing away. Shift + [ / ] raises the core."),
            ("beam_warmth_rose",       "Warmth Beam (Rose)",       "FF7A8A", BeamKind.Warmth,     "A floating core of warm energy, sending out waves of heat: within 5 m you stay warm, like standing by a fire. Keeps Cold and Freezing away. Shift + [ / ] raises the core."),
            ("beam_warmth_gold",       "Warmth Beam (Gold)",       "FFD860", BeamKind.Warmth,     "A floating core of warm energy, sending out waves of heat: within 5 m you stay warm, like standing by a fire. Keeps Cold and Freezing away. Shift + [ / ] raises the core."),
        };

        /// <summary>Little launch pads that line rolled boulders up and shoot them
        /// off a ramp. Each comes with a ramp.</summary>
        public static readonly (string id, string name, string hex)[] LaunchPads =
        {
            ("launchpad_lime",  "Lime",  "B8FF5A"),
            ("launchpad_azure", "Azure", "5AC8FF"),
            ("launchpad_rose",  "Rose",  "FF7AB8"),
        };

        /// <summary>The ramps that come with the launch pads.</summary>
        public static readonly (string id, string name, string hex)[] LaunchRamps =
        {
            ("launchramp_lime",  "Lime",  "B8FF5A"),
            ("launchramp_azure", "Azure", "5AC8FF"),
            ("launchramp_rose",  "Rose",  "FF7AB8"),
        };

        /// <summary>
        /// Workbench bridges: thin glowing rods that float between two benches
        /// (workbenches, forges, stonecutters, and other bridges) and carry the
        /// crafting range from one to the other.
        /// </summary>
        public static readonly (string id, string name, string hex)[] Bridges =
        {
            ("bridge_cyan",   "Cyan",   "5AE6FF"),
            ("bridge_gold",   "Gold",   "FFC85A"),
            ("bridge_violet", "Violet", "B57CFF"),
        };

        /// <summary>
        /// Searchlights. Ten colours, working hues first.
        /// </summary>
        public static readonly (string id, string name, string hex)[] Searchlights =
        {
            ("searchlight_moon",   "Moonlight", "DDEBFF"),
            ("searchlight_amber",  "Amber",     "FFC77A"),
            ("searchlight_red",    "Red",       "FF5A5A"),
            ("searchlight_orange", "Orange",    "FF9A3A"),
            ("searchlight_gold",   "Gold",      "FFD84A"),
            ("searchlight_green",  "Green",     "5AFF7A"),
            ("searchlight_cyan",   "Cyan",      "4AE6FF"),
            ("searchlight_blue",   "Blue",      "4A7CFF"),
            ("searchlight_violet", "Violet",    "A070FF"),
            ("searchlight_pink",   "Pink",      "FF6AD5"),
        };

        /// <summary>
        /// Laser emitters. Nine colours.
        /// </summary>
        public static readonly (string id, string name, string hex)[] Lasers =
        {
            ("laser_red",    "Red",    "FF4A5A"),
            ("laser_green",  "Green",  "5AFF7A"),
            ("laser_cyan",   "Cyan",   "4AE0FF"),
            ("laser_violet", "Violet", "B070FF"),
            ("laser_orange", "Orange", "FF8A2A"),
            ("laser_gold",   "Gold",   "FFD24A"),
            ("laser_pink",   "Pink",   "FF6AD0"),
            ("laser_blue",   "Blue",   "4A78FF"),
            ("laser_white",  "White",  "EEF4FF"),
        };

        /// <summary>Nebula rifts: a dark gash in the sky with light falling out
        /// of it, in four colours.</summary>
        public static readonly (string Prefab, string Name, string[] c, string hex)[] RiftColours =
        {
            ("nebula_rift_blue",   "Blue",   new[] { "060A2A", "2A5CFF", "8FD2FF", "FFFFFF" }, "6AA8FF"),
            ("nebula_rift_green",  "Green",  new[] { "03180C", "18A050", "9CFF8A", "FFFFFF" }, "6AFF9A"),
            ("nebula_rift_yellow", "Yellow", new[] { "1E1200", "C98A10", "FFE070", "FFFFFF" }, "FFD060"),
            ("nebula_rift_red",    "Red",    new[] { "200206", "C0202A", "FF8A5A", "FFFFFF" }, "FF5A4A"),
        };

        /// <summary>
        /// Asteroid fields: a patch of drifting rocks. Three flavours, plus
        /// choices to leave the burning rocks out and even to show no dust and
        /// no glow at all.
        /// </summary>
        public static readonly CosmosBuild.FieldStyle[] Fields =
        {
            new FieldStyle { Id = "field_drifting", Name = "Drifting Asteroids",
                Desc = "A slow drift of floating rocks in violet space dust, a few still glowing from old impacts.",
                DustA = Col.Hex("8A5CFF", 1f), DustB = Col.Hex("3C7CFF", 1f) },
            new FieldStyle { Id = "field_burning", Name = "Burning Asteroids",
                Desc = "Smouldering rocks shedding embers into an orange haze.",
                EmberShare = 0.6f,
                DustA = Col.Hex("FF7A3A", 1f), DustB = Col.Hex("C0304A", 1f), Embers = 14f },
            new FieldStyle { Id = "field_frozen", Name = "Frozen Asteroids",
                Desc = "Icy rocks glittering with frost in a cold blue mist.",
                EmberShare = 0f, IceShare = 1f,
                DustA = Col.Hex("7FD8FF", 1f), DustB = Col.Hex("4A6CFF", 1f), Frost = 8f },
            new FieldStyle { Id = "field_plain_stone", Name = "Asteroids (Gray Dust)",
                Desc = "Plain drifting rocks in a faint gray haze. No burning rocks.",
                EmberShare = 0f,
                DustA = Col.Hex("8E8C9C", 1f), DustB = Col.Hex("5C6274", 1f) },
            new FieldStyle { Id = "field_plain_violet", Name = "Asteroids (Violet Dust)",
                Desc = "Plain drifting rocks in violet space dust. No burning rocks.",
                EmberShare = 0f,
                DustA = Col.Hex("8A5CFF", 1f), DustB = Col.Hex("3C7CFF", 1f) },
            new FieldStyle { Id = "field_plain_bare", Name = "Asteroids (Bare)",
                Desc = "Just the rocks: plain asteroids drifting and turning, no dust and no glow.",
                EmberShare = 0f, Haze = false,
                DustA = Col.Hex("8E8C9C", 1f), DustB = Col.Hex("5C6274", 1f) },
            new FieldStyle { Id = "field_shattered", Name = "Shattered Moon",
                Desc = "A cracked moon, molten inside, with its broken pieces circling it.",
                DustA = Col.Hex("FF8A4A", 1f), DustB = Col.Hex("7A5CFF", 1f),
                ShatteredMoon = true, Count = 26 },
        };

        /// <summary>
        /// Shooting stars: a comet falling across the sky with a trail behind it.
        /// Three sized kinds plus a continuous shower.
        /// </summary>
        public static readonly CosmosBuild.MeteorStyle[] Meteors =
        {
            new MeteorStyle { Id = "meteor_fiery", Name = "Fiery Meteor",
                Desc = "A burning rock diving through the air, trailing fire and embers.",
                Hot = Col.Hex("FFF1C0", 1f), Mid = Col.Hex("FF8A2A", 1f), Cool = Col.Hex("C0201A", 1f) },
            new MeteorStyle { Id = "meteor_fireball", Name = "Fireball",
                Desc = "A hovering ball of fire around a glowing rock. No trail.",
                Hot = Col.Hex("FFF1C0", 1f), Mid = Col.Hex("FF7A2A", 1f), Cool = Col.Hex("B0201A", 1f),
                Trail = false },
            new MeteorStyle { Id = "meteor_green", Name = "Green Fire Meteor",
                Desc = "A meteor burning green and teal, like copper in a forge.",
                Hot = Col.Hex("EAFFD8", 1f), Mid = Col.Hex("5AFF7A", 1f), Cool = Col.Hex("1A8AA0", 1f) },
            new MeteorStyle { Id = "meteor_ice", Name = "Blue Ice Meteor",
                Desc = "An icy meteor with a long, thin blue-white trail.",
                Hot = Col.Hex("FFFFFF", 1f), Mid = Col.Hex("7FC8FF", 1f), Cool = Col.Hex("3A3AD0", 1f),
                Ice = true, TrailLen = 1.5f },
            new MeteorStyle { Id = "meteor_shower", Name = "Meteor Shower",
                Desc = "Small meteors streaking across a 6 m patch of sky, again and again.",
                Hot = Col.Hex("FFF6E0", 1f), Mid = Col.Hex("FFB060", 1f), Cool = Col.Hex("C04020", 1f),
                Shower = true },
        };

        /// <summary>
        /// Supernovae: a star that swells, bursts, and glows on as a nebula, on a
        /// loop. Three named explosions plus a steady planetary nebula.
        /// </summary>
        public static readonly CosmosBuild.NovaStyle[] Novae =
        {
            new NovaStyle { Id = "supernova", Name = "Supernova",
                Desc = "A star that swells, bursts in a shell of light and a shockwave, and glows on as a nebula. Loops every 18 s.",
                Core = Col.Hex("FFF6E0", 1f), A = Col.Hex("FFF1D0", 1f), B = Col.Hex("FF9AC0", 1f),
                C = Col.Hex("9A5CFF", 1f), Rem1 = Col.Hex("FF7FB0", 1f), Rem2 = Col.Hex("7A5CFF", 1f) },
            new NovaStyle { Id = "supernova_blue", Name = "Blue Hypernova",
                Desc = "A faster, fiercer blue-white explosion. Loops every 12 s.",
                Core = Col.Hex("D8F0FF", 1f), A = Col.Hex("FFFFFF", 1f), B = Col.Hex("7FD8FF", 1f),
                C = Col.Hex("3A4CFF", 1f), Rem1 = Col.Hex("5AC8FF", 1f), Rem2 = Col.Hex("3A3AFF", 1f),
                Period = 12f, Speed = 2.4f },
            new NovaStyle { Id = "supernova_crimson", Name = "Crimson Nova",
                Desc = "A red giant's slow, deep-red death. Loops every 22 s.",
                Core = Col.Hex("FFB070", 1f), A = Col.Hex("FFE0A0", 1f), B = Col.Hex("FF5A3A", 1f),
                C = Col.Hex("8A1A3A", 1f), Rem1 = Col.Hex("FF5A3A", 1f), Rem2 = Col.Hex("C04AA0", 1f),
                Period = 22f, Speed = 1.2f },
            new NovaStyle { Id = "planetary_nebula", Name = "Planetary Nebula",
                Desc = "The calm after: nested glowing shells around a tiny white star.",
                Core = Col.Hex("E8F4FF", 1f), A = Col.Hex("5AE0D0", 1f), B = Col.Hex("FF6A5A", 1f),
                C = Col.Hex("7A5CFF", 1f), Rem1 = Col.Hex("5AE0D0", 1f), Rem2 = Col.Hex("FF6A5A", 1f),
                Planetary = true },
        };

        /// <summary>The impact nova tools play when a meteor lands.</summary>
        public static readonly NovaStyle ImpactStyle = new NovaStyle { Id = "impact_nova",
            Name = "Impact Nova",
            Core = Col.Hex("FFF4FA", 1f), A = Col.Hex("FFFFFF", 1f), B = Col.Hex("FF4FA6", 1f),
            C = Col.Hex("7A2CFF", 1f), Rem1 = Col.Hex("FF5AB0", 1f), Rem2 = Col.Hex("6A2AD8", 1f),
            Period = 8f, Speed = 3f };

        /// <summary>
        /// Galaxies: glowing spirals made of hundreds of tiny stars, each with
        /// its own shape.
        /// </summary>
        public static readonly (string id, string name, string desc, float size, float h)[] Galaxies =
        {
            ("galaxy_grand", "Grand Spiral Galaxy",
                "An 8 m spiral: 4,500 stars, glowing pink star-forming knots and a warm core.", 2.4f, 4f),
            ("galaxy_barred", "Barred Spiral Galaxy",
                "A golden bar of old stars with blue arms unwinding from its ends.", 2.3f, 3.5f),
            ("galaxy_starburst", "Starburst Galaxy",
                "An irregular cloud of clumps blazing with new blue stars and pink gas.", 2.1f, 2.4f),
            ("galaxy_colliding", "Colliding Galaxies",
                "Two spirals tearing at each other, with streams of stars between them.", 2.2f, 3.2f),
        };

        /// <summary>
        /// Quasars: bright points among the stars. Big far-off lights with jets
        /// (and a magnetar with its loops of field).
        /// </summary>
        public static readonly (string id, string name, string desc)[] Quasars =
        {
            ("quasar", "Quasar",
                "A blazing core with a spinning disk and two blue jets shooting out of it."),
            ("blazar", "Blazar",
                "A quasar aimed almost straight up: violet jets, a flickering core."),
            ("magnetar", "Magnetar",
                "A violet star caged in turning loops of magnetic field, crackling with sparks."),
        };

        /// <summary>
        /// Gravitational lenses: far-off light bent and doubled around what is
        /// in front of it.
        /// </summary>
        public static readonly (string id, string name, string desc)[] Lenses =
        {
            ("einstein_ring", "Einstein Ring",
                "Light from a far galaxy bent into a perfect ring around the one in front. It always faces you, and bends what is behind it."),
            ("einstein_cross", "Einstein Cross",
                "One distant quasar seen four times around a lensing galaxy."),
            ("lensing_arcs", "Lensing Arcs",
                "A cluster of golden galaxies smearing the light behind them into blue arcs."),
        };

        // The star clusters share one mesh each (per seed).
        private static readonly Dictionary<int, Mesh> ClusterMeshes = new Dictionary<int, Mesh>();

        /// <summary>Layer radii as fractions of the body's own radius.</summary>
        public static readonly float[] LayerShell = { 1.0f, 0.965f, 0.93f };

        /// <summary>Telescope names and accents.</summary>
        public static readonly (string id, string name)[] Telescopes =
        {
            ("telescope_brass",     "Bronze"),
            ("telescope_celestial", "Celestial"),
        };

        /// <summary>
        /// Starry falls: star cascades in five shapes, one of them over a
        /// rippling aurora.
        /// </summary>
        public static readonly CosmosBuild.FallStyle[] Falls =
        {
            new FallStyle { Id = "starfall_cascade", Name = "Starry Waterfall",
                Desc = "A 3 m cascade of falling stars that splash into a misty pool.",
                A = Col.Hex("D0E0FF", 1f), B = Col.Hex("B98CFF", 1f), Mist = Col.Hex("8FA8FF", 1f) },
            new FallStyle { Id = "starfall_golden", Name = "Golden Falls",
                Desc = "Molten-gold starlight pouring into an amber glow.",
                A = Col.Hex("FFF0B0", 1f), B = Col.Hex("FF9A4A", 1f), Mist = Col.Hex("FFB860", 1f),
                SparklePoints = 8 },
            new FallStyle { Id = "starfall_aurora", Name = "Aurora Falls",
                Desc = "Green-to-violet star fall in front of a rippling aurora.",
                A = Col.Hex("8FFFD0", 1f), B = Col.Hex("B070FF", 1f), Mist = Col.Hex("60E0B0", 1f),
                Aurora = true },
            new FallStyle { Id = "starfall_tiered", Name = "Tiered Star Cascade",
                Desc = "Starlight tumbling down three brass ledges.",
                A = Col.Hex("D8ECFF", 1f), B = Col.Hex("7FA8FF", 1f), Mist = Col.Hex("7FB8FF", 1f),
                Tiers = 3, Height = 3.3f },
            new FallStyle { Id = "starfall_spiral", Name = "Spiral Star Falls",
                Desc = "Stars spiralling down a glowing column.",
                A = Col.Hex("E8D8FF", 1f), B = Col.Hex("FF8FD0", 1f), Mist = Col.Hex("C080FF", 1f),
                Spiral = true, SparklePoints = 4 },
        };

        /// <summary>
        /// Nebulae: glowing gas clouds with stars nursed inside.
        /// </summary>
        public static readonly (string id, string name, string desc)[] NebulaForms =
        {
            ("nebula_cloud",    "Nebula Cloud",
                "A drifting cloud of glowing gas with stars inside."),
            ("nebula_pillars",  "Nebula Pillars",
                "Towering columns of gas with bright, star-forming tips."),
            ("nebula_ring",     "Ring Nebula",
                "A glowing smoke ring around a tiny white star."),
            ("nebula_veil",     "Nebula Veil",
                "Thin, wavy filaments of gas, 4 m across."),
            ("nebula_nursery",  "Star Nursery",
                "A gas cloud cradling a cluster of brilliant young stars."),
        };

        /// <summary>
        /// Maps one Material to another, keyed by material instance. UnityEngine.Object bases its
        /// equality and hash on the object instance rather than on its shader or property values.
        /// Two materials with identical settings are therefore separate keys, each with its own
        /// entry, while repeated lookups with the same instance hit the same entry. The map is
        /// static, so it is shared across the whole class, and it starts empty.
        /// </summary>
        private static readonly Dictionary<Material, Material> StarHide =
            new Dictionary<Material, Material>();

        /// <summary>The little plants that grow round the Cosmos: cosmic flowers,
        /// reeds, mushrooms, orbweed, a berried shrub, glowing vines, a weeping
        /// comet willow, and a galaxy tree. Each comes as several colours, and
        /// the vines hang from a ceiling.</summary>
        public static readonly (string name, string hex, string hex2)[] FloraPalettes =
        {
            ("Azure",  "4AB8FF", "C8F0FF"),
            ("Violet", "A070FF", "FFB0F0"),
            ("Aurora", "40E8A8", "D8FF9A"),
        };
        /// <summary>
        /// Each row is id, display name, description, height, size and emit. Starvines has height
        /// -1f, the only negative value here, and it is also the row whose description says it
        /// hangs from a ceiling, so any code that reads height must allow for the sign. In every
        /// row emit has equal x and z, for example (1.4, 2.4, 1.4) for Starvines. Size runs from
        /// 0.8 to 2.4. The ids share the "flora_" prefix with four Garden ids, and none of them
        /// repeats a Garden id. With the three FloraPalettes rows, pairing every form with every
        /// palette gives 8 × 3 = 24 combinations.
        /// </summary>
        public static readonly (string id, string name, string desc, float height, float size, Vector3 emit)[] Flora =
        {
            ("flora_starbloom",   "Starbloom",       "A cosmic flower whose crystal petals slowly open and close, shedding glowing pollen.", 0.55f, 0.8f, new Vector3(0.8f, 1.1f, 0.8f)),
            ("flora_reeds",       "Lumen Reeds",     "A tuft of glowing reeds that sway, sparks dancing at their tips.", 0.5f, 0.8f, new Vector3(1f, 1.2f, 1f)),
            ("flora_mushrooms",   "Void Mushrooms",  "A cluster of mushrooms with glowing, light-speckled caps, breathing out spores.", 0.4f, 0.8f, new Vector3(1.2f, 0.9f, 1.2f)),
            ("flora_orbweed",     "Orbweed",         "Tall arching stalks, each holding a bobbing orb of light.", 0.9f, 1.1f, new Vector3(1.4f, 2f, 1.4f)),
            ("flora_shrub",       "Starfruit Shrub", "A little branching bush of crystal leaves hung with glowing starfruit, fireflies drifting around it.", 0.5f, 1f, new Vector3(1.4f, 1.1f, 1.4f)),
            ("flora_vines",       "Starvines",       "Hang it from a ceiling: swaying strands of crystal leaves with glowing berries.", -1f, 1.3f, new Vector3(1.4f, 2.4f, 1.4f)),
            ("flora_willow",      "Comet Willow",    "A weeping tree of glowing bark whose drooping branches drip slow streams of starlight.", 1.6f, 2.2f, new Vector3(2.8f, 3.2f, 2.8f)),
            ("flora_galaxytree",  "Galaxy Tree",     "A tree of glowing bark reaching up to a slowly turning spiral galaxy.", 2.3f, 2.4f, new Vector3(3f, 3.8f, 3f)),
        };
        /// <summary>
        /// Maps a Color to a Material. Dictionary uses Color's Equals and hash code, and Unity's
        /// Color.Equals compares r, g, b and a exactly. Two colours that differ only by a tiny
        /// float rounding step therefore count as different keys and get separate entries, even
        /// where Color's == operator, which compares within a small tolerance, would call them
        /// equal.
        /// </summary>
        private static readonly Dictionary<Color, Material> BerryMats = new Dictionary<Color, Material>();

        /// <summary>
        /// Cosmic garden pieces: figures (a constellation tree, glasswood, a
        /// nebula bonsai, a moonlotus pond) and decor (lanterns, grass, an arch,
        /// stepping stones).
        /// </summary>
        public static readonly (string id, string name, string desc, float height, float size, Vector3 emit)[] Garden =
        {
            ("flora_startree", "Constellation Tree", "A tree drawn in starlight: fine glowing branches joining bright stars, under a canopy of tiny stars that twinkle one by one.", 2f, 2.6f, new Vector3(2.6f, 3.4f, 2.6f)),
            ("flora_glasswood", "Glasswood Tree", "A tree of clear tinted crystal with frosted glass leaves, a few stars caught in its canopy.", 1.8f, 2.4f, new Vector3(2.4f, 3.2f, 2.4f)),
            ("flora_bonsai", "Nebula Bonsai", "A little gnarled tree in a stone pot, its canopy made of soft drifting nebula clouds.", 0.45f, 0.7f, new Vector3(0.8f, 0.9f, 0.8f)),
            ("flora_pond", "Moonlotus Pond", "A still pool that holds a sky full of stars, with lily pads and lotus flowers that open at night and close by day. Decorative: you can walk on it.", 0.2f, 1.6f, Vector3.zero),
            ("garden_lantern", "Starlantern Hook", "A stone lantern post wound with Starvines, its two stone crooks each holding a big glass seed-pod lantern with a warm light inside.", 1.25f, 1.5f, new Vector3(1.6f, 2.4f, 0.5f)),
            ("garden_grass", "Stardust Grass", "A 2 x 2 m patch of short dark grass with glowing tips and motes drifting up. Snaps edge to edge to cover a garden.", 0.15f, 1.4f, new Vector3(2f, 0.4f, 2f)),
            ("garden_arch", "Starvine Arch", "A stone garden arch to walk through, overgrown with Starvines and glowing buds.", 1.9f, 2.6f, Vector3.zero),
            ("garden_stones", "Rune Stepping Stones", "Three flat stones for a garden path, each with a rune of starlight inlaid in a circle of stars. Snaps end to end.", 0.1f, 1.9f, Vector3.zero),
        };
        /// <summary>
        /// Keyed by Color in the same exact-equality way as BerryMats. It is a separate dictionary,
        /// so the same colour used here and in BerryMats maps to two independent entries, and
        /// neither dictionary sees the other's contents.
        /// </summary>
        private static readonly Dictionary<Color, Material> LeafMats = new Dictionary<Color, Material>();
        /// <summary>
        /// Also keyed by exact Color. Alpha is part of the key, so two colours with the same red,
        /// green and blue but different alpha land in separate entries.
        /// </summary>
        private static readonly Dictionary<Color, Material> PondMats = new Dictionary<Color, Material>();
        /// <summary>
        /// Nine glyphs, indexed 0 to 8. Each glyph is an array of strokes, and each stroke is an
        /// ordered list of at least two 2D points. The points lie within a box where y runs from -1
        /// to 1 and x from -0.6 to 0.6. Closed shapes repeat their first point at the end: glyph 4
        /// runs five points from (-.6, 1) back to (-.6, 1). Glyph 2 has two strokes: a vertical
        /// from (0, -1) to (0, 1), and a three-point bend from (-.6, .9) through (0, .2) to (.6,
        /// .9). Joined point to point, that makes 1 + 2 = 3 segments. Across all glyphs there are
        /// 16 strokes.
        /// </summary>
        private static readonly Vector2[][][] RuneGlyphs =
        {
            new[] {
                new[] { new Vector2(-.3f, -1f), new Vector2(-.3f, 1f) },
                new[] { new Vector2(-.3f, .2f), new Vector2(.5f, .8f) },
                new[] { new Vector2(-.3f, -.3f), new Vector2(.5f, .3f) },
            },
            new[] {
                new[] { new Vector2(-.3f, 1f), new Vector2(-.3f, -1f) },
                new[] { new Vector2(-.3f, .9f), new Vector2(.4f, .4f) },
                new[] { new Vector2(-.3f, .4f), new Vector2(.4f, -.1f) },
            },
            new[] {
                new[] { new Vector2(0, -1f), new Vector2(0, 1f) },
                new[] { new Vector2(-.6f, .9f), new Vector2(0, .2f), new Vector2(.6f, .9f) },
            },
            new[] {
                new[] { new Vector2(0, 1f), new Vector2(-.5f, .4f), new Vector2(0, -.2f),
                        new Vector2(.5f, .4f), new Vector2(0, 1f) },
                new[] { new Vector2(-.6f, -1f), new Vector2(0, -.2f), new Vector2(.6f, -1f) },
            },
            new[] {
                new[] { new Vector2(-.6f, 1f), new Vector2(-.6f, -1f), new Vector2(.6f, 1f),
                        new Vector2(.6f, -1f), new Vector2(-.6f, 1f) },
            },
            new[] {
                new[] { new Vector2(.3f, 1f), new Vector2(-.4f, .25f),
                        new Vector2(.4f, -.25f), new Vector2(-.3f, -1f) },
            },
            new[] {
                new[] { new Vector2(0, -1f), new Vector2(0, 1f) },
                new[] { new Vector2(-.55f, .45f), new Vector2(0, 1f), new Vector2(.55f, .45f) },
            },
            new[] {
                new[] { new Vector2(0, .8f), new Vector2(-.55f, 0), new Vector2(0, -.8f),
                        new Vector2(.55f, 0), new Vector2(0, .8f) },
            },
            new[] {
                new[] { new Vector2(.45f, .9f), new Vector2(-.4f, 0), new Vector2(.45f, -.9f) },
            },
        };

        /// <summary>
        /// Gravity wells: a "point of attraction" you can place, at three tints.
        /// </summary>
        public static readonly (string id, string name, string hex)[] Wells =
        {
            ("gravitywell_azure",   "Azure",    "4AB8FF"),
            ("gravitywell_violet",  "Violet",   "A070FF"),
            ("gravitywell_emerald", "Emerald",  "4AFFB0"),
        };

        /// <summary>
        /// Time wells: like a gravity well, but it slows time for whatever is
        /// inside it. Three tints.
        /// </summary>
        public static readonly (string id, string name, string hex)[] SlowWells =
        {
            ("slowwell_null",    "Null",     "B4B0C8"),
            ("slowwell_dusk",    "Dusk",     "9A8CC0"),
            ("slowwell_ash",     "Ash",      "9FB4AE"),
        };

        /// <summary>
        /// Shattered worlds: one planet broken apart, the cracks glowing, the
        /// pieces drifting, and a core showing inside.
        /// </summary>
        public static readonly CosmosBuild.ShatterStyle[] Shattered =
        {
            new ShatterStyle { Id = "shattered_earth", Name = "Shattered Earth",
                Desc = "Our world broken open: green and blue crust split into drifting plates, and a corner cut away to show its molten insides down to the white-hot core.",
                Crust = PlanetSpec.Terra,
                Core = new Color(1f, 0.55f, 0.18f),
                DustA = Col.Hex("FF9A4A", 1f), DustB = Col.Hex("5A8CFF", 1f),
                Layers = true, Plates = 13 },
            new ShatterStyle { Id = "shattered_verdant", Name = "Shattered Verdant World",
                Desc = "A green world cracked over a glowing green heart, its broken pieces and dust caught in a ring around it.",
                Crust = PlanetSpec.Toxic, CrustTint = new Color(0.75f, 1f, 0.7f),
                Core = new Color(0.45f, 1f, 0.4f),
                DustA = Col.Hex("7CFF8A", 1f), DustB = Col.Hex("C8FF6A", 1f),
                Ring = true },
            new ShatterStyle { Id = "shattered_rose", Name = "Shattered Rose World",
                Desc = "A banded rose world split apart, wrapped in a slowly turning swirl of sparkling rose dust.",
                Crust = PlanetSpec.GasGiant, CrustTint = new Color(1f, 0.66f, 0.82f),
                Core = new Color(1f, 0.45f, 0.75f),
                DustA = Col.Hex("FF8AC8", 1f), DustB = Col.Hex("FFD0E8", 1f),
                Sparkle = true },
            new ShatterStyle { Id = "shattered_violet", Name = "Shattered Void World",
                Desc = "A near-black world broken open over the void: violet light breathing through its cracks, and a disk of violet matter spiralling round it.",
                Crust = PlanetSpec.Moon, CrustTint = new Color(0.32f, 0.2f, 0.48f),
                Core = new Color(0.7f, 0.35f, 1f),
                DustA = Col.Hex("A060FF", 1f), DustB = Col.Hex("FF70E0", 1f),
                Goo = true },
            new ShatterStyle { Id = "shattered_crimson", Name = "Shattered Crimson World",
                Desc = "A red world of jagged crags and spikes, torn into plates with rivers of black running between them.",
                Crust = PlanetSpec.Moon, CrustTint = new Color(0.78f, 0.16f, 0.1f),
                Core = new Color(0.7f, 0.08f, 0.06f),
                DustA = Col.Hex("C0302A", 1f), DustB = Col.Hex("401018", 1f),
                Spikes = true, Plates = 15 },
        };

        /// <summary>Planet-body materials, tinted toward each shattered world's
        /// palette.</summary>
        private static readonly Dictionary<string, Material> TintedBodies =
            new Dictionary<string, Material>();

        /// <summary>Rock materials, one per tint colour.</summary>
        private static readonly Dictionary<Color, Material> TintedRocks =
            new Dictionary<Color, Material>();

        /// <summary>
        /// Transport tunnels. Three colours.
        /// </summary>
        public static readonly (string id, string name, string hex)[] Tunnels =
        {
            ("tunnel_cyan",   "Cyan",   "5AE6FF"),
            ("tunnel_violet", "Violet", "B57CFF"),
            ("tunnel_gold",   "Gold",   "FFC85A"),
        };
    }
}
