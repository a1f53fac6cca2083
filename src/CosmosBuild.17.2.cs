/*
 * Catalogue of cosmic build pieces for the partial CosmosBuild class, held as static tables that
 * the static initializer builds once and that contain no logic. Most rows pair a string Id with a
 * display tag or name and with colours, written either as six-digit hex strings or as Col.Hex
 * values. Larger kinds use style objects (FieldStyle and MeteorStyle declared here, NovaStyle,
 * ShatterStyle and FallStyle used the same way) whose object initializers override only the fields
 * they name and otherwise keep the class defaults. Galaxies, Quasars, Lenses, NebulaForms, Flora
 * and Garden carry only text and numbers, while each Shattered entry picks a PlanetSpec crust plus
 * Color values for tint and core. In RiftColours the element named Bp holds a glow hex colour
 * after a four-stop gradient that ends in white, whereas in UtilityBeams Bp holds description
 * text. Five private dictionaries, keyed by string, Color or Material, hold Material values shared
 * by every caller while the class is loaded.
 */
using System.Collections.Generic;
using AlviLin.Procedural;
using UnityEngine;
using UnityEngine.UI;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        /// <summary>
        /// Four beacon colours. Each row is (Id, Tag, ColHex): a unique id, a short colour name,
        /// and the colour as six hex digits with no leading '#'. These arrays are readonly only as
        /// references, so any row can still be replaced through its index.
        /// </summary>
        public static readonly (string Id, string Tag, string ColHex)[] Beacons =
        {
            ("beacon_gold",    "Gold",    "FFC84A"),
            ("beacon_azure",   "Azure",   "4AC8FF"),
            ("beacon_violet",  "Violet",  "B070FF"),
            ("beacon_emerald", "Emerald", "4AFF9A"),
        };

        /// <summary>
        /// Six beams, three per BeamKind, with the Clearlight rows first and then the Warmth rows.
        /// Bp holds the player-facing description, and every row of one kind has identical text,
        /// differing only in Id, Tag and ColHex. Tag here is already the full display name with the
        /// colour in brackets, unlike the bare colour names used by Beacons. The 5 m radius and the
        /// Shift + [ / ] keys appear only in this text, not in any column of the row.
        /// </summary>
        public static readonly (string Id, string Tag, string ColHex, BeamKind Kind, string Bp)[] UtilityBeams =
        {
            ("beam_clearlight_pale",  "Clearlight Beam (Pale)",  "BFE6FF", BeamKind.Clearlight,
                "Light falling from a little glowing cloud. Clears the Mistlands mist around it, like a Wisp light. Shift + [ / ] changes its height."),
            ("beam_clearlight_azure", "Clearlight Beam (Azure)", "5AB4FF", BeamKind.Clearlight,
                "Light falling from a little glowing cloud. Clears the Mistlands mist around it, like a Wisp light. Shift + [ / ] changes its height."),
            ("beam_clearlight_violet","Clearlight Beam (Violet)","A88CFF", BeamKind.Clearlight,
                "Light falling from a little glowing cloud. Clears the Mistlands mist around it, like a Wisp light. Shift + [ / ] changes its height."),
            ("beam_warmth_amber",     "Warmth Beam (Amber)",     "FFB05A", BeamKind.Warmth,
                "A floating core of warm energy, sending out waves of heat: within 5 m you stay warm, like standing by a fire. Keeps Cold and Freezing away. Shift + [ / ] raises the core."),
            ("beam_warmth_rose",      "Warmth Beam (Rose)",      "FF7A8A", BeamKind.Warmth,
                "A floating core of warm energy, sending out waves of heat: within 5 m you stay warm, like standing by a fire. Keeps Cold and Freezing away. Shift + [ / ] raises the core."),
            ("beam_warmth_gold",      "Warmth Beam (Gold)",      "FFD860", BeamKind.Warmth,
                "A floating core of warm energy, sending out waves of heat: within 5 m you stay warm, like standing by a fire. Keeps Cold and Freezing away. Shift + [ / ] raises the core."),
        };

        /// <summary>
        /// Three launch pad colours. LaunchRamps uses the same three tags and hex values in the
        /// same order, so index i of one table matches index i of the other; change both tables
        /// together to keep pads and ramps paired.
        /// </summary>
        public static readonly (string Id, string Tag, string ColHex)[] LaunchPads =
        {
            ("launchpad_lime","Lime","B8FF5A"),("launchpad_azure","Azure","5AC8FF"),
            ("launchpad_rose","Rose","FF7AB8"),
        };

        /// <summary>
        /// Ramp counterpart of LaunchPads. The ids differ only by the launchramp_ prefix, and the
        /// colours match row for row.
        /// </summary>
        public static readonly (string Id, string Tag, string ColHex)[] LaunchRamps =
        {
            ("launchramp_lime","Lime","B8FF5A"),("launchramp_azure","Azure","5AC8FF"),
            ("launchramp_rose","Rose","FF7AB8"),
        };

        /// <summary>
        /// Bridges use the same three hex colours as Tunnels, but in the order cyan, gold, violet
        /// rather than cyan, violet, gold, so the two tables do not line up by index.
        /// </summary>
        public static readonly (string Id, string Tag, string ColHex)[] Bridges =
        {
            ("bridge_cyan","Cyan","5AE6FF"),("bridge_gold","Gold","FFC85A"),
            ("bridge_violet","Violet","B57CFF"),
        };

        /// <summary>
        /// Ten searchlight colours. Only the first row's Tag, Moonlight, differs from its id suffix
        /// by more than capitalisation, so Id and Tag must be edited separately.
        /// </summary>
        public static readonly (string Id, string Tag, string ColHex)[] Searchlights =
        {
            ("searchlight_moon","Moonlight","DDEBFF"),("searchlight_amber","Amber","FFC77A"),
            ("searchlight_red","Red","FF5A5A"),("searchlight_orange","Orange","FF9A3A"),
            ("searchlight_gold","Gold","FFD84A"),("searchlight_green","Green","5AFF7A"),
            ("searchlight_cyan","Cyan","4AE6FF"),("searchlight_blue","Blue","4A7CFF"),
            ("searchlight_violet","Violet","A070FF"),("searchlight_pink","Pink","FF6AD5"),
        };

        /// <summary>
        /// Nine laser colours in the same (Id, Tag, ColHex) shape. The last row, White, uses the
        /// very pale EEF4FF rather than pure FFFFFF.
        /// </summary>
        public static readonly (string Id, string Tag, string ColHex)[] Lasers =
        {
            ("laser_red","Red","FF4A5A"),("laser_green","Green","5AFF7A"),
            ("laser_cyan","Cyan","4AE0FF"),("laser_violet","Violet","B070FF"),
            ("laser_orange","Orange","FF8A2A"),("laser_gold","Gold","FFD24A"),
            ("laser_pink","Pink","FF6AD0"),("laser_blue","Blue","4A78FF"),
            ("laser_white","White","EEF4FF"),
        };

        // ---- Rifts ----
        // Gradient from dark to bright, then the glow colour.
        public static readonly (string Id, string Tag, string[] Gradient, string Bp)[] RiftColours =
        {
            ("nebula_rift_blue",  "Blue",
                new[] { "060A2A", "2A5CFF", "8FD2FF", "FFFFFF" }, "6AA8FF"),
            ("nebula_rift_green", "Green",
                new[] { "03180C", "18A050", "9CFF8A", "FFFFFF" }, "6AFF9A"),
            ("nebula_rift_yellow","Yellow",
                new[] { "1E1200", "C98A10", "FFE070", "FFFFFF" }, "FFD060"),
            ("nebula_rift_red",   "Red",
                new[] { "200206", "C0202A", "FF8A5A", "FFFFFF" }, "FF5A4A"),
        };

        // ---- Fields: floating dust areas -------------------------------------
        public sealed class FieldStyle
        {
            /// <summary>
            /// Id, Name and Desc have no default, so an entry that omits one leaves it null. Every
            /// entry in Fields sets all three.
            /// </summary>
            public string Id;
            public string Name;
            public string Desc;
            /// <summary>
            /// Left at 0 by every entry except Frozen Asteroids, which sets it to 1. That entry
            /// also sets EmberShare to 0, so its rocks are all icy and none are burning.
            /// </summary>
            public float IceShare;         // icy instead of burning rocks
            /// <summary>
            /// DustA and DustB have no default here, and every Fields entry sets both of them,
            /// including the entry with Haze off.
            /// </summary>
            public Col DustA;              // dust gradient, high
            public Col DustB;              // dust gradient, low
            /// <summary>
            /// Declared as a float even though the entries use whole numbers. Burning Asteroids
            /// sets 14, and every other entry keeps 0.
            /// </summary>
            public float Embers;           // glowing spark motes
            /// <summary>
            /// Only Frozen Asteroids sets this, to 8; the rest keep 0.
            /// </summary>
            public float Frost;            // shimmer motes
            /// <summary>
            /// True only for the Shattered Moon entry, which is also the only entry that lowers
            /// Count, from 28 to 26.
            /// </summary>
            public bool ShatteredMoon;
            /// <summary>
            /// Default 28, kept by every entry except Shattered Moon.
            /// </summary>
            public int Count = 28;         // rocks in the field
            /// <summary>
            /// Default size 2.5 by 1.1 by 2.5, with equal X and Z sides and a smaller Y. No entry
            /// overrides it, so every field shares this shape.
            /// </summary>
            public Vector3 Volume = new Vector3(2.5f, 1.1f, 2.5f);
            /// <summary>
            /// Default 2; no entry in Fields sets it.
            /// </summary>
            public float CenterY = 2f;
            /// <summary>
            /// The default of 0.15 applies to Drifting Asteroids and Shattered Moon, which do not
            /// set it. Burning Asteroids raises it to 0.6, and the frozen and three plain entries
            /// set it to 0, matching their "No burning rocks" text.
            /// </summary>
            public float EmberShare = 0.15f;
            /// <summary>
            /// Only Asteroids (Bare) turns this off. It still sets DustA and DustB, with the same
            /// values as the gray entry, so those colours are present even though haze is off.
            /// </summary>
            public bool Haze = true;
        }

        /// <summary>
        /// Seven field presets. Each object initializer starts from the defaults above and replaces
        /// only what it names. For example, Drifting Asteroids names only Id, Name, Desc and the
        /// two dust colours, so it gets Count 28, EmberShare 0.15, IceShare 0, Embers 0, Frost 0
        /// and Haze on.
        /// </summary>
        public static readonly FieldStyle[] Fields =
        {
            new FieldStyle {
                // Drifting Asteroids and Asteroids (Violet Dust) share DustA 8A5CFF and DustB
                // 3C7CFF. Apart from their text, they differ only in EmberShare: the default 0.15
                // here and 0 there.
                Id = "field_drifting", Name = "Drifting Asteroids",
                Desc = "A slow drift of floating rocks in violet space dust, " +
                       "a few still glowing from old impacts.",
                DustA = Col.Hex("8A5CFF"), DustB = Col.Hex("3C7CFF") },
            new FieldStyle {
                Id = "field_burning", Name = "Burning Asteroids",
                Desc = "Smouldering rocks shedding embers into an orange haze.",
                EmberShare = 0.6f, DustA = Col.Hex("FF7A3A"),
                DustB = Col.Hex("C0304A"), Embers = 14 },
            new FieldStyle {
                Id = "field_frozen", Name = "Frozen Asteroids",
                Desc = "Icy rocks glittering with frost in a cold blue mist.",
                EmberShare = 0f, IceShare = 1f,
                DustA = Col.Hex("7FD8FF"), DustB = Col.Hex("4A6CFF"),
                Frost = 8 },
            new FieldStyle {
                Id = "field_plain_stone", Name = "Asteroids (Gray Dust)",
                Desc = "Plain drifting rocks in a faint gray haze. " +
                       "No burning rocks.",
                EmberShare = 0f,
                DustA = Col.Hex("8E8C9C"), DustB = Col.Hex("5C6274") },
            new FieldStyle {
                Id = "field_plain_violet", Name = "Asteroids (Violet Dust)",
                Desc = "Plain drifting rocks in violet space dust. " +
                       "No burning rocks.",
                EmberShare = 0f,
                DustA = Col.Hex("8A5CFF"), DustB = Col.Hex("3C7CFF") },
            new FieldStyle {
                Id = "field_plain_bare", Name = "Asteroids (Bare)",
                Desc = "Just the rocks: plain asteroids drifting and turning, " +
                       "no dust and no glow.",
                EmberShare = 0f, Haze = false,
                DustA = Col.Hex("8E8C9C"), DustB = Col.Hex("5C6274") },
            new FieldStyle {
                Id = "field_shattered", Name = "Shattered Moon",
                Desc = "A cracked moon, molten inside, with its broken " +
                       "pieces circling it.",
                DustA = Col.Hex("FF8A4A"), DustB = Col.Hex("7A5CFF"),
                ShatteredMoon = true, Count = 26 },
        };

        // ---- Meteors: falling rocks -------------------------------------------
        public sealed class MeteorStyle
        {
            /// <summary>
            /// As in FieldStyle, Id, Name and Desc default to null, and every Meteors entry sets
            /// all three.
            /// </summary>
            public string Id;
            public string Name;
            public string Desc;
            /// <summary>
            /// Three colours ordered from the hottest core outward to the outer flame. Every entry
            /// sets all three.
            /// </summary>
            public Col Hot, Mid, Cool;  // core / flame / outer flame
            /// <summary>
            /// True only for Blue Ice Meteor.
            /// </summary>
            public bool Ice;
            /// <summary>
            /// True only for Meteor Shower. The 6 m size appears in this comment and in that
            /// entry's Desc, but in no MeteorStyle field.
            /// </summary>
            public bool Shower;         // a 6 m patch of sky, repeating
            /// <summary>
            /// Defaults to true. Only Fireball sets it to false, matching its "No trail" text.
            /// </summary>
            public bool Trail = true;
            /// <summary>
            /// Default 1. Blue Ice Meteor sets 1.5 for its longer trail, and the rest keep 1.
            /// </summary>
            public float TrailLen = 1f;
        }

        /// <summary>
        /// Five meteor presets. Unset flags stay false and unset trail settings keep the defaults
        /// above, so Fiery Meteor and Green Fire Meteor differ only in their colours and text.
        /// </summary>
        public static readonly MeteorStyle[] Meteors =
        {
            new MeteorStyle { Id = "meteor_fiery",
                Name = "Fiery Meteor",
                Desc = "A burning rock diving through the air, trailing " +
                       "fire and embers.",
                Hot = Col.Hex("FFF1C0"), Mid = Col.Hex("FF8A2A"),
                Cool = Col.Hex("C0201A") },
            new MeteorStyle { Id = "meteor_fireball",
                Name = "Fireball",
                Desc = "A hovering ball of fire around a glowing rock. " +
                       "No trail.",
                Hot = Col.Hex("FFF1C0"), Mid = Col.Hex("FF7A2A"),
                Cool = Col.Hex("B0201A"), Trail = false },
            new MeteorStyle { Id = "meteor_green",
                Name = "Green Fire Meteor",
                Desc = "A meteor burning green and teal, like copper in " +
                       "a forge.",
                Hot = Col.Hex("EAFFD8"), Mid = Col.Hex("5AFF7A"),
                Cool = Col.Hex("1A8AA0") },
            new MeteorStyle { Id = "meteor_ice",
                Name = "Blue Ice Meteor",
                Desc = "An icy meteor with a long, thin blue-white trail.",
                Hot = Col.Hex("FFFFFF"), Mid = Col.Hex("7FC8FF"),
                Cool = Col.Hex("3A3AD0"), Ice = true, TrailLen = 1.5f },
            new MeteorStyle { Id = "meteor_shower",
                Name = "Meteor Shower",
                Desc = "Small meteors streaking across a 6 m patch of sky, " +
                       "again and again.",
                Hot = Col.Hex("FFF6E0"), Mid = Col.Hex("FFB060"),
                Cool = Col.Hex("C04020"), Shower = true },
        };

        // ---- Novae: dying stars ------------------------------------------------
        public static readonly NovaStyle[] Novae =
        {
            new NovaStyle { Id = "supernova",
                Name = "Supernova",
                Desc = "A star that swells, bursts in a shell of light and a " +
                       "shockwave, and glows on as a nebula. Loops every 18 s.",
                Core = Col.Hex("FFF6E0"), A = Col.Hex("FFF1D0"),
                B = Col.Hex("FF9AC0"), C = Col.Hex("9A5CFF"),
                Rem1 = Col.Hex("FF7FB0"), Rem2 = Col.Hex("7A5CFF") },
            new NovaStyle { Id = "supernova_blue",
                Name = "Blue Hypernova",
                Desc = "A faster, fiercer blue-white explosion. " +
                       "Loops every 12 s.",
                Core = Col.Hex("D8F0FF"), A = Col.Hex("FFFFFF"),
                B = Col.Hex("7FD8FF"), C = Col.Hex("3A4CFF"),
                Rem1 = Col.Hex("5AC8FF"), Rem2 = Col.Hex("3A3AFF"),
                Period = 12f, Speed = 2.4f },
            new NovaStyle { Id = "supernova_crimson",
                Name = "Crimson Nova",
                Desc = "A red giant's slow, deep-red death. " +
                       "Loops every 22 s.",
                Core = Col.Hex("FFB070"), A = Col.Hex("FFE0A0"),
                B = Col.Hex("FF5A3A"), C = Col.Hex("8A1A3A"),
                Rem1 = Col.Hex("FF5A3A"), Rem2 = Col.Hex("C04AA0"),
                Period = 22f, Speed = 1.2f },
            new NovaStyle { Id = "planetary_nebula",
                Name = "Planetary Nebula",
                Desc = "The calm after: nested glowing shells around a " +
                       "tiny white star.",
                Core = Col.Hex("E8F4FF"), A = Col.Hex("5AE0D0"),
                B = Col.Hex("FF6A5A"), C = Col.Hex("7A5CFF"),
                Rem1 = Col.Hex("5AE0D0"), Rem2 = Col.Hex("FF6A5A"),
                Planetary = true },
        };

        /// <summary>
        /// Three gravity well colours in the common (Id, Tag, ColHex) shape, with ids under the
        /// gravitywell_ prefix.
        /// </summary>
        public static readonly (string Id, string Tag, string ColHex)[] Wells =
        {
            ("gravitywell_azure",   "Azure",   "4AB8FF"),
            ("gravitywell_violet",  "Violet",  "A070FF"),
            ("gravitywell_emerald", "Emerald", "4AFFB0"),
        };

        /// <summary>
        /// Three slow well colours under the slowwell_ prefix. Their tags (Null, Dusk, Ash) name
        /// moods rather than hues, and the hex values are muted tones.
        /// </summary>
        public static readonly (string Id, string Tag, string ColHex)[] SlowWells =
        {
            ("slowwell_null","Null","B4B0C8"),
            ("slowwell_dusk","Dusk","9A8CC0"),
            ("slowwell_ash", "Ash", "9FB4AE"),
        };

        /// <summary>
        /// The same three colours as Bridges, reordered as cyan, violet, gold, with ids carrying
        /// the tunnel_ prefix.
        /// </summary>
        public static readonly (string Id, string Tag, string ColHex)[] Tunnels =
        {
            ("tunnel_cyan",   "Cyan",   "5AE6FF"),
            ("tunnel_violet", "Violet", "B57CFF"),
            ("tunnel_gold",   "Gold",   "FFC85A"),
        };

        // ---- World Shatter: a world broken open down to its core ----------------
        public static readonly ShatterStyle[] Shattered =
        {
            new ShatterStyle { Id = "shattered_earth",
                Name = "Shattered Earth",
                Desc = "Our world broken open: green and blue crust split into " +
                       "drifting plates, and a corner cut away to show its " +
                       "molten insides down to the white-hot core.",
                Crust = PlanetSpec.Terra, Core = new Color(1f, 0.55f, 0.18f),
                DustA = Col.Hex("FF9A4A"), DustB = Col.Hex("5A8CFF"),
                Layers = true, Plates = 13 },
            new ShatterStyle { Id = "shattered_verdant",
                Name = "Shattered Verdant World",
                Desc = "A green world cracked over a glowing green heart, " +
                       "its broken pieces and dust caught in a ring around it.",
                Crust = PlanetSpec.Toxic,
                CrustTint = new Color(0.75f, 1f, 0.7f),
                Core = new Color(0.45f, 1f, 0.4f),
                DustA = Col.Hex("7CFF8A"), DustB = Col.Hex("C8FF6A"),
                Ring = true },
            new ShatterStyle { Id = "shattered_rose",
                Name = "Shattered Rose World",
                Desc = "A banded rose world split apart, wrapped in a slowly " +
                       "turning swirl of sparkling rose dust.",
                Crust = PlanetSpec.GasGiant,
                CrustTint = new Color(1f, 0.66f, 0.82f),
                Core = new Color(1f, 0.45f, 0.75f),
                DustA = Col.Hex("FF8AC8"), DustB = Col.Hex("FFD0E8"),
                Sparkle = true },
            new ShatterStyle { Id = "shattered_violet",
                Name = "Shattered Void World",
                Desc = "A near-black world broken open over the void: violet " +
                       "light breathing through its cracks, and a disk of " +
                       "violet matter spiralling round it.",
                Crust = PlanetSpec.Moon,
                CrustTint = new Color(0.32f, 0.2f, 0.48f),
                Core = new Color(0.7f, 0.35f, 1f),
                DustA = Col.Hex("A060FF"), DustB = Col.Hex("FF70E0"),
                Goo = true },
            new ShatterStyle { Id = "shattered_crimson",
                Name = "Shattered Crimson World",
                Desc = "A red world of jagged crags and spikes, torn into " +
                       "plates with rivers of black running between them.",
                Crust = PlanetSpec.Moon,
                CrustTint = new Color(0.78f, 0.16f, 0.1f),
                Core = new Color(0.7f, 0.08f, 0.06f),
                DustA = Col.Hex("C0302A"), DustB = Col.Hex("401018"),
                Spikes = true, Plates = 15 },
        };

        /// <summary>
        /// Cache of Material keyed by string. The readonly modifier fixes only the dictionary
        /// reference, so its contents can change and are shared by every caller for as long as the
        /// class is loaded. The default string comparer makes the keys ordinal and case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Material> TintedBodies
            = new Dictionary<string, Material>();
        /// <summary>
        /// Cache of Material keyed by Color. Dictionary lookups go through Color.Equals, which
        /// compares the four float channels exactly, so two colours that differ in any channel,
        /// however slightly, get separate entries.
        /// </summary>
        private static readonly Dictionary<Color, Material> TintedRocks
            = new Dictionary<Color, Material>();

        // ---- Galaxies: spiral and irregular ------------------------------------
        public static readonly (string Id, string Tag, string Desc,
            float Inc, float Diameter)[] Galaxies =
        {
            ("galaxy_grand", "Grand Spiral Galaxy",
                "An 8 m spiral: 4,500 stars, glowing pink star-forming knots " +
                "and a warm core.", 2.4f, 4.0f),
            ("galaxy_barred", "Barred Spiral Galaxy",
                "A golden bar of old stars with blue arms unwinding from " +
                "its ends.", 2.3f, 3.5f),
            ("galaxy_starburst", "Starburst Galaxy",
                "An irregular cloud of clumps blazing with new blue stars " +
                "and pink gas.", 2.1f, 2.4f),
            ("galaxy_colliding", "Colliding Galaxies",
                "Two spirals tearing at each other, with streams of stars " +
                "between them.", 2.2f, 3.2f),
        };

        // ---- Quasars: beacons with jets ----------------------------------------
        public static readonly (string Id, string Name, string Desc)[] Quasars =
        {
            ("quasar", "Quasar",
                "A blazing core with a spinning disk and two blue jets " +
                "shooting out of it."),
            ("blazar", "Blazar",
                "A quasar aimed almost straight up: violet jets, a flickering " +
                "core."),
            ("magnetar", "Magnetar",
                "A violet star caged in turning loops of magnetic field, " +
                "crackling with sparks."),
        };

        // ---- Gravitational lensing: warped light --------------------------------
        public static readonly (string Id, string Name, string Desc)[] Lenses =
        {
            ("einstein_ring", "Einstein Ring",
                "Light from a far galaxy bent into a perfect ring around the " +
                "one in front. It always faces you, and bends what is behind it."),
            ("einstein_cross", "Einstein Cross",
                "One distant quasar seen four times around a lensing galaxy."),
            ("lensing_arcs", "Lensing Arcs",
                "A cluster of golden galaxies smearing the light behind them " +
                "into blue arcs."),
        };

        /// <summary>
        /// Three descending factors, each 0.035 below the one before: 1, 0.965 and 0.93. The last
        /// is 7% smaller than the first.
        /// </summary>
        public static readonly float[] LayerShell = { 1f, 0.965f, 0.93f };
        /// <summary>
        /// Two telescope finishes, each with only an Id and a display Tag and no colour column. The
        /// Tag for telescope_brass is Bronze, so that id and its tag do not share a word.
        /// </summary>
        public static readonly (string Id, string Tag)[] Telescopes =
        {
            ("telescope_brass", "Bronze"),
            ("telescope_celestial", "Celestial"),
        };

        /// <summary>
        /// Five starfall presets, each setting the A, B and Mist colours. Only some set extras:
        /// Golden Falls and Spiral Star Falls set SparklePoints (8 and 4), Aurora Falls and Spiral
        /// Star Falls each turn on one flag, and Tiered Star Cascade sets Tiers 3 with Height 3.3.
        /// Anything an entry leaves unnamed keeps FallStyle's own defaults.
        /// </summary>
        public static readonly FallStyle[] Falls =
        {
            new FallStyle { Id = "starfall_cascade", Name = "Starry Waterfall",
                Desc = "A 3 m cascade of falling stars that splash into a " +
                       "misty pool.",
                A = Col.Hex("D0E0FF"), B = Col.Hex("B98CFF"),
                Mist = Col.Hex("8FA8FF") },
            new FallStyle { Id = "starfall_golden", Name = "Golden Falls",
                Desc = "Molten-gold starlight pouring into an amber glow.",
                A = Col.Hex("FFF0B0"), B = Col.Hex("FF9A4A"),
                Mist = Col.Hex("FFB860"), SparklePoints = 8 },
            new FallStyle { Id = "starfall_aurora", Name = "Aurora Falls",
                Desc = "Green-to-violet star fall in front of a rippling aurora.",
                A = Col.Hex("8FFFD0"), B = Col.Hex("B070FF"),
                Mist = Col.Hex("60E0B0"), Aurora = true },
            new FallStyle { Id = "starfall_tiered", Name = "Tiered Star Cascade",
                Desc = "Starlight tumbling down three brass ledges.",
                A = Col.Hex("D8ECFF"), B = Col.Hex("7FA8FF"),
                Mist = Col.Hex("7FB8FF"), Tiers = 3, Height = 3.3f },
            new FallStyle { Id = "starfall_spiral", Name = "Spiral Star Falls",
                Desc = "Stars spiralling down a glowing column.",
                A = Col.Hex("E8D8FF"), B = Col.Hex("FF8FD0"),
                Mist = Col.Hex("C080FF"), Spiral = true, SparklePoints = 4 },
        };

        /// <summary>
        /// Five nebula shapes given as (Id, Name, Desc), with no colour column. The RiftColours ids
        /// also start with nebula_, but none of them repeats an Id here.
        /// </summary>
        public static readonly (string Id, string Name, string Desc)[] NebulaForms =
        {
            ("nebula_cloud", "Nebula Cloud", "A drifting cloud of glowing gas with stars inside."),
            ("nebula_pillars", "Nebula Pillars", "Towering columns of gas with bright, star-forming tips."),
            ("nebula_ring", "Ring Nebula", "A glowing smoke ring around a tiny white star."),
            ("nebula_veil", "Nebula Veil", "Thin, wavy filaments of gas, 4 m across."),
            ("nebula_nursery", "Star Nursery", "A gas cloud cradling a cluster of brilliant young stars."),
        };

        /// <summary>
        /// Maps one Material to another, with one entry per source Material instance and the same
        /// shared, growable lifetime as the other caches.
        /// </summary>
        private static readonly Dictionary<Material, Material> StarHide
            = new Dictionary<Material, Material>();

        /// <summary>
        /// Three palettes of two hex colours each. In every row Hex2 is the paler colour of the
        /// pair; for example, Azure pairs 4AB8FF with C8F0FF.
        /// </summary>
        public static readonly (string Tag, string Hex, string Hex2)[] FloraPalettes =
        {
            ("Azure", "4AB8FF", "C8F0FF"),
            ("Violet", "A070FF", "FFB0F0"),
            ("Aurora", "40E8A8", "D8FF9A"),
        };

        /// <summary>
        /// Eight flora pieces as (Id, Tag, Desc, Y, Mark, Fit). In every row Mark is larger than Y,
        /// and Fit has equal X and Z. Starvines is the only row with a negative Y, -1, and its Desc
        /// says to hang it from a ceiling; the other rows range from 0.4 to 2.3.
        /// </summary>
        public static readonly (string Id, string Tag, string Desc, float Y, float Mark,
            Vector3 Fit)[] Flora =
        {
            ("flora_starbloom", "Starbloom",
                "A cosmic flower whose crystal petals slowly open and close, " +
                "shedding glowing pollen.", 0.55f, 0.8f,
                new Vector3(0.8f, 1.1f, 0.8f)),
            ("flora_reeds", "Lumen Reeds",
                "A tuft of glowing reeds that sway, sparks dancing at their " +
                "tips.", 0.5f, 0.8f, new Vector3(1f, 1.2f, 1f)),
            ("flora_mushrooms", "Void Mushrooms",
                "A cluster of mushrooms with glowing, light-speckled caps, " +
                "breathing out spores.", 0.4f, 0.8f,
                new Vector3(1.2f, 0.9f, 1.2f)),
            ("flora_orbweed", "Orbweed",
                "Tall arching stalks, each holding a bobbing orb of light.",
                0.9f, 1.1f, new Vector3(1.4f, 2f, 1.4f)),
            ("flora_shrub", "Starfruit Shrub",
                "A little branching bush of crystal leaves hung with glowing " +
                "starfruit, fireflies drifting around it.", 0.5f, 1f,
                new Vector3(1.4f, 1.1f, 1.4f)),
            ("flora_vines", "Starvines",
                "Hang it from a ceiling: swaying strands of crystal leaves " +
                "with glowing berries.", -1f, 1.3f,
                new Vector3(1.4f, 2.4f, 1.4f)),
            ("flora_willow", "Comet Willow",
                "A weeping tree of glowing bark whose drooping branches drip " +
                "slow streams of starlight.", 1.6f, 2.2f,
                new Vector3(2.8f, 3.2f, 2.8f)),
            ("flora_galaxytree", "Galaxy Tree",
                "A tree of glowing bark reaching up to a slowly turning " +
                "spiral galaxy.", 2.3f, 2.4f,
                new Vector3(3f, 3.8f, 3f)),
        };

        // ---- Cosmos Garden: walkable starlight pieces ---------------------------
        public static readonly (string Id, string Tag, string Desc, float Y, float Mark,
            Vector3 Fit)[] Garden =
        {
            ("flora_startree", "Constellation Tree",
                "A tree drawn in starlight: fine glowing branches joining " +
                "bright stars, under a canopy of tiny stars that twinkle " +
                "one by one.", 2f, 2.6f, new Vector3(2.6f, 3.4f, 2.6f)),
            ("flora_glasswood", "Glasswood Tree",
                "A tree of clear tinted crystal with frosted glass leaves, a " +
                "few stars caught in its canopy.", 1.8f, 2.4f,
                new Vector3(2.4f, 3.2f, 2.4f)),
            ("flora_bonsai", "Nebula Bonsai",
                "A little gnarled tree in a stone pot, its canopy made of " +
                "soft drifting nebula clouds.", 0.45f, 0.7f,
                new Vector3(0.8f, 0.9f, 0.8f)),
            ("flora_pond", "Moonlotus Pond",
                "A still pool that holds a sky full of stars, with lily pads " +
                "and lotus flowers that open at night and close by day. " +
                "Decorative: you can walk on it.", 0.2f, 1.6f, Vector3.zero),
            ("garden_lantern", "Starlantern Hook",
                "An iron garden hook with two glass seed-pod lanterns swaying " +
                "from it, each with a warm light inside.", 1.2f, 1.3f,
                new Vector3(1.2f, 2f, 0.6f)),
            ("garden_grass", "Stardust Grass",
                "A 2 x 2 m patch of short dark grass with glowing tips and " +
                "motes drifting up. Snaps edge to edge to cover a garden.",
                0.15f, 1.4f, new Vector3(2f, 0.4f, 2f)),
            ("garden_arch", "Starvine Arch",
                "A stone garden arch to walk through, overgrown with " +
                "Starvines and glowing buds.", 1.9f, 2.6f, Vector3.zero),
            ("garden_stones", "Rune Stepping Stones",
                "Three flat stones for a garden path, with runes and cracks " +
                "glowing faintly in them. Snaps end to end.", 0.1f, 1.2f,
                Vector3.zero),
        };

        /// <summary>
        /// Cache of Material keyed by Color, using the same exact per-channel key comparison as
        /// TintedRocks.
        /// </summary>
        private static readonly Dictionary<Color, Material> LeafMats
            = new Dictionary<Color, Material>();
        /// <summary>
        /// A second Color-keyed Material cache, kept apart from LeafMats, so the same Color can map
        /// to different materials in the two caches.
        /// </summary>
        private static readonly Dictionary<Color, Material> PondMats
            = new Dictionary<Color, Material>();
    }
}
