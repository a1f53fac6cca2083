/*
 * Maps a build piece's prefab name to its material list as Jotunn RequirementConfig entries. For
 * strips the mod prefix and prices lamps by a size suffix. It then tries exact names in a switch,
 * then a chain of prefix tests where the first match returns, and finally falls back to one eye
 * and one crystal. Exact names are checked before prefixes, and longer prefixes sit above shorter
 * ones, so moving a test changes the price of other pieces. Celestial prices panel shapes
 * separately, and every list is built by C.
 */
using System.Linq;
using Jotunn.Configs;

namespace AlviLin
{
    /// <summary>
    /// The build costs. Four colours of material: marble, crystal, core
    /// and eye, with bronze, stone and a few vanilla parts besides.
    /// </summary>
    internal static class CosmosCosts
    {
        /// <summary>
        /// Item prefab names written into RequirementConfig.Item; the rarer materials appear as
        /// inline string literals instead.
        /// </summary>
        private const string Marble = "BlackMarble";
        private const string Crystal = "Crystal";
        private const string Core = "SurtlingCore";
        private const string Eye = "GreydwarfEye";
        private const string Bronze = "Bronze";
        private const string Stone = "Stone";

        /// <summary>
        /// Cost multiplier; 1 is vanilla.
        /// </summary>
        public static float Multiplier = 1f;

        /// <summary>
        /// Turns (item, amount) pairs into requirements in the given order, with Recover set so the
        /// materials come back when the piece is dismantled. Amounts are copied unchanged: C((Core,
        /// 2), (Eye, 2)) gives two entries, two cores and two eyes.
        /// </summary>
        private static RequirementConfig[] C(params (string, int)[] parts) =>
            parts.Select(p => new RequirementConfig
            {
                Item = p.Item1,
                Amount = p.Item2,
                Recover = true,
            }).ToArray();

        public static RequirementConfig[] For(string prefab)
        {
            // Replace drops every occurrence of the prefix, not just a leading one:
            // "alvilin_lamp_x3" becomes "lamp_x3", and a name without the prefix passes through
            // unchanged.
            string n = prefab.Replace("alvilin_", "");

            if (n.StartsWith("lamp_"))
            {
                // Size tier from the suffix: "lamp_gold_x8" gives 3 cores and 3 eyes,
                // "lamp_gold_x3" gives 2, and any other lamp gives 1. Lamps return here, so no
                // later rule ever sees a lamp_ name.
                int t = n.EndsWith("_x8") ? 3 : n.EndsWith("_x3") ? 2 : 1;
                return C((Core, t), (Eye, t));
            }

            // Whole-name matches win over any prefix rule below that would also fit; without this
            // order, star_ would price "star_tile" at one eye and one crystal instead of marble.
            switch (n)
            {
                case "binary":            return C((Core, 2), (Eye, 2));
                case "orrery":            return C((Core, 2), (Eye, 2), (Bronze, 1));
                case "orrery_x4":         return C((Core, 4), (Eye, 4), (Bronze, 2));
                case "armillary":         return C((Core, 1), (Eye, 1), (Bronze, 1));
                case "chandelier":        return C((Core, 1), (Eye, 2), (Bronze, 1));
                case "worldmap":          return C((Eye, 1), (Crystal, 1), (Bronze, 1));

                case "planetarium":       return C((Marble, 10), (Crystal, 2));
                case "star_tile":
                case "star_pillar":       return C((Marble, 5), (Crystal, 1));
                case "observers_dais":    return C((Marble, 5), (Crystal, 1), (Bronze, 1));
                case "nebula_rift":       return C((Marble, 5), (Crystal, 1), (Eye, 2));

                // eyes and crystal work
                case "canopy":
                case "aurora":
                case "starfall":
                case "constellations":
                case "cluster":
                case "living_constellation":
                case "constellation_chart":
                    return C((Eye, 2), (Crystal, 1));
                case "night_sky":
                case "milky_way":         return C((Eye, 4), (Crystal, 2));
                case "star_pulsar":
                case "star_binary":       return C((Eye, 2), (Crystal, 1));
                case "comet":             return C((Crystal, 1), (Eye, 1));

                // stone builds the worlds
                case "asteroid":          return C((Stone, 5));
                case "belt":              return C((Stone, 15), (Core, 1));
                case "meteorite":         return C((Stone, 8), (Core, 1));
                case "meteor_ice":        return C((Stone, 8), (Crystal, 1));
                case "field_frozen":      return C((Stone, 20), (Crystal, 2));
                case "field_shattered":   return C((Stone, 20), (Core, 2));
                case "shattered_earth":   return C((Stone, 20), (Core, 2), (Eye, 2));
                case "meteor_shower":     return C((Core, 2));

                // core heavy
                case "blackhole":         return C((Core, 2), (Crystal, 1));
                case "galaxy":            return C((Core, 1), (Eye, 2));
                case "planetary_nebula":  return C((Core, 1), (Crystal, 2));
            }

            // Prefix rules, tested top to bottom, where the first match returns. The specific
            // flora_ prefixes must stay above the bare flora_ at the end of this group, which
            // takes any other flora piece for two thistle and one crystal.
            if (n.StartsWith("flora_startree"))      return C((Crystal, 3), (Eye, 3), ("Resin", 2));
            if (n.StartsWith("flora_glasswood"))     return C((Crystal, 6), ("FineWood", 4));
            if (n.StartsWith("flora_bonsai"))        return C((Stone, 4), ("Thistle", 2), (Crystal, 1));
            if (n.StartsWith("flora_pond"))          return C((Stone, 10), ("Thistle", 2), (Crystal, 2));
            if (n.StartsWith("garden_lantern"))      return C((Bronze, 1), (Crystal, 2), ("Resin", 2));
            if (n.StartsWith("garden_grass"))        return C(("Thistle", 1), (Crystal, 1));
            if (n.StartsWith("garden_arch"))         return C((Stone, 12), ("Thistle", 2), (Crystal, 2));
            if (n.StartsWith("garden_stones"))       return C((Stone, 6), (Crystal, 1));
            if (n.StartsWith("flora_mushrooms"))     return C(("MushroomBlue", 2), (Crystal, 1));
            if (n.StartsWith("flora_shrub") || n.StartsWith("flora_vines"))
                return C(("Thistle", 2), ("Resin", 2), (Crystal, 1));
            if (n.StartsWith("flora_willow") || n.StartsWith("flora_galaxytree"))
                return C(("FineWood", 10), (Crystal, 2), (Eye, 2));
            if (n.StartsWith("flora_"))
                return C(("Thistle", 2), (Crystal, 1));

            if (n.StartsWith("gravitywell_"))         return C((Crystal, 4), (Core, 4), (Eye, 2));
            if (n.StartsWith("slowwell_"))            return C(("Feathers", 6), (Crystal, 3), (Eye, 2));
            if (n.StartsWith("beam_clearlight"))      return C(("Wisp", 3), (Crystal, 3));
            if (n.StartsWith("beam_warmth"))          return C((Core, 2), (Crystal, 2), ("Resin", 4));
            if (n.StartsWith("launchpad_"))           return C(("Feathers", 4), (Crystal, 2), (Core, 1));
            if (n.StartsWith("launchramp_"))          return C(("Feathers", 4), (Crystal, 2), (Core, 1));
            if (n.StartsWith("bridge_"))              return C((Crystal, 4), (Eye, 2));

            if (n.StartsWith("searchlight_"))         return C((Crystal, 2), (Core, 1), (Bronze, 1));
            if (n == "sun_bright")    return C((Core, 3), (Crystal, 3));
            if (n == "sun_fiery")     return C((Core, 4), (Crystal, 1));
            if (n == "polychrome")    return C((Crystal, 6), (Core, 2), (Eye, 2));
            if (n.StartsWith("laser_"))               return C((Crystal, 2), (Eye, 1));
            if (n == "slitdome")      return C(("Iron", 10), (Bronze, 2), (Crystal, 2));

            if (n == "tower_wall")    return C(("Iron", 3), (Stone, 4));
            if (n == "spiral_stair")  return C(("Iron", 6), (Bronze, 2));
            // No underscore here, so "railing" itself and any name that begins with it cost one
            // bronze.
            if (n.StartsWith("railing"))              return C((Bronze, 1));
            if (n.StartsWith("window_"))              return C(("Iron", 1), (Crystal, 2), (Eye, 1));
            if (n == "zodiac_floor")  return C(("Iron", 4), (Bronze, 2));

            // great_telescope is matched by its full name; it does not start with telescope_, so
            // the later prefix rule never applies to it.
            if (n == "great_telescope")              return C(("Iron", 6), (Bronze, 4), (Crystal, 3));
            if (n == "astro_clock")                  return C(("Iron", 2), (Bronze, 3), (Crystal, 1));
            if (n == "celestial_globe")              return C((Bronze, 3), (Crystal, 2), (Eye, 1));
            if (n == "astro_desk")                   return C(("FineWood", 6), (Bronze, 2), ("Resin", 1));

            if (n.StartsWith("skylayer_"))            return C((Crystal, 2), (Eye, 2));

            if (n.StartsWith("panorama_"))            return C((Marble, 20), (Crystal, 4), (Eye, 4));
            // Size-specific dome prefixes sit before the general skydome_. "skydome_small_blue"
            // stops at 8 marble, while "skydome_blue" falls through to 20. skyceiling_small_
            // likewise precedes skyceiling_.
            if (n.StartsWith("skydome_large_"))       return C((Marble, 40), (Crystal, 8), (Eye, 8));
            if (n.StartsWith("skydome_small_"))       return C((Marble, 8), (Crystal, 2), (Eye, 2));
            if (n.StartsWith("skydome_"))             return C((Marble, 20), (Crystal, 4), (Eye, 4));
            if (n.StartsWith("skyceiling_small_"))   return C((Eye, 1), (Crystal, 1));
            if (n == "dome_frame")                    return C((Marble, 16), (Crystal, 2));
            if (n == "oculus_roof")                   return C((Marble, 20), (Bronze, 1));
            if (n.StartsWith("skyceiling_"))          return C((Eye, 3), (Crystal, 2));
            if (n.StartsWith("telescope_"))           return C((Bronze, 4), (Crystal, 2));
            if (n.StartsWith("tunnel_"))              return C((Crystal, 2), (Eye, 2), (Core, 1));

            if (n.StartsWith("beacon_"))              return C((Crystal, 6), (Core, 3));
            // The switch matches only these exact names. This rule catches longer variants such as
            // "star_pulsar_red" at the same price, before the cheaper star_ rule below.
            if (n.StartsWith("star_pulsar") || n.StartsWith("star_binary") || n.StartsWith("constellation_chart"))
                                                      return C((Eye, 2), (Crystal, 1));

            if (n.StartsWith("crystal_"))             return C((Crystal, 3));
            if (n.StartsWith("grove_"))               return C(("TrophyDeer", 1), (Crystal, 4), (Eye, 2));
            // Catches any star_ name not matched earlier: "star_tile_2" costs one eye and one
            // crystal, unlike the exact "star_tile". "starfall_" names do not match, because the
            // character after "star" is not an underscore.
            if (n.StartsWith("star_"))                return C((Eye, 1), (Crystal, 1));
            if (n.StartsWith("starfall_"))            return C((Eye, 2), (Crystal, 1));
            // nebula_rift_ must precede nebula_, which would otherwise price a rift variant at
            // three eyes and a crystal with no marble.
            if (n.StartsWith("nebula_rift_"))         return C((Marble, 5), (Crystal, 1), (Eye, 2));
            if (n.StartsWith("nebula_"))              return C((Eye, 3), (Crystal, 1));
            if (n.StartsWith("shattered_"))           return C((Stone, 20), (Core, 2), (Crystal, 1));
            // field_plain_ comes first so those pieces skip the core that field_ adds. The exact
            // names field_frozen and field_shattered are already priced in the switch.
            if (n.StartsWith("field_plain_"))         return C((Stone, 20));
            if (n.StartsWith("field_"))               return C((Stone, 20), (Core, 1));
            if (n.StartsWith("meteor_"))              return C((Stone, 8), (Core, 1));
            if (n.StartsWith("supernova"))            return C((Core, 2), (Crystal, 2));
            // Plain "galaxy" is priced in the switch at one core and two eyes; prefixed variants
            // here cost two cores and four eyes.
            if (n.StartsWith("galaxy_"))              return C((Core, 2), (Eye, 4));
            if (n == "quasar" || n == "blazar" || n == "magnetar") return C((Core, 2), (Crystal, 2));
            if (n.StartsWith("einstein_") || n == "lensing_arcs")  return C((Core, 1), (Crystal, 2));

            // everything else: one eye's worth
            return C((Eye, 1), (Crystal, 1));
        }

        /// <summary>
        /// Celestial panels, one price per shape: the 8x8 floor costs more,
        /// every other shape the same.
        /// </summary>
        public static RequirementConfig[] Celestial(string shapeId)
        {
            // Exact, case-sensitive comparison: only "floor_8x8" gets 20 marble and 2 crystal, and
            // any other id, null included, gets 5 marble and 1 crystal.
            return shapeId == "floor_8x8"
                ? C((Marble, 20), (Crystal, 2))
                : C((Marble, 5), (Crystal, 1));
        }
    }
}
