/*
 * Builds the full list of placeable piece definitions for starlight, deep-space, observatory,
 * flora, sky-layer and utility pieces. Defs walks tables from CosmosBuild, Sky, SkyLayers,
 * SkyDomePainter and Panorama. It turns each entry into a CosmosPieceDef through the factory D,
 * and many entries into one def per color, palette or size, then adjusts handles, colliders and
 * flags piece by piece. Build and Icon are stored as lambdas, so no geometry or sprite is produced
 * until other code invokes them. DomeHandle, Sized and Badge add sizing and badge data to dome
 * defs, and AtRadius clones a def that went through Sized so it can be built at another radius.
 */
using System.Collections.Generic;
using System.Text;
using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    // Sky pieces turn the procedural stars into buildable things.
    internal static class SkyPieces
    {
        /// <summary>
        /// Category names handed to D as the def's Category. Searchlights, both suns, Polychrome
        /// and the laser links pass null instead of any of these. The Sky Region anchor shares
        /// SkyLayersTab with the middle kind of sky layer.
        /// </summary>
        public const string Starlight = "Cosmos Starlight";
        public const string DeepSpace = "Cosmos Deep Space";
        public const string Flora = "Cosmos Flora";
        public const string Observatory = "Cosmos Observatory";
        public const string SkyPlanets = "Cosmos Sky Planets";
        public const string SkyLayersTab = "Cosmos Sky Layers";
        public const string SkyClouds = "Cosmos Sky Clouds";
        public const string Utility = "Cosmos Utility";

        /// <summary>
        /// Common factory for every def in Defs. The prefab name is the id with a fixed prefix, so
        /// "star_pulsar" becomes "alvilin_star_pulsar"; ids must stay distinct across the whole
        /// list for prefab names to differ. The collider center doubles as the first Focus, and
        /// pieces that need other framing overwrite Focus afterward. NonSolid starts true, and
        /// solid pieces flip it and add a BoxSize. When viewDir is omitted, as for the stars and
        /// the novae, the view direction falls back to (0, 0.25, -1).
        /// </summary>
        private static CosmosPieceDef D(string id, string name, string desc, string category,
            System.Action<GameObject> build, System.Func<Sprite> icon, Vector3 center, float colliderRadius,
            float viewRadius, Vector3? viewDir = null) => new CosmosPieceDef
        {
            Prefab = "alvilin_" + id,
            Name = name,
            Description = desc,
            Category = category,
            NonSolid = true,
            Build = build,
            Icon = icon,
            ColliderCenter = center,
            ColliderRadius = colliderRadius,
            Focus = center,
            FocusRadius = viewRadius,
            ViewDir = viewDir ?? new Vector3(0, 0.25f, -1),
        };

        /// <summary>
        /// Forwards a key and an image factory to CosmosAssets.SkyIcon; make is passed along
        /// without being called. Several defs share a key. All three sizes of a biome dome use
        /// "panorama_" plus the scene id. Non-moon asteroid fields share "asteroid_field",
        /// planetary novae share "planetary_nebula", and quasars other than kind 2 share "quasar".
        /// </summary>
        private static Sprite Icon(string key, System.Func<Image> make) => CosmosAssets.SkyIcon(key, make);

        // Tag a def with a build function that takes a radius.
        private static void Sized(CosmosPieceDef def, float radius, System.Action<GameObject, float> build)
        {
            // Stores the radius-taking builder and its default radius. AtRadius invokes
            // BuildSized, so only defs passed through here should be handed to it: the sky, biome,
            // open and stone domes.
            def.BuildSized = build;
            def.SizedRadius = radius;
        }

        // A copy of a sized def that builds at radius R.
        internal static CosmosPieceDef AtRadius(CosmosPieceDef def, float R)
        {
            // Works on def.Clone() rather than def, then points the clone's Build at the sized
            // builder with the new radius. DomeHandle reruns with the 3 m drum every Sized def
            // uses. For R = 6 the door width is 3.6, clamped to 2.4; the handle center sits at 3 +
            // min(2.7, 3) = 5.7; and the base becomes 12 across and 9 tall.
            var r = def.Clone();
            // The lambda reads def, not r, so it calls the sized builder stored on the def passed
            // in. R is captured separately for each call of AtRadius.
            r.Build = go => def.BuildSized(go, R);
            r.SizedRadius = R;
            DomeHandle(r, 3, R);
            return r;
        }

        // The icon badge: a label on top, the size below, in the family color.
        private static void Badge(CosmosPieceDef def, string top, string size, Color color)
        {
            // Stores the two badge texts and the color. The size text arrives already compact,
            // such as "16m", or a tier label with its space removed.
            def.BadgeTop = top;
            def.BadgeSize = size;
            def.BadgeColor = color;
        }

        // The targeting handle of a dome; with a drum, also its base size.
        private static void DomeHandle(CosmosPieceDef def, float drum, float radius)
        {
            // Handle width is 60 percent of the radius, kept within 1.2 to 2.4 m. Radius 2 gives
            // 1.2 and radius 4 gives 2.4; radius 8 or 12 also caps at 2.4. Every dome size placed
            // in Defs therefore gets the same 2.4 m handle.
            float doorW = Mathf.Clamp(radius * 0.6f, 1.2f, 2.4f);
            // The box is half as tall as it is wide: 2.4 x 1.2 x 2.4 for every radius used in
            // Defs.
            def.TargetBox = new Vector3(doorW, doorW * 0.5f, doorW);
            // Height is the drum plus 45 percent of the radius, with that added part capped at 3
            // m. With a 3 m drum, radius 4 gives 4.8 and radius 8 or 12 gives 6. A sky layer with
            // no drum and radius 8 gives 3.
            def.TargetCenter = new Vector3(0, drum + Mathf.Min(radius * 0.45f, 3f), 0);

            // With a drum, the base spans the full diameter and stands drum plus radius tall.
            // Radii 4, 8 and 12 give 8 x 7, 16 x 11 and 24 x 15, the roof heights the dome
            // descriptions quote. With drum 0 nothing is set here, which is why the sky layers
            // assign BaseAcross themselves.
            if (drum > 0) { def.BaseAcross = radius * 2f; def.BaseTall = drum + radius; }
        }

        /// <summary>
        /// Turns a display name into an id suffix. It lowercases, splits at '&amp;' and drops empty
        /// pieces, keeps only letters and digits, and joins the pieces with underscores. "Rose
        /// &amp; Gold" becomes "rose_gold". "Deep Blue" becomes "deepblue", because spaces are
        /// dropped rather than replaced.
        /// </summary>
        private static string Slug(string name)
        {
            var sb = new StringBuilder();
            foreach (var word in name.ToLowerInvariant().Split(new[] { '&' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // The separator goes in before every piece after the first, even a piece that
                // keeps no characters: "a & - & b" yields "a__b".
                if (sb.Length > 0) sb.Append('_');
                foreach (char c in word) if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a new list on each call and appends defs section by section in a fixed order.
        /// Values the Build and Icon lambdas need are first copied into locals declared inside each
        /// loop body.
        /// </summary>
        public static List<CosmosPieceDef> Defs()
        {
            var defs = new List<CosmosPieceDef>();

            // Stars: every shape in every star color. The last field is the view radius.
            var stars = new (string id, string name, string desc, int kind, Col color, float shine)[]
            {
                ("star_twinkling", "Twinkling Star", "A soft round star that breathes in and out.", 0, Col.Hex("F4F6FF"), 1.0f),
                ("star_fourpoint", "Four-Point Star", "A crisp four-point sparkle, slowly turning.", 4, Col.Hex("F4F6FF"), 0.9f),
                ("star_eightpoint", "Eight-Point Star", "A brilliant eight-point flare with two counter-turning layers of spikes.", 8, Col.Hex("FFD27A"), 1.1f),
                ("star_pulsar", "Pulsar", "A spinning star sweeping two lighthouse beams around.", 4, Col.Hex("8FC4FF"), 2.8f),
                ("star_binary", "Binary Stars", "A colored star and a white companion circling each other.", 4, Col.Hex("FF8FB8"), 1.0f),
                ("star_burst", "Star Burst", "A knot of sparkles blinking in and out of view.", 4, Col.Hex("B98CFF"), 1.1f),
                ("star_shooting", "Shooting Stars", "Shooting stars streak past a small guiding star, again and again.", 4, Col.Hex("FFFFFF"), 2.6f),
            };
            // Each row of the star table expands into one def per entry of Sky.StarColors.
            for (int i = 0; i < stars.Length; i++)
            {
                // The build kind is the row index 0 to 6, while the row's own kind field (0, 4 or
                // 8) only chooses the icon's point count. Copies such as kind and color are needed
                // because a for-loop variable is one variable shared by all iterations. A lambda
                // capturing i or c directly would see its final value when it runs later.
                int kind = i;
                var s = stars[i];
                // Index 6 is the seventh row, the shooting stars, whose collider and focus sit at
                // 2.0 instead of 1.5. Reordering the table changes which row gets this.
                float y = kind == 6 ? 2.0f : 1.5f; // shooting stars sit high
                for (int c = 0; c < Sky.StarColors.Length; c++)
                {
                    int color = c;
                    // The first color keeps the bare id and later colors get a slug suffix. A
                    // color named "Ice Blue" on the pulsar row would give "star_pulsar_iceblue".
                    string id = c == 0 ? s.id : s.id + "_" + Slug(Sky.StarColors[c].Item1);
                    // The row's shine value is passed as the view radius, and no view direction is
                    // given, so D's default applies.
                    var starDef = D(id,
                        s.name + " (" + Sky.StarColors[c].Item1 + ")", s.desc, Starlight,
                        go => CosmosBuild.SkyStar(go, kind, color),
                        () => Icon(id, () => Sky.StarIcon(128, s.kind, Sky.StarColors[color].Item2)),
                        new Vector3(0, y, 0), 0.3f, s.shine);
                    // Only the first color of each star is kept for the booth; the other colors
                    // are skipped there.
                    starDef.BoothSkip = c > 0;
                    defs.Add(starDef);
                }
            }

            foreach (var fall in CosmosBuild.Falls)
            {
                var style = fall;
                // Falls are centered halfway up, with a view radius of 0.62 times the height. A 10
                // m fall gets its center at 5 and a view radius of 6.2, and is viewed from a
                // direction turned off the default axis.
                var waterfall = D(fall.Id, fall.Name, fall.Desc, Starlight,
                    go => CosmosBuild.Waterfall(go, style),
                    () => Icon(style.Id, () => Sky.WaterfallIcon(128, style.A, style.B)),
                    new Vector3(0, fall.Height * 0.5f, 0), 0.5f, fall.Height * 0.62f,
                    new Vector3(0.35f, 0.1f, 1f));
                // The handle box covers the whole fall; a spiral one stays narrow.
                waterfall.TargetBox = fall.Spiral
                    ? new Vector3(1.4f, fall.Height + 0.3f, 1.4f)
                    : new Vector3(fall.Width + 0.6f, fall.Height + 0.3f, 1.2f);
                defs.Add(waterfall);
            }

            // Nebulas: every form in every palette, each its own entry.
            for (int form = 0; form < CosmosBuild.NebulaForms.Length; form++)
            {
                // form2 and palette are copies for the build and icon lambdas. The other arguments
                // use form and p directly, because they are evaluated right away.
                int form2 = form;
                var (fid, fname, fdesc) = CosmosBuild.NebulaForms[form];
                // Each form supplies its own center height, which becomes both the collider center
                // and the focus.
                float cy = CosmosBuild.NebulaCenterY(form);
                for (int p = 0; p < Sky.NebulaPalettes.Length; p++)
                {
                    int palette = p;
                    // As with stars, palette 0 keeps the bare form id and later palettes add the
                    // palette name's slug.
                    string id = p == 0 ? fid : fid + "_" + Slug(Sky.NebulaPalettes[p].Name);
                    // Form 3, which also gets the widest handle box below, has a view radius of
                    // 2.3 instead of 1.9. The box chain covers forms 0 to 3, and any further form
                    // falls back to 2.6 x 1.6 x 1.8.
                    var neb = D(id, fname + " (" + Sky.NebulaPalettes[p].Name + ")", fdesc, Starlight,
                        go => CosmosBuild.Nebula(go, form2, palette),
                        () => Icon(id, () => Sky.NebulaIcon(128, Sky.NebulaPalettes[palette], form2)),
                        new Vector3(0, cy, 0), 0.6f, form == 3 ? 2.3f : 1.9f, new Vector3(0, 0.1f, -1));
                    // The handle box follows each form's shape.
                    neb.TargetBox = form == 0 ? new Vector3(3.0f, 1.8f, 2.1f)
                        : form == 1 ? new Vector3(3.2f, 3.6f, 1.4f)
                        : form == 2 ? new Vector3(2.8f, 2.8f, 0.9f)
                        : form == 3 ? new Vector3(4.4f, 2.6f, 0.9f)
                        : new Vector3(2.6f, 1.6f, 1.8f);
                    // Only palette 0 of each form is kept for the booth.
                    neb.BoothSkip = p > 0;
                    defs.Add(neb);
                }
            }

            // Constellation charts: one glowing figure, each star in its own
            // color. The night sky ceiling hangs all eight at once.
            for (int f = 0; f < Sky.Figures.Length; f++)
            {
                int fig = f;
                // The first figure gets the plain "constellation_chart" id; later figures append
                // the figure name's slug.
                string id = f == 0 ? "constellation_chart" : "constellation_chart_" + Slug(Sky.Figures[f].Name);
                var f0 = D(id, "Constellation: " + Sky.Figures[f].Name,
                    Sky.Figures[f].Name + " as a floating star chart, with each star in its real color.",
                    Starlight, go => CosmosBuild.ConstellationChart(go, fig),
                    () => Icon(id, () => Sky.FigureIcon(128, Sky.Figures[fig])),
                    new Vector3(0, 1.8f, 0), 0.4f, 1.4f, new Vector3(0, 0.05f, 1));
                // A 2.4 m square handle only 0.4 deep, for a chart that is flat.
                f0.TargetBox = new Vector3(2.4f, 2.4f, 0.4f);
                // Only the first figure's chart is kept for the booth.
                f0.BoothSkip = f > 0;
                defs.Add(f0);
            }
            // The ceiling's icon draws Sky.Figures[1], so the figure table needs at least two
            // entries.
            var night = D("night_sky", "Night Sky Ceiling",
                "Hang it from a ceiling: all eight constellations overhead among twinkling stars, 6 m across.",
                Starlight, CosmosBuild.NightSkyCeiling,
                () => Icon("night_sky", () => Sky.FigureIcon(128, Sky.Figures[1])),
                new Vector3(0, -0.15f, 0), 0.3f, 3.6f, new Vector3(0, -1, -0.35f));
            // Focus moves below the collider center, from -0.15 to -0.4, so the view frames a
            // point further below the attachment height.
            night.Focus = new Vector3(0, -0.4f, 0);
            // The handle is a wide, shallow slab, 6.6 x 0.6 x 3.4.
            night.TargetBox = new Vector3(6.6f, 0.6f, 3.4f);
            defs.Add(night);
            // Same ceiling-hung setup as the night sky. Its icon is read from
            // CosmosAssets.GalaxyIcon each time the icon function runs.
            var band = D("milky_way", "Milky Way Band", "Hang it from a ceiling: a 7 m band of thousands of stars and colored dust.",
                Starlight, CosmosBuild.MilkyWay, () => CosmosAssets.GalaxyIcon,
                new Vector3(0, -0.15f, 0), 0.3f, 3.8f, new Vector3(0, -1, -0.35f));
            // Focus drops to -0.45, slightly lower than the night sky's.
            band.Focus = new Vector3(0, -0.45f, 0);
            band.TargetBox = new Vector3(7.0f, 0.5f, 1.4f);
            defs.Add(band);

            // Utility: travel beacons, one network per color.
            for (int c = 0; c < CosmosBuild.Beacons.Length; c++)
            {
                int channel = c;
                var (id, name, hex) = CosmosBuild.Beacons[c];
                // One def per beacon color. The color name appears in the display name and,
                // lowercased, inside the description.
                var b = D(id, "Light Beacon (" + name + ")",
                    "A pillar of " + name.ToLowerInvariant() + " light for travel around your base. E: travel to the next " + name + " beacon within range. Shift+E: name it (beacons are visited in name order). Each color is its own network. Everything can travel, ores included.",
                    Utility, go => CosmosBuild.Beacon(go, channel),
                    () => Icon(id, () => Sky.StarIcon(128, 4, Col.Hex(hex))),
                    new Vector3(0, 0.6f, 0), 0.6f, 2.2f, new Vector3(0, 0.3f, -1));
                // Beacons are solid. The 1.4 x 0.9 x 1.4 box is centered at 0.45, which puts its
                // bottom at the origin and its top at 0.9. Focus is raised to 1, just above that
                // box.
                b.NonSolid = false;
                b.BoxSize = new Vector3(1.4f, 0.9f, 1.4f);
                b.ColliderCenter = new Vector3(0, 0.45f, 0);
                b.Focus = new Vector3(0, 1f, 0);
                b.Anchored = true;
                defs.Add(b);
            }
            for (int c = 0; c < CosmosBuild.Tunnels.Length; c++)
            {
                int kind = c;
                var (id, name, hex) = CosmosBuild.Tunnels[c];
                // Each tunnel def builds a 4 m segment through Build. BuildLength builds the same
                // kind at any length, and BaseLength records the 4 m default, matching the 4 m
                // steps the description gives.
                var t = D(id, "Hyperlight Tunnel (" + name + ")",
                    "A 4 m tube of light you walk through. Run the way its lights zoom and you go faster; against them, normal speed. Segments snap end to end, and Shift + [ / ] makes one longer or shorter, 4 m at a time.",
                    Utility, go => CosmosBuild.Tunnel(go, kind, 4f),
                    () => Icon(id, () => Sky.EinsteinRingIcon(128)),
                    new Vector3(0, 1.5f, 0), 0.6f, 2.6f, new Vector3(0.6f, 0.15f, -1));
                t.TargetBox = new Vector3(3.4f, 3.2f, 4.0f);
                // kind is captured per iteration, so the length builder keeps this tunnel's color.
                t.BuildLength = (go, L) => CosmosBuild.Tunnel(go, kind, L);
                t.BaseLength = 4f;
                defs.Add(t);
            }

            // The grove's build runs the crystal builder for crystal kind 1, then adds a StarHerd
            // component to the same object. Its icon is the matching CrystalIcons entry.
            var herd = D("grove_stardeer", "Starlight Grove",
                "A frost-crystal grove that a small herd of Starlight Deer call home: calm deer of dusk-blue hide with crystal antlers, trailing stardust. Up to three live around it, and a new one wanders in now and then while there are fewer. Remove the grove and they go too.",
                Flora, go => { CosmosBuild.Crystal(go, 1); go.AddComponent<StarHerd>(); },
                () => CosmosAssets.CrystalIcons[1],
                new Vector3(0, 0.45f, 0), 0.45f, 0.75f, new Vector3(0, 0.3f, -1));
            // D never sets Anchored, so pieces that skip this assignment keep whatever
            // CosmosPieceDef starts with.
            herd.Anchored = true;
            defs.Add(herd);

            // Movement aids: gravity and slowfall wells, utility beams, launch
            // pads and ramps, and hard-light bridges.
            for (int c = 0; c < CosmosBuild.Wells.Length; c++)
            {
                int kind = c;
                var (id, name, hex) = CosmosBuild.Wells[c];
                // Gravity wells and slowfall wells differ in builder and icon point count (8
                // against 4). They share the same center, view radius and 3.6 x 3 x 3.6 handle.
                var w = D(id, "Gravity Well (" + name + ")",
                    "A 12 m beam of low gravity. Step in and float up like in water, hovering near the top. Jump to rise faster, crouch to sink, steer freely. No fall damage for a moment after you leave.",
                    Utility, go => CosmosBuild.GravityWellPiece(go, kind),
                    () => Icon(id, () => Sky.StarIcon(128, 8, Col.Hex(hex))),
                    new Vector3(0, 1.5f, 0), 0.6f, 4f, new Vector3(0, 0.2f, -1));
                w.TargetBox = new Vector3(3.6f, 3f, 3.6f);
                w.Anchored = true;
                defs.Add(w);
            }
            for (int c = 0; c < CosmosBuild.SlowWells.Length; c++)
            {
                int kind = c;
                var (id, name, hex) = CosmosBuild.SlowWells[c];
                var w = D(id, "Slowfall Well (" + name + ")",
                    "A 12 m column of nullified gravity. Inside it you fall slowly, like wearing a feather cape: jump off a ledge and drift down. Crouch to drop normally. No fall damage for a moment after you leave.",
                    Utility, go => CosmosBuild.SlowfallWellPiece(go, kind),
                    () => Icon(id, () => Sky.StarIcon(128, 4, Col.Hex(hex))),
                    new Vector3(0, 1.5f, 0), 0.6f, 4f, new Vector3(0, 0.2f, -1));
                w.TargetBox = new Vector3(3.6f, 3f, 3.6f);
                w.Anchored = true;
                defs.Add(w);
            }
            for (int c = 0; c < CosmosBuild.UtilityBeams.Length; c++)
            {
                int index = c;
                // The fourth tuple field is ignored here. The display name and description come
                // straight from the table, not from a fixed template.
                var (id, name, hex, _, desc) = CosmosBuild.UtilityBeams[c];
                var beam = D(id, name, desc, Utility,
                    go => CosmosBuild.UtilityBeam(go, index),
                    () => Icon(id, () => Sky.StarIcon(128, 4, Col.Hex(hex))),
                    new Vector3(0, 1.2f, 0), 0.5f, 3f, new Vector3(0, 0.2f, -1));
                beam.TargetBox = new Vector3(1.8f, 2.4f, 1.8f);
                beam.Anchored = true;
                defs.Add(beam);
            }
            for (int c = 0; c < CosmosBuild.LaunchPads.Length; c++)
            {
                int kind = c;
                var (id, name, hex) = CosmosBuild.LaunchPads[c];
                // Launch pads use a low, wide handle, 2.4 x 1.2 x 2.4.
                var p = D(id, "Launch Pad (" + name + ")",
                    "Stand on it and jump to leap about five times higher. No fall damage for a few seconds after, so you land safely. Shift + [ / ] changes its updraft height.",
                    Utility, go => CosmosBuild.LaunchPad(go, kind),
                    () => Icon(id, () => Sky.StarIcon(128, 4, Col.Hex(hex))),
                    new Vector3(0, 0.5f, 0), 0.4f, 1.8f, new Vector3(0, 0.5f, -1));
                p.TargetBox = new Vector3(2.4f, 1.2f, 2.4f);
                p.Anchored = true;
                defs.Add(p);
            }
            for (int c = 0; c < CosmosBuild.LaunchRamps.Length; c++)
            {
                int kind = c;
                var (id, name, hex) = CosmosBuild.LaunchRamps[c];
                // The ramp's center sits 1.1 m along +z, so the collider and focus are off the
                // origin in that direction.
                var r = D(id, "Launch Ramp (" + name + ")",
                    "Run onto it and it throws you in an arc the way it faces. Stand near it to see where you will land. No fall damage, and a soft landing. Shift + [ / ] changes the distance.",
                    Utility, go => CosmosBuild.LaunchRamp(go, kind),
                    () => Icon(id, () => Sky.StarIcon(128, 4, Col.Hex(hex))),
                    new Vector3(0, 0.4f, 1.1f), 0.4f, 1.8f, new Vector3(0.8f, 0.5f, -1));
                r.TargetBox = new Vector3(1.6f, 0.8f, 2.2f);
                r.Anchored = true;
                defs.Add(r);
            }
            for (int c = 0; c < CosmosBuild.Bridges.Length; c++)
            {
                int kind = c;
                var (id, name, hex) = CosmosBuild.Bridges[c];
                // Bridges are solid 2 x 0.12 x 4 slabs. The center at -0.06 puts the top face at
                // the origin with the slab below it.
                var bridge = D(id, "Hard-light Bridge (" + name + ")",
                    "A 2 x 4 m slab of solid light you can walk on. Snaps end to end and side by side like a floor.",
                    Utility, go => CosmosBuild.Bridge(go, kind),
                    () => Icon(id, () => Sky.StarIcon(128, 4, Col.Hex(hex))),
                    new Vector3(0, 0f, 0), 0.4f, 2.4f, new Vector3(0.5f, 0.7f, -1));
                bridge.NonSolid = false;
                bridge.BoxSize = new Vector3(2f, 0.12f, 4f);
                bridge.ColliderCenter = new Vector3(0, -0.06f, 0);
                bridge.Anchored = true;
                bridge.Retired = true;
                defs.Add(bridge);
            }

            for (int c = 0; c < CosmosBuild.Searchlights.Length; c++)
            {
                int kind = c;
                var (id, name, hex) = CosmosBuild.Searchlights[c];
                // Searchlights pass null as their category, so they sit under none of the category
                // names above.
                var searchlight = D(id, "Searchlight (" + name + ")",
                    "A crystal lamp sweeping a long cone of light slowly across the sky.",
                    null, go => CosmosBuild.Searchlight(go, kind),
                    () => Icon(id, () => Sky.StarIcon(128, 4, Col.Hex(hex))),
                    new Vector3(0, 0.6f, 0), 0.4f, 2f, new Vector3(0.4f, 0.4f, -1));
                searchlight.TargetBox = new Vector3(0.9f, 1.2f, 0.9f);
                searchlight.Anchored = true;
                defs.Add(searchlight);
            }

            // Suns: white-gold and fiery, each with a 1.6 m handle box.
            var sun = D("sun_bright", "Bright Sun",
                "A distant sun: a white-gold glowing ball in layers of light, with slowly turning corona rays. Lights up everything around it.",
                null, CosmosBuild.BrightSun,
                () => Icon("sun_bright", () => Sky.StarIcon(128, 8, Col.Hex("FFE8B0"))),
                new Vector3(0, 1.6f, 0), 0.6f, 2.2f, new Vector3(0, 0.1f, -1));
            // Both suns use the same 1.6 m cube handle, a null category, and an 8-point icon in
            // their own color.
            sun.TargetBox = new Vector3(1.6f, 1.6f, 1.6f);
            defs.Add(sun);
            var flare = D("sun_fiery", "Fiery Sun",
                "A burning sun wrapped in licking flames, with flame jets erupting from its surface and embers flying off.",
                null, CosmosBuild.FierySun,
                () => Icon("sun_fiery", () => Sky.StarIcon(128, 8, Col.Hex("FF8A3A"))),
                new Vector3(0, 1.6f, 0), 0.6f, 2.2f, new Vector3(0, 0.1f, -1));
            flare.TargetBox = new Vector3(1.6f, 1.6f, 1.6f);
            defs.Add(flare);

            // The prism light show.
            var disco = D("polychrome", "Polychrome",
                "A crystal prism that throws a light show: nineteen club and cosmic scenes (mirror ball, lasers, scanner, starburst, fireworks...) cycling on their own. Hover it to see the current scene, press E to lock one.",
                null, CosmosBuild.Polychrome,
                () => Icon("polychrome", () => Sky.StarIcon(128, 8, Col.Hex("FF8AE0"))),
                new Vector3(0, 0.6f, 0), 0.4f, 2f, new Vector3(0.4f, 0.4f, -1));
            // Polychrome, like the suns, has no category. Its handle box is slightly taller than
            // it is wide.
            disco.TargetBox = new Vector3(0.9f, 1.3f, 0.9f);
            disco.Anchored = true;
            defs.Add(disco);

            // Point-to-point lasers between crystal nodes: link two, a bright
            // beam lands between them; interact again to break the link.
            for (int c = 0; c < CosmosBuild.Lasers.Length; c++)
            {
                int kind = c;
                var (id, name, hex) = CosmosBuild.Lasers[c];
                // Each laser color is a separate def. The color name appears both lowercased and
                // unchanged inside the description.
                var laser = D(id, "Laser Link (" + name + ")",
                    "A crystal node that draws a " + name.ToLowerInvariant() + " laser to other " + name + " Laser Links within 30 m. Each one you place links to the last one you placed, so they draw a path (hold Shift to start a new one). E on one node, then E on another, links or unlinks them.",
                    null, go => CosmosBuild.LaserLink(go, kind),
                    () => Icon(id, () => Sky.StarIcon(128, 4, Col.Hex(hex))),
                    new Vector3(0, 0.5f, 0), 0.3f, 1f, new Vector3(0, 0.3f, -1));
                laser.TargetBox = new Vector3(0.6f, 0.9f, 0.6f);
                laser.Anchored = true;
                defs.Add(laser);
            }

            // Sky regions and sky layers: the anchor gives the layers inside
            // an outline their shape, their top height, weather and a name.
            var region = D("skyregion", "Sky Region",
                "The anchor for a sky over your base. Draw a Sky Outline around the base, then place this anywhere inside it (a free corner is fine). Sky layers placed inside the region take its shape. [ / ] raises or lowers the top of all of them, E sets the weather inside, Shift+E names the place (shown when you walk in and on your map), and removing the anchor removes its layers too.",
                SkyLayersTab, CosmosBuild.SkyRegionAnchor,
                () => Icon("skyregion", () => Sky.StarIcon(128, 4, Col.Hex("FFC860"))),
                new Vector3(0, 0.5f, 0), 0.3f, 0.7f, new Vector3(0.4f, -0.3f, 1));
            // The anchor sets its handle and its TargetCenter (0.55 up) directly rather than
            // through DomeHandle.
            region.TargetBox = new Vector3(0.7f, 1.1f, 0.7f);
            region.TargetCenter = new Vector3(0, 0.55f, 0);
            region.Anchored = true;
            region.NoResize = true;
            defs.Add(region);

            // The sky-layer domes: planetaries, skies and clouds, each placed
            // 16 m across and only visible from inside.
            string[] layerNames = { "Planetary Dome", "Sky Dome Layer", "Cloud Dome" };
            // The three arrays are indexed by layer kind k: 0 planetaries, 1 skies, 2 clouds.
            // Names, tabs and descriptions must stay in that order.
            string[] layerTabs = { SkyPlanets, SkyLayersTab, SkyClouds };
            string[] layerDescs =
            {
                "Distant worlds hanging in your sky, with nothing behind them: they show over any sky, day or night. Stack a Sky Dome Layer and a Cloud Dome of the same size inside it.",
                "An atmosphere, mostly clear overhead and thicker toward the horizon, so planets behind it still show. Stack it inside a Planetary Dome of the same size.",
                "A layer of drifting clouds, about half see-through. The innermost layer: stack it inside a Sky Dome Layer of the same size.",
            };
            for (int k = 0; k < 3; k++)
            {
                // k picks which SkyLayers table supplies the count, the id and the name for this
                // kind.
                int count = k == 0 ? SkyLayers.Planetaries.Length : k == 1 ? SkyLayers.Skies.Length : SkyLayers.Clouds.Length;
                for (int v = 0; v < count; v++)
                {
                    // k2 and idx are copies for the lambdas, since k and v are shared for-loop
                    // variables.
                    int k2 = k;
                    int idx = v;
                    string sid = k == 0 ? SkyLayers.Planetaries[v].Id : k == 1 ? SkyLayers.Skies[v].Id : SkyLayers.Clouds[v].Id;
                    string sname = k == 0 ? SkyLayers.Planetaries[v].Name : k == 1 ? SkyLayers.Skies[v].Name : SkyLayers.Clouds[v].Name;
                    // The prefab id uses the table's id ("skylayer_1_" plus the sky's id), but the
                    // icon key uses the numeric index, as in "skylayer_1_0". The layer is built at
                    // radius 8, which is 16 m across.
                    var layer = D("skylayer_" + k + "_" + sid, layerNames[k] + ": " + sname,
                        layerDescs[k] + " Places at 16 m across; [ / ] resizes it (the hover shows the size). Snap layers to each other's middle. Walk-through; only visible from inside.",
                        layerTabs[k], go => CosmosBuild.SkyLayer(go, k2, idx, 8f),
                        () => Icon("skylayer_" + k2 + "_" + idx, () => SkyLayers.IconImage(k2, idx, 128)),
                        new Vector3(0, 2.4f, 0), 0.4f, 0.16f, new Vector3(-0.85f, 0.5f, 0.5f));
                    // Drum 0 gives a 2.4 m handle centered 3 m up and leaves the base untouched.
                    // BaseAcross is therefore set to 16 by hand, twice the build radius.
                    DomeHandle(layer, 0, 8);
                    layer.Anchored = true;
                    layer.BaseAcross = 16f;
                    // No sky layer goes in the booth, and KeepIcon is set on every one.
                    layer.BoothSkip = true;
                    layer.KeepIcon = true;
                    defs.Add(layer);
                }
            }

            // Solid observatory domes, 16 m: walls, slate roof, marble floor
            // and open sky inside, one per sky style, each with its ceiling panel.
            for (int i = 0; i < SkyDomePainter.Styles.Length; i++)
            {
                int style = i;
                // Each sky style yields a 16 m dome and a 4 x 4 ceiling here. The next loop adds
                // the 8 m and 24 m domes and the 2 x 2 ceiling for the same style.
                var sky = SkyDomePainter.Styles[i];
                // The icon color is the style's third cloud color when the Cloud array has
                // entries, and a fixed color otherwise.
                var dome = D("skydome_" + sky.Id, "Sky Dome (" + sky.Name + ")",
                    "A 16 m observatory dome, a real room: 3 m stone walls with a doorway, a slate roof about 11 m up, a marble floor, and open sky inside.",
                    Observatory, go => CosmosBuild.SkyDome(go, style, 8f),
                    () => Icon("skydome_" + sky.Id, () => Sky.StarIcon(128, 8, sky.Cloud.Length > 0 ? sky.Cloud[2] : Col.Hex("C8D8FF"))),
                    new Vector3(0, 5.5f, 0), 0.5f, 10f, new Vector3(0.3f, -0.3f, 1));
                // Radius 8 with a 3 m drum gives a handle centered 6 m up and a base 16 across and
                // 11 tall.
                DomeHandle(dome, 3, 8);
                // Sized gives AtRadius a builder for this same style at any radius. The default
                // radius of 8 matches the Build lambda.
                Sized(dome, 8, (go, r) => CosmosBuild.SkyDome(go, style, r));
                // The badge's top text is IconBadge.Abbrev of the style id and the bottom is the
                // size, in the sky-dome color.
                Badge(dome, IconBadge.Abbrev(sky.Id), "16m", SkyBadge);
                dome.NoResize = true;
                dome.Anchored = true;
                defs.Add(dome);

                // Ceilings: flat 4 x 4 panels in the same colors.
                var ceil = D("skyceiling_" + sky.Id, "Sky Ceiling (" + sky.Name + ")",
                    "A 4 x 4 m panel of open sky that faces down. Snap it under a roof: from inside you see the sky, from above it is invisible.",
                    Observatory, go => CosmosBuild.SkyCeiling(go, style),
                    () => Icon("skyceiling_" + sky.Id, () => Sky.StarIcon(128, 4, sky.Cloud.Length > 0 ? sky.Cloud[2] : Col.Hex("C8D8FF"))),
                    new Vector3(0, -0.2f, 0), 0.4f, 2.4f, new Vector3(0, 1, -0.45f));
                ceil.TargetBox = new Vector3(4f, 0.2f, 4f); // the panel, 4x4: snap under a roof
                ceil.Anchored = true;
                // Both ceiling panels are marked Retired, like several of the observatory fittings
                // below.
                ceil.Retired = true;
                defs.Add(ceil);
            }

            // The 8 m and 24 m sizes, and the 2 x 2 m ceiling panel.
            for (int i = 0; i < SkyDomePainter.Styles.Length; i++)
            {
                int style = i;
                var sky = SkyDomePainter.Styles[i];
                // The small dome builds at radius 4, so DomeHandle puts its handle 4.8 m up and
                // gives a base 8 across and 7 tall.
                var small = D("skydome_small_" + sky.Id, "Small Sky Dome (" + sky.Name + ")",
                    "An 8 m observatory dome, a hut: 3 m stone walls with a doorway, a slate roof about 7 m up, a marble floor, and open sky inside.",
                    Observatory, go => CosmosBuild.SkyDome(go, style, 4f),
                    () => Icon("skydome_small_" + sky.Id, () => Sky.StarIcon(128, 8, sky.Cloud.Length > 0 ? sky.Cloud[2] : Col.Hex("C8D8FF"))),
                    new Vector3(0, 3.5f, 0), 0.4f, 5.5f, new Vector3(0.3f, -0.3f, 1));
                DomeHandle(small, 3, 4);
                Sized(small, 4, (go, r) => CosmosBuild.SkyDome(go, style, r));
                Badge(small, IconBadge.Abbrev(sky.Id), "8m", SkyBadge);
                small.NoResize = true;
                small.Anchored = true;
                defs.Add(small);

                // The large dome builds at radius 12, giving a handle 6 m up and a base 24 across
                // and 15 tall.
                var large = D("skydome_large_" + sky.Id, "Large Sky Dome (" + sky.Name + ")",
                    "A 24 m observatory dome, a hall: 3 m stone walls with a doorway, a slate roof about 15 m up, a marble floor, and open sky inside.",
                    Observatory, go => CosmosBuild.SkyDome(go, style, 12f),
                    () => Icon("skydome_large_" + sky.Id, () => Sky.StarIcon(128, 8, sky.Cloud.Length > 0 ? sky.Cloud[2] : Col.Hex("C8D8FF"))),
                    new Vector3(0, 7.5f, 0), 0.5f, 14.5f, new Vector3(0.3f, -0.3f, 1));
                DomeHandle(large, 3, 12);
                Sized(large, 12, (go, r) => CosmosBuild.SkyDome(go, style, r));
                Badge(large, IconBadge.Abbrev(sky.Id), "24m", SkyBadge);
                large.Anchored = true;
                large.NoResize = true;
                defs.Add(large);

                // The small ceiling passes a 2 m size to SkyCeiling and uses a 2 x 2 handle; the 4
                // m panel calls it without a size.
                var smallCeil = D("skyceiling_small_" + sky.Id, "Small Sky Ceiling (" + sky.Name + ")",
                    "A 2 x 2 m panel of open sky that faces down, matching vanilla floors. From inside you see the sky, from above it is invisible.",
                    Observatory, go => CosmosBuild.SkyCeiling(go, style, 2f),
                    () => Icon("skyceiling_small_" + sky.Id, () => Sky.StarIcon(128, 4, sky.Cloud.Length > 0 ? sky.Cloud[2] : Col.Hex("C8D8FF"))),
                    new Vector3(0, -0.1f, 0), 0.3f, 1.3f, new Vector3(0, 1, -0.45f));
                smallCeil.TargetBox = new Vector3(2f, 0.2f, 2f);
                smallCeil.Anchored = true;
                smallCeil.Retired = true;
                defs.Add(smallCeil);
            }

            // The three dome sizes: radius, id prefix, name prefix, size label,
            // center and view radius.
            var biomeTiers = new[]
            {
                (4f, "skydome_small_", "Small ", "8 m", new Vector3(0, 3.5f, 0), 5.5f),
                (8f, "skydome_", "", "16 m", new Vector3(0, 5.5f, 0), 10f),
                (12f, "skydome_large_", "Large ", "24 m", new Vector3(0, 7.5f, 0), 14.5f),
            };

            // Biome domes: a stone dome wrapping a panorama scene, its horizon
            // at eye level all the way round. Every scene in three sizes.
            for (int b = 0; b < Panorama.Scenes.Length; b++)
            {
                // Every panorama scene expands into three domes, one per tier tuple. Item1 is the
                // radius, Item2 the id prefix, Item3 the name prefix, Item4 the size label, Item5
                // the center and Item6 the view radius.
                int scene = b;
                var sc = Panorama.Scenes[b];
                foreach (var t in biomeTiers)
                {
                    // r is declared inside the loop body, so each lambda keeps its own tier's
                    // radius.
                    float r = t.Item1;
                    // The id swaps the sky-dome prefix for a panorama one, so a scene id "x" gives
                    // "panorama_small_x", "panorama_x" and "panorama_large_x". All three sizes
                    // share the icon key "panorama_" plus the scene id, the same text as the
                    // middle size's prefab id. Every scene's icon image is the first entry of the
                    // sky table.
                    var dome = D(t.Item2.Replace("skydome_", "panorama_") + sc.Id,
                        t.Item3 + "Biome Dome (" + sc.Name + ")",
                        "A " + t.Item4 + " stone dome that is a view of the " + sc.Name + ": its horizon at eye level all the way round, its ground running out to it, and its weather inside. Stack sky layers inside to customise it.",
                        Observatory, go => CosmosBuild.PanoramaDome(go, scene, r),
                        () => Icon("panorama_" + sc.Id, () => SkyLayers.IconImage(1, 0, 128)),
                        t.Item5, 0.5f, t.Item6, new Vector3(0.3f, -0.3f, 1));
                    DomeHandle(dome, 3, r);
                    Sized(dome, r, (go, rr) => CosmosBuild.PanoramaDome(go, scene, rr));
                    dome.Anchored = true;
                    // The badge size drops the space from the tier label, turning "16 m" into
                    // "16m".
                    Badge(dome, IconBadge.Abbrev(sc.Id), t.Item4.Replace(" ", ""), BiomeBadge);
                    dome.NoResize = true;
                    // No biome dome is kept for the booth.
                    dome.BoothSkip = true;
                    defs.Add(dome);
                }
            }

            // Open domes: the stone dome without the roof, for showing off
            // sky layers over an open court.
            foreach (var t in biomeTiers)
            {
                // Open and stone domes have no style loop, so each tier size is a single def.
                float r = t.Item1;
                // The id appends to the tier's sky-dome prefix, giving "skydome_small_open",
                // "skydome_open" and "skydome_large_open". The center stays at 1.6 for every size.
                // The view radius is 0.8 of the tier's: 4.4, 8 and 11.6.
                var open = D(t.Item2 + "open", t.Item3 + "Open Dome", "A " + t.Item4 + " stone dome with no roof: 3 m walls with a doorway, a marble floor and the real sky overhead. Sky layers still fit into it, for a planetary or aurora sky over an open court.",
                    Observatory, go => CosmosBuild.OpenDome(go, r),
                    () => Icon("opendome", () => Sky.StarIcon(128, 4, Col.Hex("A8C8F0"))),
                    new Vector3(0, 1.6f, 0), 0.5f, t.Item6 * 0.8f, new Vector3(0.3f, -0.55f, 1));
                DomeHandle(open, 3, r);
                Sized(open, r, (go, rr) => CosmosBuild.OpenDome(go, rr));
                Badge(open, "OPEN", t.Item4.Replace(" ", ""), OpenBadge);
                open.Anchored = true;
                open.NoResize = true;
                // Only the 16 m size is kept for the booth. r comes straight from the 4f, 8f and
                // 12f literals, so the exact float comparison matches.
                open.BoothSkip = r != 8f;
                defs.Add(open);

                // The building on its own: walls, slate and floor, no sky.
                var plain = D(t.Item2 + "plain", t.Item3 + "Stone Dome", "A " + t.Item4 + " stone dome with a slate vault inside and no sky: the building on its own. Stack Planetary Domes, Sky Dome Layers and Cloud Domes inside it for your own sky.",
                    Observatory, go => CosmosBuild.StoneDome(go, r),
                    () => Icon("stonedome", () => Sky.StarIcon(128, 4, Col.Hex("C8B898"))),
                    t.Item5, 0.5f, t.Item6, new Vector3(0.3f, -0.3f, 1));
                // Stone domes reuse the tier's center and view radius and get ids such as
                // "skydome_plain". As with open domes, only the 16 m one is kept for the booth.
                DomeHandle(plain, 3, r);
                Sized(plain, r, (go, rr) => CosmosBuild.StoneDome(go, rr));
                plain.Anchored = true;
                Badge(plain, "STN", t.Item4.Replace(" ", ""), StoneBadge);
                plain.NoResize = true;
                plain.BoothSkip = r != 8f;
                defs.Add(plain);
            }

            // Openings: the frame seals an 8 x 8 room; the oculus is the
            // walkable roof; the slit dome is the roof with a turning shutter.
            var frame = D("dome_frame", "Open Dome Frame",
                "An 8 m observatory dome of star-veined marble ribs with nothing between them: the real sky shows through. Snaps onto the walls of an 8 x 8 room.",
                Observatory, CosmosBuild.OpenDomeFrame,
                () => Icon("dome_frame", () => Sky.StarIcon(128, 8, Col.Hex("C8D8FF"))),
                new Vector3(0, 1.6f, 0), 0.5f, 4.6f, new Vector3(0, 0.35f, -1));
            // Drum 0 gives a 2.4 m handle 1.8 m up and no base size, unlike the domed buildings.
            DomeHandle(frame, 0, 4);
            frame.Anchored = true;
            frame.Retired = true;
            defs.Add(frame);
            var oculus = D("oculus_roof", "Oculus Roof",
                "An 8 x 8 m star-veined marble roof with a round opening to the sky. Walk on it; snaps onto wall tops like a floor. Put a Sky Ceiling under the opening, or leave it open.",
                Observatory, CosmosBuild.OculusRoof,
                () => Icon("oculus_roof", () => Sky.StarIcon(128, 4, Col.Hex("C8D8FF"))),
                new Vector3(0, 0.1f, 0), 0.4f, 4.6f, new Vector3(0, 0.9f, -1));
            // The solid part is one box. With rim = 1.6 the box is 8 wide, 0.5 tall and 1.6 deep,
            // centered at z 3.2. It spans z 2.4 to 4.0 along one edge of the 8 m roof.
            oculus.NonSolid = false;
            float rim = 4f - 2.4f;
            oculus.BoxSize = new Vector3(8f, 0.5f, rim);
            oculus.ColliderCenter = new Vector3(0, 0.25f, 2.4f + rim * 0.5f); // the rim solid, the opening left clear
            oculus.Anchored = true;
            oculus.Retired = true;
            defs.Add(oculus);
            var slit = D("slitdome", "Slit Dome",
                "The classic observatory dome in dark iron, with a long open slit that you see the real sky through. It slowly turns. Snaps onto an 8 x 8 room or a round tower (Q / E picks the snap point).",
                Observatory, go => CosmosBuild.SlitDome(go),
                () => Icon("slitdome", () => Sky.StarIcon(128, 4, Col.Hex("C8D8FF"))),
                new Vector3(0, 2.8f, 0), 0.5f, 5.2f, new Vector3(0, 0.35f, -1));
            // Radius 4 with a 3 m drum gives the same handle and 8 x 7 base as a small dome.
            DomeHandle(slit, 3, 4);
            slit.Anchored = true;
            slit.Retired = true;
            defs.Add(slit);

            // The round building: curved iron walls piece together into a
            // tower, and a Slit Dome snaps onto its top.
            var tower = D("tower_wall", "Round Tower Wall",
                "A curved iron wall, 2 m tall and 45 degrees of a circle: eight make a round tower 8 m across for a dome to sit on. Stack them for height.",
                Observatory, CosmosBuild.TowerWall,
                () => Icon("tower_wall", () => Sky.StarIcon(128, 4, Col.Hex("A0A8B8"))),
                new Vector3(0, 1f, -0.15f), 0.4f, 2f, new Vector3(0, 0.2f, 1));
            // The collider moves from the focus's z of -0.15 to 0. The 1.4 x 2 x 0.3 box spans 0
            // to 2 m in height.
            tower.NonSolid = false;
            tower.BoxSize = new Vector3(1.4f, 2f, 0.3f);
            tower.ColliderCenter = new Vector3(0, 1f, 0);
            tower.Anchored = true;
            tower.Retired = true;
            defs.Add(tower);
            var stair = D("spiral_stair", "Spiral Staircase",
                "One full turn of iron steps around an iron pole with a bronze handrail, 4 m up (two wall heights): up to the telescope platform.",
                Observatory, CosmosBuild.SpiralStair,
                () => Icon("spiral_stair", () => Sky.StarIcon(128, 4, Col.Hex("D8B070"))),
                new Vector3(0, 2, 0), 0.4f, 2.8f, new Vector3(0.5f, 0.3f, -1));
            // Only a central column is solid: 0.3 m square and 4.6 m tall, rising from the origin.
            stair.NonSolid = false;
            stair.BoxSize = new Vector3(0.3f, 4.6f, 0.3f);
            stair.ColliderCenter = new Vector3(0, 2.3f, 0);
            stair.Anchored = true;
            stair.Retired = true;
            defs.Add(stair);

            // Railings: plain 2 m rail segments for a platform's edge, and the
            // same 45 degree arc the towers use.
            var railing = D("railing", "Bronze Railing",
                "A 2 m bronze railing for platforms and balconies. Snaps end to end.",
                Observatory, CosmosBuild.Railing,
                () => Icon("railing", () => Sky.StarIcon(128, 4, Col.Hex("D8B070"))),
                new Vector3(0, 0.5f, 0), 0.3f, 1.2f, new Vector3(0.2f, 0.2f, -1));
            // A 2 m long, 1 m high and 0.08 m thin solid rail, standing on the origin.
            railing.NonSolid = false;
            railing.BoxSize = new Vector3(2f, 1f, 0.08f);
            railing.ColliderCenter = new Vector3(0, 0.5f, 0);
            railing.Anchored = true;
            railing.Retired = true;
            defs.Add(railing);
            var rRail = D("railing_curved", "Curved Bronze Railing",
                "A curved bronze railing on the round tower's circle: eight go round a tower top.",
                Observatory, CosmosBuild.RailingCurved,
                () => Icon("railing_curved", () => Sky.StarIcon(128, 4, Col.Hex("D8B070"))),
                new Vector3(0, 0.5f, 0), 0.3f, 1.4f, new Vector3(0, 0.3f, 1));
            // The curved rail keeps the same height and thickness with a 1.4 m long box, the same
            // length as a tower wall's box.
            rRail.NonSolid = false;
            rRail.BoxSize = new Vector3(1.4f, 1f, 0.08f);
            rRail.ColliderCenter = new Vector3(0, 0.5f, 0);
            rRail.Anchored = true;
            rRail.Retired = true;
            defs.Add(rRail);

            // Constellation windows: a 2 x 2 m iron-framed window of dark glass
            // with one constellation glowing in it.
            for (int f = 0; f < Sky.Figures.Length; f++)
            {
                int fig = f;
                // Unlike the charts, every window, the first included, carries the figure's slug
                // in its id.
                string fid = Slug(Sky.Figures[f].Name);
                var win = D("window_" + fid, "Constellation Window (" + Sky.Figures[f].Name + ")",
                    "A 2 x 2 m iron-framed window of dark glass with " + Sky.Figures[f].Name + " glowing in it. Snaps like a wall.",
                    Observatory, go => CosmosBuild.ConstellationWindow(go, fig),
                    () => Icon("window_" + fid, () => Sky.FigureIcon(128, Sky.Figures[fig])),
                    new Vector3(0, 1, 0), 0.4f, 1.3f, new Vector3(0, 0.05f, 1));
                // A solid 2 x 2 x 0.16 panel whose box runs from the origin up to 2 m.
                win.NonSolid = false;
                win.BoxSize = new Vector3(2f, 2f, 0.16f);
                win.ColliderCenter = new Vector3(0, 1f, 0);
                win.Anchored = true;
                win.Retired = true;
                defs.Add(win);
            }

            // The center floor: a 4 m iron floor with an inlaid bronze zodiac
            // ring and compass rose, the heart of the observatory.
            var zfloor = D("zodiac_floor", "Zodiac Floor",
                "A 4 x 4 m iron floor with an inlaid bronze zodiac ring and compass rose, for the middle of the observatory. Snaps like a floor.",
                Observatory, CosmosBuild.ZodiacFloor,
                () => Icon("zodiac_floor", () => Sky.StarIcon(128, 8, Col.Hex("D8B070"))),
                new Vector3(0, 0f, 0), 0.4f, 2.4f, new Vector3(0, 1, -0.5f));
            // A 0.2 m slab centered at -0.1, so its top face lies at the origin.
            zfloor.NonSolid = false;
            zfloor.BoxSize = new Vector3(4f, 0.2f, 4f);
            zfloor.ColliderCenter = new Vector3(0, -0.1f, 0);
            zfloor.Anchored = true;
            zfloor.Retired = true;
            defs.Add(zfloor);

            // The centerpiece: a 6 m refractor an astronomer sits at and looks
            // through, the scope turning with the aim.
            var scope = D("great_telescope", "Great Telescope",
                "A 6 m refractor on a stone pier and bronze fork mount. Press E to sit down and look through it: aim with the mouse, scroll to zoom. Everyone sees it turn to where you look. The centerpiece of an observatory.",
                Observatory, CosmosBuild.GreatTelescope,
                () => Icon("great_telescope", () => Sky.StarIcon(128, 4, Col.Hex("8FC8FF"))),
                new Vector3(0, 2.2f, 0), 0.4f, 3.6f, new Vector3(0.7f, 0.2f, -1));
            // The solid box covers the lowest 1.8 m, while the focus sits at 2.2, above it. Unlike
            // most observatory fittings, the telescope is not Retired.
            scope.NonSolid = false;
            scope.BoxSize = new Vector3(1.6f, 1.8f, 1.6f);
            scope.ColliderCenter = new Vector3(0, 0.9f, 0);
            scope.Anchored = true;
            scope.NoResize = true;
            defs.Add(scope);

            // The astronomical clock: a bronze dial, the sun hand turning with
            // the time of day.
            var clock = D("astro_clock", "Astronomical Clock",
                "A working 24-hour clock: the bronze sun hand shows the real time of day (noon at the top). Hover it for the day number and time.",
                Observatory, CosmosBuild.AstroClock,
                () => Icon("astro_clock", () => Sky.StarIcon(128, 8, Col.Hex("FFD890"))),
                new Vector3(0, 1.6f, 0), 0.4f, 1.3f, new Vector3(0, 0.1f, 1));
            // The solid 0.5 x 1.25 x 0.5 body stands on the origin. TargetBox is set to
            // Vector3.zero here rather than left unset.
            clock.NonSolid = false;
            clock.BoxSize = new Vector3(0.5f, 1.25f, 0.5f);
            clock.ColliderCenter = new Vector3(0, 0.62f, 0);
            clock.TargetBox = Vector3.zero;
            clock.Anchored = true;
            defs.Add(clock);
            var globe = D("celestial_globe", "Celestial Globe",
                "A star globe on a bronze stand, tilted on its axis and slowly turning.",
                Observatory, CosmosBuild.CelestialGlobe,
                () => Icon("celestial_globe", () => Sky.StarIcon(128, 8, Col.Hex("C8D8FF"))),
                new Vector3(0, 1f, 0), 0.4f, 0.9f, new Vector3(0.3f, 0.2f, -1));
            // The globe has no solid box, only a 1.1 x 1.8 x 1.1 handle, and is Retired.
            globe.TargetBox = new Vector3(1.1f, 1.8f, 1.1f);
            globe.Anchored = true;
            globe.Retired = true;
            defs.Add(globe);
            var desk = D("astro_desk", "Astronomer's Desk",
                "A dark-wood desk with a star chart, a turning bronze astrolabe and a candle.",
                Observatory, CosmosBuild.AstroDesk,
                () => Icon("astro_desk", () => Sky.StarIcon(128, 4, Col.Hex("FFC890"))),
                new Vector3(0, 0.8f, 0), 0.4f, 1.1f, new Vector3(0.4f, 0.5f, -1));
            // A solid desk box of 1.8 x 0.85 x 0.9, centered at 0.42 so that it rests on the
            // origin.
            desk.NonSolid = false;
            desk.BoxSize = new Vector3(1.8f, 0.85f, 0.9f);
            desk.ColliderCenter = new Vector3(0, 0.42f, 0);
            desk.Anchored = true;
            desk.Retired = true;
            defs.Add(desk);

            // More telescopes on tripods, each slowly scanning.
            for (int c = 0; c < CosmosBuild.Telescopes.Length; c++)
            {
                int kind = c;
                // Telescope rows carry only an id and a name; all telescopes share the
                // description, icon color and handle.
                var (id, name) = CosmosBuild.Telescopes[c];
                var tele = D(id, "Telescope (" + name + ")",
                    "A telescope on a bronze tripod, slowly tracking across the sky.",
                    Observatory, go => CosmosBuild.Telescope(go, kind),
                    () => Icon(id, () => Sky.StarIcon(128, 4, Col.Hex("FFD890"))),
                    new Vector3(0, 1f, 0), 0.4f, 1.3f, new Vector3(0.6f, 0.2f, -1));
                tele.TargetBox = new Vector3(1.2f, 1.8f, 1.2f);
                tele.Anchored = true;
                tele.Retired = true;
                defs.Add(tele);
            }

            // Cosmic flora: every plant in every palette, each with its own
            // handle box.
            for (int c = 0; c < CosmosBuild.Flora.Length; c++)
            {
                int kind = c;
                // Flora rows supply the center height y, the view radius and the handle box. The
                // palette table's third field is unused here.
                var (id, name, desc, y, very, tbox) = CosmosBuild.Flora[c];
                for (int p = 0; p < CosmosBuild.FloraPalettes.Length; p++)
                {
                    int palette = p;
                    var (pname, hex, _) = CosmosBuild.FloraPalettes[p];
                    // Every palette, the first included, gets a slug suffix, so no flora def keeps
                    // the bare row id.
                    string fid = id + "_" + Slug(pname);
                    // Even flora kinds draw a 4-point icon and odd kinds an 8-point icon; the
                    // garden loop below reverses that.
                    var flo = D(fid, name + " (" + pname + ")", desc, Flora,
                        go => CosmosBuild.FloraPiece(go, kind, palette),
                        () => Icon(fid, () => Sky.StarIcon(128, kind % 2 == 0 ? 4 : 8, Col.Hex(hex))),
                        new Vector3(0, y, 0), 0.4f, very, new Vector3(0, 0.2f, -1));
                    flo.TargetBox = tbox;
                    flo.Anchored = true;
                    defs.Add(flo);
                }
            }

            // The garden kit: each piece in every flora palette.
            for (int c = 0; c < CosmosBuild.Garden.Length; c++)
            {
                int kind = c;
                // The second number is named footprint but is used as the center height. A zero
                // tbox means the row sets no handle box.
                var (id, name, desc, footprint, viewRadius, tbox) = CosmosBuild.Garden[c];
                for (int p = 0; p < CosmosBuild.FloraPalettes.Length; p++)
                {
                    int palette = p;
                    var (pname, hex, _) = CosmosBuild.FloraPalettes[p];
                    string fid = id + "_" + Slug(pname);
                    var garden = D(fid, name + " (" + pname + ")", desc, Flora,
                        go => CosmosBuild.GardenPiece(go, kind, palette),
                        () => Icon(fid, () => Sky.StarIcon(128, kind % 2 == 0 ? 8 : 4, Col.Hex(hex))),
                        new Vector3(0, footprint, 0), 0.4f, viewRadius, new Vector3(0, 0.35f, -1));
                    garden.Anchored = true;
                    // Only a non-zero table box overrides TargetBox.
                    if (tbox != Vector3.zero) garden.TargetBox = tbox;
                    // The pond and stones get a thin solid box; the arch's
                    // handle sits up on its span.
                    switch (id)
                    {
                        // The switch tests the row id, so these overrides apply to every palette
                        // of that piece. The arch's box and center replace any table box set
                        // above.
                        case "flora_pond":
                            garden.NonSolid = false;
                            // The pond's solid box is 2.5 m square and 0.16 thick, resting on the
                            // origin.
                            garden.BoxSize = new Vector3(2.5f, 0.16f, 2.5f);
                            garden.ColliderCenter = new Vector3(0, 0.08f, 0);
                            break;
                        case "garden_stones":
                            garden.NonSolid = false;
                            garden.BoxSize = new Vector3(0.8f, 0.09f, 1.9f);
                            garden.ColliderCenter = new Vector3(0, 0.04f, 0);
                            break;
                        case "garden_arch":
                            garden.TargetBox = new Vector3(2.5f, 0.6f, 0.5f);
                            garden.TargetCenter = new Vector3(0, 3.3f, 0);
                            break;
                    }
                    defs.Add(garden);
                }
            }

            // Shattered sky bodies: broken plates with the glowing core
            // showing through the fracture.
            foreach (var st in CosmosBuild.Shattered)
            {
                var style = st;
                // One def per shattered style, with its icon taken from the crust's Look. The
                // build lambda reads style, a copy of the loop value.
                defs.Add(D(st.Id, st.Name, st.Desc, DeepSpace,
                    go => CosmosBuild.ShatteredPlanet(go, style),
                    () => CosmosAssets.Look(st.Crust).Icon,
                    new Vector3(0, 2, 0), 0.6f, 2.8f, new Vector3(0.35f, 0.3f, 1)));
            }
            // A single extra def outside the table, which uses the Moon look for its icon.
            defs.Add(D("shattered_reforming", "Reforming Moon (Prototype)",
                "A moon that shatters every so often: its plates burst apart over a glowing molten core, drift and tumble, then pull themselves back together.",
                DeepSpace, CosmosBuild.ReformingMoon,
                () => CosmosAssets.Look(PlanetSpec.Moon).Icon,
                new Vector3(0, 2, 0), 0.6f, 2.8f, new Vector3(0.35f, 0.3f, 1)));

            // Asteroid fields.
            foreach (var st in CosmosBuild.Fields)
            {
                var style = st;
                // Fields flagged ShatteredMoon reuse the moon look's icon, and the rest share one
                // "asteroid_field" icon key. Each field's center height comes from its style.
                var icon = st.ShatteredMoon
                    ? new System.Func<UnityEngine.Sprite>(() => CosmosAssets.Look(AlviLin.Procedural.PlanetSpec.Moon).Icon)
                    : new System.Func<UnityEngine.Sprite>(() => Icon("asteroid_field", () => AlviLin.Procedural.Sky.AsteroidFieldIcon(128)));
                defs.Add(D(st.Id, st.Name, st.Desc, DeepSpace,
                    go => CosmosBuild.AsteroidField(go, style),
                    icon, new Vector3(0, st.CenterY, 0), 0.6f, 2.8f, new Vector3(0, 0.35f, -1)));
            }

            // Meteors and meteor showers.
            foreach (var st in CosmosBuild.Meteors)
            {
                var style = st;
                // Showers sit higher, at 2.2 against 1.8. The view radius is 3.4 for a shower, 2
                // for a single meteor with a trail and 1 otherwise.
                float y = st.Shower ? 2.2f : 1.8f;
                defs.Add(D(st.Id, st.Name, st.Desc, DeepSpace,
                    go => CosmosBuild.Meteor(go, style),
                    () => Icon(style.Id, () => AlviLin.Procedural.Sky.MeteorIcon(128, style.Trail, style.Hot, style.Mid)),
                    new Vector3(0, y, 0), 0.35f, st.Shower ? 3.4f : st.Trail ? 2f : 1f, new Vector3(0, 0.15f, -1)));
            }

            // Novae and planetary nebulas.
            foreach (var st in CosmosBuild.Novae)
            {
                var style = st;
                // Planetary novae share the icon key "planetary_nebula", drawn with nebula palette
                // 1 in form 0; other novae key their icon by their own id. No view direction is
                // passed, so D's default applies.
                var icon = st.Planetary
                    ? new System.Func<UnityEngine.Sprite>(() => Icon("planetary_nebula", () => Sky.NebulaIcon(128, Sky.NebulaPalettes[1], 0)))
                    : new System.Func<UnityEngine.Sprite>(() => Icon(style.Id, () => Sky.SupernovaIcon(128, style.B)));
                defs.Add(D(st.Id, st.Name, st.Desc, DeepSpace,
                    go => CosmosBuild.Supernova(go, style),
                    icon, new Vector3(0, 2, 0), 0.4f, 2.4f));
            }

            // Galaxies.
            for (int c = 0; c < CosmosBuild.Galaxies.Length; c++)
            {
                int kind = c;
                var (id, name, desc, y, very) = CosmosBuild.Galaxies[c];
                // The view radius is the table's value times 1.05, and the handle is 1.5 times
                // that value in x and z. A value of 4 gives a view radius of 4.2 and a 6 x 1.4 x 6
                // handle.
                var galaxy = D(id, name, desc, DeepSpace,
                    go => CosmosBuild.GalaxyBig(go, kind),
                    () => CosmosAssets.GalaxyIcon,
                    new Vector3(0, y, 0), 0.6f, very * 1.05f, new Vector3(0, 0.6f, -1));
                // Widen the handle in x and z to the whole disc.
                galaxy.TargetBox = new Vector3(very * 1.5f, 1.4f, very * 1.5f);
                defs.Add(galaxy);
            }

            // Quasars and magnetars.
            for (int c = 0; c < CosmosBuild.Quasars.Length; c++)
            {
                int kind = c;
                var (id, name, desc) = CosmosBuild.Quasars[c];
                // Kind 2 gets its own "magnetar" icon and a smaller view radius (1.4 against 2.8).
                // Every other kind uses the shared "quasar" icon.
                var icon = kind == 2
                    ? new System.Func<UnityEngine.Sprite>(() => Icon("magnetar", () => AlviLin.Procedural.Sky.StarIcon(128, 8, Col.Hex("C890FF"))))
                    : new System.Func<UnityEngine.Sprite>(() => Icon("quasar", () => AlviLin.Procedural.Sky.QuasarIcon(128)));
                defs.Add(D(id, name, desc, DeepSpace,
                    go => CosmosBuild.Quasar(go, kind),
                    icon, new Vector3(0, 2.4f, 0), 0.4f, kind == 2 ? 1.4f : 2.8f, new Vector3(0, 0.15f, -1)));
            }

            // Gravitational lenses.
            for (int c = 0; c < CosmosBuild.Lenses.Length; c++)
            {
                int kind = c;
                var (id, name, desc) = CosmosBuild.Lenses[c];
                // Each lens kind has its own icon key, "einstein_" plus the kind, though all draw
                // the same ring image. The tunnels draw that image too, under their own ids.
                var lens = D(id, name, desc, DeepSpace,
                    go => CosmosBuild.Lens(go, kind),
                    () => Icon("einstein_" + kind, () => AlviLin.Procedural.Sky.EinsteinRingIcon(128)),
                    new Vector3(0, 1.8f, 0), 0.4f, 1.8f, new Vector3(0, 0.05f, -1));
                lens.TargetBox = new Vector3(0.8f, 0.8f, 0.8f);
                defs.Add(lens);
            }

            // The caller gets every def in the order it was appended above.
            return defs;
        }

        // One badge color per dome family.
        private static readonly Color SkyBadge = new Color(0.86f, 0.76f, 1.00f); // the stars: lilac
        /// <summary>
        /// These static readonly colors are declared after Defs but still receive their values
        /// before Defs first reads them.
        /// </summary>
        private static readonly Color BiomeBadge = new Color(0.62f, 1.00f, 0.58f); // biome: green
        private static readonly Color StoneBadge = new Color(0.90f, 0.82f, 0.66f); // stone: cream
        private static readonly Color OpenBadge = new Color(0.62f, 0.84f, 1.00f); // open sky: pale blue
    }
}
