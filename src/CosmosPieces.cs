/*
 * Defines every decorative piece of the Cosmos hammer tabs, registers each one as a buildable
 * prefab, and rebuilds placed copies in place. `MakeDefs` builds the definition list once, and the
 * list is shared as `Defs`. Each entry holds geometry, collider and camera-focus settings, a build
 * delegate, an icon getter, a cost and a tab. `Register` must run once `PrefabManager` can resolve
 * the cost items. It sets the shared placement effect and layers, then strips and assembles each
 * prefab and adds it to Jotunn and the Hammer table. `UpdateGate` enables the registered pieces
 * that the server handshake allows. `Shutdown` removes the pieces and clears the flag, so
 * `Register` can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using AlviLin.Procedural;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace AlviLin
{
    internal static class CosmosPieces
    {
        /// <summary>
        /// Built once, during type initialisation, by `MakeDefs`. No build delegate runs here; they
        /// run later in `Assemble`.
        /// </summary>
        public static IReadOnlyList<CosmosPieceDef> Defs { get; } = MakeDefs();
        /// <summary>
        /// Set at the end of `Register` and cleared by `Shutdown`. While it is true, a second
        /// `Register` call returns at once.
        /// </summary>
        private static bool _registered;
        public static bool IsRegistered => _registered;

        /// <summary>
        /// The tab used for any definition whose `Category` is still null after `MakeDefs`.
        /// </summary>
        public const string Category = "Cosmos";

        /// <summary>
        /// Adds the definitions in a fixed order and drops the showcase markers. A final pass then
        /// gives every remaining entry its cost and, for the kinds it recognises, a sub-tab.
        /// </summary>
        private static List<CosmosPieceDef> MakeDefs()
        {
            var defs = new List<CosmosPieceDef>();

            // Every lamp at three sizes: the default size, three times, and eight times.
            foreach (var (f, pre, suf) in new[] { (1f, "", ""), (3f, "Large ", "_x3"), (8f, "Giant ", "_x8") })
            foreach (var spec0 in PlanetSpec.Lamps)
            {
                // The build and icon lambdas capture these locals, so each closure keeps its own
                // spec and scale.
                var spec = spec0; float scale = f;
                // Collider and focus grow with the size tier. At scale 3 the reach is 0.32 × 3 =
                // 0.96. A lamp without a ring then gets a focus radius of 0.96 × 1.15 ≈ 1.10, and
                // a ringed lamp gets 0.96 times its outer ring factor.
                float reach = 0.32f * scale, height = CosmosBuild.LampCenterY * scale;
                defs.Add(new CosmosPieceDef
                {
                    Prefab = "alvilin_lamp_" + spec.Id + suf,
                    Name = pre + spec.DisplayName,
                    Description = spec.Description
                        + (scale > 1 ? $" {scale:0}x size." : "") + " Floats just above where you place it.",
                    Build = go => CosmosBuild.PlanetLamp(go, spec, scale),
                    Icon = () => CosmosAssets.Look(spec).Icon,
                    ColliderCenter = new Vector3(0f, height, 0f),
                    ColliderRadius = reach,
                    Focus = new Vector3(0f, height, 0f),
                    FocusRadius = spec.HasRing ? reach * spec.RingOuter : reach * 1.15f,
                    BoothSkip = scale > 1,
                });
            }

            // Same pattern for the orrery: base and one size tier.
            foreach (var (f, pre, suf) in new[] { (1f, "Orrery", ""), (4f, "Grand Orrery", "_x4") })
            {
                // At the 4x tier the collider and focus centre sit at y = 4, with a collider
                // radius of 0.22 × 4 = 0.88 and a focus radius of 1.35 × 4 = 5.4.
                float scale = f;
                defs.Add(new CosmosPieceDef
                {
                    Prefab = "alvilin_orrery" + suf,
                    Name = pre,
                    Description = "A glowing sun with four tiny worlds on their orbits. Every player sees the same positions." + (scale > 1 ? $" {scale:0}x size." : ""),
                    Build = go => CosmosBuild.Orrery(go, scale),
                    Icon = () => CosmosAssets.Look(PlanetSpec.Sun).Icon,
                    ColliderCenter = new Vector3(0f, 1f * scale, 0f),
                    ColliderRadius = 0.22f * scale,
                    Focus = new Vector3(0f, 1f * scale, 0f),
                    FocusRadius = 1.35f * scale,
                    ViewDir = new Vector3(0f, 0.6f, -1f),
                    BoothSkip = scale > 1,
                });
            }

            // Deep-space objects and a crystal per colour.
            defs.Add(Simple("blackhole", "Black Hole", "An event horizon wrapped in a blazing, spinning accretion disk.",
                CosmosBuild.BlackHole, () => CosmosAssets.BlackHoleIcon, new Vector3(0f, 1.4f, 0f), 0.35f, 1.19f, new Vector3(0f, 0.18f, -1f)));
            // `Simple` takes its arguments as centre, collider radius, focus radius and view
            // direction. The centre is used as both the collider centre and the focus point.
            defs.Add(Simple("comet", "Comet", "An icy comet circling a faint star, its tails streaming outward.",
                CosmosBuild.Comet, () => CosmosAssets.CometIcon, new Vector3(0f, 1.6f, 0f), 0.25f, 2.3f, new Vector3(0f, 0.5f, -1f)));
            defs.Add(Simple("asteroid", "Asteroid", "A slowly tumbling space rock.",
                CosmosBuild.Asteroid, () => CosmosAssets.Look(PlanetSpec.Moon).Icon, new Vector3(0f, 1f, 0f), 0.5f, 0.65f, new Vector3(0f, 0.25f, -1f)));
            defs.Add(Simple("belt", "Asteroid Belt", "Fifty-odd rocks circling a tiny star.",
                CosmosBuild.AsteroidBelt, () => CosmosAssets.Look(PlanetSpec.Moon).Icon, new Vector3(0f, 1.2f, 0f), 0.35f, 2.5f, new Vector3(0f, 0.55f, -1f)));
            defs.Add(Simple("meteorite", "Meteorite", "A fallen rock still glowing through its cracks. Sits on the ground.",
                CosmosBuild.Meteorite, () => CosmosAssets.Look(PlanetSpec.Ember).Icon, new Vector3(0f, 0.35f, 0f), 0.55f, 0.8f, new Vector3(0f, 0.4f, -1f)));
            var galaxy = Simple("galaxy", "Spiral Galaxy", "Fifteen hundred stars on two slowly turning arms.",
                CosmosBuild.Galaxy, () => CosmosAssets.GalaxyIcon, new Vector3(0f, 1.1f, 0f), 0.3f, 1.75f, new Vector3(0f, 0.7f, -1f));
            // A non-zero `TargetBox` makes `ApplyTarget` use a box of this size as the aim target
            // instead of a sphere. `Assemble` uses half of it as the surface-rest extents.
            galaxy.TargetBox = new Vector3(2.6f, 0.8f, 2.6f);
            defs.Add(galaxy);
            // Wide and thin.
            var aurora = Simple("aurora", "Aurora Curtain", "A rippling curtain of northern lights, 6 m wide.",
                CosmosBuild.Aurora, () => CosmosAssets.AuroraIcon, new Vector3(0f, 2.2f, 0f), 0.4f, 3.2f, new Vector3(0f, 0.1f, -1f));
            // The box is wide in x and thin in z, matching a flat curtain: it rests with
            // half-extents of 2.8 × 1.1 × 0.25.
            aurora.TargetBox = new Vector3(5.6f, 2.2f, 0.5f);
            defs.Add(aurora);

            // One crystal per entry of `CrystalKinds`. The prefab suffix and label come from that
            // entry.
            for (int i = 0; i < CosmosAssets.CrystalKinds.Length; i++)
            {
                // A `for` loop shares one variable across iterations, so this copy is needed.
                // Without it every lambda would read the final `i`, which equals
                // `CrystalKinds.Length` and is out of range.
                int kind = i;
                defs.Add(Simple("crystal_" + CosmosAssets.CrystalKinds[kind].Kind, CosmosAssets.CrystalKinds[kind].Label,
                    "A glowing crystal cluster. Sits on the ground.",
                    go => CosmosBuild.Crystal(go, kind), () => CosmosAssets.CrystalIcons[kind], new Vector3(0f, 0.45f, 0f), 0.45f, 0.75f, new Vector3(0f, 0.3f, -1f)));
            }

            defs.Add(Simple("armillary", "Armillary Sphere", "Brass rings turning around a little globe.",
                CosmosBuild.Armillary, () => CosmosAssets.ArmillaryIcon, new Vector3(0f, 1.15f, 0f), 0.6f, 0.9f, new Vector3(0f, 0.25f, -1f)));
            defs.Add(Simple("worldmap", "World Map Table", "A glowing map of THIS world (even the parts nobody has explored), with a marker where it stands.",
                CosmosBuild.WorldMap, () => CosmosAssets.MapIcon, new Vector3(0f, 0.9f, 0f), 0.6f, 1.25f, new Vector3(0f, 0.9f, -1f)));
            var constellations = Simple("constellations", "Constellations", "Three constellations and a scatter of stars, floating like wall art.",
                CosmosBuild.Constellations, () => CosmosAssets.ConstellationIcon, new Vector3(0f, 1.6f, 0f), 0.35f, 1.95f, new Vector3(0f, 0.05f, 1f));
            constellations.TargetBox = new Vector3(3.4f, 1.8f, 0.4f);
            defs.Add(constellations);
            // Falls back to the star icon when the celestial icon array is null or the sprite at
            // that index is missing or destroyed.
            System.Func<int, Sprite> cel = i => CosmosAssets.CelestialIcons != null && CosmosAssets.CelestialIcons[i] ? CosmosAssets.CelestialIcons[i] : CosmosAssets.StarIcon;
            var planetarium = Simple("planetarium", "Planetarium Floor", "A 6 m black-marble floor disc with a glowing star map inlaid. Walk on it.",
                CosmosBuild.PlanetariumFloor, () => cel(0), new Vector3(0f, 0.1f, 0f), 0.6f, 3.1f, new Vector3(0f, 1f, -0.6f));
            // A positive hex-disc radius makes the floor solid. `ApplySolid` then builds three
            // slabs of 6 m by about 3.46 m and 0.06 m thick, instead of a click sphere.
            planetarium.HexDiscRadius = 3f; planetarium.HexDiscThickness = 0.06f;
            planetarium.Category = "Cosmos Celestial";
            defs.Add(planetarium);
            defs.Add(Simple("living_constellation", "Living Constellation", "A warrior drawn in stars, shield raised, axe high.",
                CosmosBuild.LivingConstellation, () => cel(1), new Vector3(0f, 1.56f, 0f), 0.35f, 1.43f, new Vector3(0f, 0.05f, 1f)));
            defs.Add(Simple("observers_dais", "Observer's Dais", "A marble dais with turning runes and a star held in brass rings.",
                CosmosBuild.ObserversDais, () => cel(2), new Vector3(0f, 0.3f, 0f), 0.5f, 1.8f, new Vector3(0f, 0.3f, -1f)));
            var pillar = Simple("star_pillar", "Star-veined Pillar", "A 4 m pillar of vanilla black marble with glowing star veins.",
                CosmosBuild.StarPillar, () => cel(3), new Vector3(0f, 2f, 0f), 0.4f, 2.2f, new Vector3(0f, 0.15f, -1f));
            // A non-zero `BoxSize` also makes the piece solid, with one box collider centred at
            // `ColliderCenter`. Here that is a 4 m column centred 2 m up.
            pillar.BoxSize = new Vector3(0.8f, 4f, 0.8f);
            pillar.Category = "Cosmos Celestial";
            defs.Add(pillar);
            var tile = Simple("star_tile", "Star-veined Floor Tile", "A 2 x 2 m floor tile of the same star-veined marble. Walk on it.",
                CosmosBuild.StarTile, () => cel(3), new Vector3(0f, 0.05f, 0f), 0.5f, 1.3f, new Vector3(0f, 1f, -0.7f));
            tile.BoxSize = new Vector3(2f, 0.1f, 2f);
            tile.Category = "Cosmos Celestial";
            defs.Add(tile);
            // A negative centre puts the collider and focus below the pivot, for pieces that hang
            // from a ceiling.
            defs.Add(Simple("chandelier", "Celestial Chandelier", "Hang it from a ceiling: rings of star orbs turning on brass chains.",
                CosmosBuild.CelestialChandelier, () => cel(4), new Vector3(0f, -1.15f, 0f), 0.5f, 1.1f, new Vector3(0f, -0.2f, -1f)));
            defs.Add(Simple("starfall", "Starfall", "Hang it from a ceiling: a starry panel that rains falling stars.",
                CosmosBuild.Starfall, () => cel(5), new Vector3(0f, -1.2f, 0f), 0.4f, 2.2f, new Vector3(0f, 0.1f, -1f)));
            defs.Add(Simple("nebula_rift", "Nebula Rift", "A swirling nebula in a marble frame. Decoration: it does not teleport.",
                CosmosBuild.NebulaRift, () => cel(6), new Vector3(0f, 1.6f, 0f), 0.6f, 2f, new Vector3(0f, 0.05f, 1f)));
            // Every colour is also placeable.
            foreach (var rc in CosmosBuild.RiftColours)
            {
                // Looks up the position of this entry in the same array, and the build lambda
                // passes that colour index on to `NebulaRift`.
                int colour = Array.IndexOf(CosmosBuild.RiftColours, rc);
                defs.Add(Simple(rc.Prefab, "Nebula Rift (" + rc.Name + ")",
                    $"A swirling {rc.Name.ToLowerInvariant()} nebula in a marble frame. Decoration: it does not teleport.",
                    go => CosmosBuild.NebulaRift(go, colour), () => cel(6), new Vector3(0f, 1.6f, 0f), 0.6f, 2f, new Vector3(0f, 0.05f, 1f)));
            }
            // The scene demos: each marker places a whole demo around itself,
            // then removes itself.
            foreach (var entry in Showcases.Layouts)
            {
                // `reach` is used as the focus radius and is passed on to the marker build. A
                // reach of 5 gives the "about 10 m across" text.
                string id = entry.Key; float reach = entry.Value.Reach;
                var d = Simple("showcase_" + id, "Showcase: " + entry.Value.Label,
                    $"Places a whole {entry.Value.Label} demo here (about {reach * 2:0} m across; the ring shows the space it needs), then removes itself. Every piece it makes is a normal piece.",
                    go => CosmosBuild.ShowcaseMarker(go, id, reach), () => cel(id == "hall" ? 2 : 0), new Vector3(0f, 0.2f, 0f), 0.6f, reach, new Vector3(0f, 1f, -0.8f));
                // These definitions are removed again by the `RemoveAll` below, so they never
                // reach `Defs`.
                d.BoothSkip = true;
                defs.Add(d);
            }
            defs.Add(Simple("binary", "Binary Worlds", "An ice world and a dune world locked in orbit around each other.",
                CosmosBuild.Binary, () => CosmosAssets.Look(PlanetSpec.Ice).Icon, new Vector3(0f, 1.3f, 0f), 0.3f, 0.65f, new Vector3(0f, 0.35f, -1f)));

            // Floating swarms. The canopy is for ceilings, the cluster is for air.
            defs.Add(new CosmosPieceDef
            {
                Prefab = "alvilin_canopy",
                Name = "Star Canopy",
                Description = "Hang it from a ceiling: a field of twinkling stars and faint nebula below it.",
                Build = go => CosmosBuild.Stars(go, true),
                Icon = () => CosmosAssets.StarIcon,
                ColliderCenter = new Vector3(0f, -0.08f, 0f),
                ColliderRadius = 0.15f,
                Focus = new Vector3(0f, -1.1f, 0f),
                FocusRadius = 3.2f,
                ViewDir = new Vector3(0f, -0.35f, -1f),
            });
            // No view direction is set here, so this entry keeps whatever default `CosmosPieceDef`
            // gives `ViewDir`.
            defs.Add(new CosmosPieceDef
            {
                Prefab = "alvilin_cluster",
                Name = "Star Cluster",
                Description = "A floating ball of twinkling stars.",
                Build = go => CosmosBuild.Stars(go, false),
                Icon = () => CosmosAssets.StarIcon,
                ColliderCenter = new Vector3(0f, 1.5f, 0f),
                ColliderRadius = 0.2f,
                Focus = new Vector3(0f, 1.5f, 0f),
                FocusRadius = 1.6f,
            });

            // Appended before the cost and category pass, so these definitions also get their cost
            // from the shared table and may be re-sorted by kind.
            defs.AddRange(SkyPieces.Defs());
            defs.AddRange(GeneratedProps.Defs());

            // The showcase markers are not offered as pieces.
            defs.RemoveAll(d => d.Prefab.StartsWith("alvilin_showcase_", StringComparison.Ordinal));

            // One cost table for every kind.
            foreach (var d in defs)
            {
                // The cost is looked up by the full prefab name. This overwrites any cost that the
                // definition carried before.
                d.Cost = CosmosCosts.For(d.Prefab);
                // Sort the pieces into sub-tabs by kind.
                string k = d.Prefab.Replace("alvilin_", "");
                // The first matching rule sets the tab; a definition that matches no rule keeps
                // its earlier `Category`. For example, "alvilin_star_pillar" keeps "Cosmos
                // Celestial", while the lamps, orreries and "binary" stay null and fall back to
                // `Category` in `Register`.
                if (k == "worldmap" || k == "polychrome" || k.StartsWith("laser_", StringComparison.Ordinal)
                    || k.StartsWith("beacon_", StringComparison.Ordinal) || k.StartsWith("searchlight_", StringComparison.Ordinal))
                    d.Category = "Cosmos Utility";
                else if (k == "armillary" || k == "chandelier" || k == "observers_dais" || k == "starfall")
                    d.Category = "Cosmos Celestial";
                else if (k.StartsWith("crystal_", StringComparison.Ordinal))
                    d.Category = "Cosmos Flora";
                else if (k == "constellations" || k == "living_constellation"
                    || k == "canopy" || k == "cluster" || k == "aurora")
                    d.Category = "Cosmos Starlight";
                else if (k.StartsWith("nebula_", StringComparison.Ordinal) || k == "milky_way"
                    || k == "blackhole" || k == "comet" || k == "asteroid"
                    || k == "belt" || k == "meteorite" || k == "galaxy")
                    d.Category = "Cosmos Deep Space";
            }
            return defs;
        }

        /// <summary>
        /// Builds a definition whose id gets the "alvilin_" prefix and whose focus point equals the
        /// collider centre. Fields it does not set, such as `TargetBox`, `BoxSize` or `Category`,
        /// keep their defaults until the caller sets them.
        /// </summary>
        private static CosmosPieceDef Simple(string id, string name, string desc,
            Action<GameObject> build, Func<Sprite> icon, Vector3 center, float colliderRadius,
            float viewRadius, Vector3 viewDir)
        {
            return new CosmosPieceDef
            {
                Prefab = "alvilin_" + id,
                Name = name,
                Description = desc,
                Build = build,
                Icon = icon,
                ColliderCenter = center,
                ColliderRadius = colliderRadius,
                Focus = center,
                FocusRadius = viewRadius,
                ViewDir = viewDir,
            };
        }

        public static void Register(ManualLogSource log)
        {
            // Calls are idempotent while registered; only `Shutdown` re-arms this method.
            if (_registered)
            {
                return;
            }

            // Assets are built before any piece, since icon getters and build delegates read from
            // `CosmosAssets`.
            CosmosAssets.StartPanoramas();
            CosmosAssets.Build(log);
            LoadTimer.Mark("assets");

            // A failure here is logged as a warning, and piece registration goes on.
            try { CosmosCreatures.Register(log); } catch (Exception e) { log.LogWarning("Cosmos creatures failed: " + e.Message); }
            LoadTimer.Mark("creatures");
            // The placement effect is borrowed from this prefab's `Piece`. If the prefab is
            // missing, `_placeFx` stays null and `Assemble` leaves `m_placeEffect` unset.
            var fxSource = PrefabManager.Instance.GetPrefab("piece_groundtorch_mist");
            var fxPiece = fxSource ? fxSource.GetComponent<Piece>() : null;
            // `NameToLayer` returns -1 for an unknown layer name. `Assemble` and `ApplyTarget`
            // check for this before using the non-solid layer.
            int pieceLayer = LayerMask.NameToLayer("piece");
            int nonSolidLayer = LayerMask.NameToLayer("piece_nonsolid");
            // These statics must be set before the loop, because `Assemble` reads them for every
            // piece.
            _placeFx = fxPiece; _pieceLayer = pieceLayer; _nonSolidLayer = nonSolidLayer;
            CosmosMove.RegisterTool(log);
            CanopyOutline.RegisterTool(log);
            // The loop runs in `Defs` order, and each step is timed into `LoadTimer` buckets.
            foreach (var def in Defs)
            {
                // A piece whose cost item does not exist is left out.
                string missing = def.Cost.Select(r => r.Item)
                    .FirstOrDefault(i => PrefabManager.Instance.GetPrefab(i) == null);
                // The first cost item with no prefab is reported, and the whole piece is skipped.
                // It is not assembled, not registered and not tracked.
                if (missing != null)
                {
                    log.LogWarning("Cosmos: skipping " + def.Prefab + ", cost item '" + missing + "' does not exist.");
                    continue;
                }

                // An existing prefab of this name is reused and rebuilt, so a second registration
                // pass does not create a duplicate.
                var prefab = PrefabManager.Instance.GetPrefab(def.Prefab);
                if (!prefab)
                {
                    // Start from an empty ZNetView prefab.
                    prefab = PrefabManager.Instance.CreateEmptyPrefab(def.Prefab, hashName: true);
                }

                long pieceT = LoadTimer.Now();
                // `Strip` runs before `Assemble`, so children and extra components from an earlier
                // build are removed first.
                Strip(prefab);
                LoadTimer.Add("strip", pieceT); pieceT = LoadTimer.Now();
                Assemble(prefab, def);
                LoadTimer.Add("build", pieceT);
                LoadTimer.Item(def.Prefab, pieceT); pieceT = LoadTimer.Now();

                // The icon getter is only called here, after the assets have been built.
                var icon = def.Icon();
                LoadTimer.Add("icons", pieceT);
                var config = new PieceConfig
                {
                    Name = def.Name,
                    Description = def.Description,
                    PieceTable = "Hammer",
                    Category = def.Category ?? Category,
                    Icon = icon,
                    Requirements = def.Cost,
                };

                // A retired piece gets name, description and cost on its `Piece` and is registered
                // as a prefab only. It is not added to `PieceManager` or to `Registered`.
                if (def.Retired)
                {
                    // Kept available so existing pieces do not error, but no longer
                    // offered to build.
                    var probe = prefab.GetComponent<Piece>();
                    probe.m_name = def.Name;
                    probe.m_description = def.Description;
                    SetResources(probe, def.Cost);
                    RegisterPrefabOnly(prefab);
                    // `UpdateGate` reads this set and keeps any piece of this name disabled.
                    RetiredNames.Add(def.Prefab);
                    continue;
                }

                pieceT = LoadTimer.Now();
                // The `false` argument and the config's `Requirements` hand the piece to Jotunn.
                // The next line then rewrites `m_resources` from `ObjectDB` when it exists, scaled
                // by the current multiplier.
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));
                SetResources(prefab.GetComponent<Piece>(), def.Cost);
                LoadTimer.Add("jotunn add", pieceT); pieceT = LoadTimer.Now();
                // Adds the piece to the scene and the Hammer right away, if `ZNetScene` and
                // `ObjectDB` already exist. Otherwise it returns, and Jotunn's own pass handles
                // the piece.
                RegisterLate(prefab, def.Category ?? Category);
                LoadTimer.Add("hammer table", pieceT);
                // Only pieces that reach this line are gated by `UpdateGate`, unless another
                // module adds its own through `Track`.
                Registered.Add(prefab.GetComponent<Piece>());
            }

            LoadTimer.Mark("pieces");
            // Celestial architecture goes on its own tab. A failure logs and
            // leaves the rest of the mod standing.
            try { CelestialBuilding.Register(log, p => RegisterLate(p, "Cosmos Celestial"), Track); }
            catch (Exception e) { log.LogError("Celestial building registration failed: " + e); }
            LoadTimer.Mark("celestial");
            // The flag is set only after the whole loop and the celestial step have finished.
            _registered = true;
            // Resetting the key makes the next `UpdateGate` call apply the gate even if the
            // handshake state has not changed.
            _lastGateKey = int.MinValue;

            log.LogInfo($"Cosmos: {Registered.Count} pieces on the hammer ({Category} tab).");
        }

        // For a piece with no inventory item to sell: ZNetScene must be able to
        // create the prefab, or building it ends in a null reference in ZNetView.Awake.
        private static void RegisterPrefabOnly(GameObject prefab)
        {
            // `AddPrefab` may throw for a prefab Jotunn already holds. That case is ignored, and
            // the scene check below still runs.
            try { PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false)); }
            catch (Exception) { /* already known to Jotunn */ }
            // This step applies only once a `ZNetScene` exists and does not yet know the prefab
            // name.
            if (ZNetScene.instance && !ZNetScene.instance.GetPrefab(prefab.name))
            {
                PrefabManager.Instance.RegisterToZNetScene(prefab);
            }
        }

        // Pieces registered elsewhere join the hammer list here.
        internal static void Track(Piece piece) { if (piece) Registered.Add(piece); }

        internal static void RegisterLate(GameObject prefab)
        {
            RegisterLate(prefab, Category);
        }

        // Replaces any JVLmock_* cost item with the real one (see SetResources).
        internal static void FixResources(Piece piece)
        {
            // Nothing happens without a piece, a resource array or `ObjectDB`.
            if (!piece || piece.m_resources == null || !ObjectDB.instance) return;
            foreach (var r in piece.m_resources)
            {
                if (r == null) continue;
                string n = r.m_resItem ? r.m_resItem.name : null;
                // A null item, or an item whose name still has the mock prefix, is looked up again
                // by its bare name. For example, "JVLmock_Wood" becomes "Wood".
                if (!r.m_resItem || n.StartsWith("JVLmock_", StringComparison.Ordinal))
                {
                    // When the item reference is missing, `n` is null, so `item` is null and no
                    // lookup is made.
                    string item = n?.Replace("JVLmock_", "");
                    var prefab = string.IsNullOrEmpty(item) ? null : ObjectDB.instance.GetItemPrefab(item);
                    var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop) r.m_resItem = drop;
                }
            }
            // Entries that stay null, have no item, or still point at a mock are dropped. The
            // result may therefore be shorter than the original array.
            piece.m_resources = piece.m_resources.Where(r =>
                r != null && r.m_resItem && !r.m_resItem.name.StartsWith("JVLmock_", StringComparison.Ordinal)).ToArray();
        }

        // Applies the current cost multiplier to every (live) piece's m_resources.
        // Called when the cost table is rebuilt.
        internal static void ApplyCosts()
        {
            // Without `ObjectDB` there is nothing to resolve items against, so no cost changes.
            if (!ObjectDB.instance || PrefabManager.Instance == null) return;
            foreach (var def in Defs)
            {
                var prefab = PrefabManager.Instance.GetPrefab(def.Prefab);
                // If the prefab is not found, a null piece is passed, and `SetResources` returns
                // without changes.
                SetResources(prefab ? prefab.GetComponent<Piece>() : null, def.Cost);
            }
            // The celestial building pieces have their own cost table and are rescaled in the same
            // way.
            foreach (var kvp in CelestialBuilding.Costs)
            {
                var prefab = PrefabManager.Instance.GetPrefab(kvp.Key);
                SetResources(prefab ? prefab.GetComponent<Piece>() : null, kvp.Value);
            }
        }

        // Piece cost from config, scaled by the live multiplier; a multiplier of
        // zero or less makes the piece free.
        internal static void SetResources(Piece piece, RequirementConfig[] cost)
        {
            if (!piece || !ObjectDB.instance || cost == null) return;
            var reqs = new List<Piece.Requirement>();
            foreach (var c in cost)
            {
                var item = ObjectDB.instance.GetItemPrefab(c.Item);
                var drop = item ? item.GetComponent<ItemDrop>() : null;
                // A cost item missing from `ObjectDB` is skipped. When the multiplier is zero or
                // below, every entry is skipped, and the piece gets an empty, free list.
                if (!drop || CosmosCosts.Multiplier <= 0f) continue;
                // Amounts are rounded and never fall below 1. Amount 5 × 0.5 gives
                // `RoundToInt(2.5)` = 2, because halves round to even. Amount 1 × 0.3 rounds to 0
                // and is raised to 1.
                int amount = Mathf.Max(1, Mathf.RoundToInt(c.Amount * CosmosCosts.Multiplier));
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = amount,
                    m_recover = c.Recover,
                    m_amountPerLevel = c.AmountPerLevel,
                });
            }
            // The array is replaced, not merged, so earlier requirements do not survive.
            piece.m_resources = reqs.ToArray();
        }

        // Adds one prefab to both the ZNetScene and the Hammer's recipe list after
        // Jotunn's build-menu pass.
        internal static void RegisterLate(GameObject prefab, string category)
        {
            if (!ZNetScene.instance || !ObjectDB.instance) return;
            // Each step is skipped if it is already done, so calling this again for the same
            // prefab changes nothing.
            if (!ZNetScene.instance.GetPrefab(prefab.name))
            {
                PrefabManager.Instance.RegisterToZNetScene(prefab);
            }
            var table = PieceManager.Instance.GetPieceTable("Hammer");
            // If the Hammer table is not found, the prefab is still registered to the scene but
            // not added to any table.
            if (table && !table.m_pieces.Contains(prefab))
            {
                PieceManager.Instance.RegisterPieceInPieceTable(prefab, "Hammer", category);
            }
        }

        /// <summary>
        /// Builds a prefab or a live object from a definition. Collider, `Piece` settings and
        /// comfort come first, then the visual build, and then the helper components that depend on
        /// the built visuals and the focus.
        /// </summary>
        private static void Assemble(GameObject go, CosmosPieceDef def)
        {
            var placeFx = _placeFx;
            int pieceLayer = _pieceLayer, nonSolidLayer = _nonSolidLayer;
            // Non-solid definitions use the `piece_nonsolid` layer, when that layer exists;
            // everything else uses the `piece` layer.
            go.layer = def.NonSolid && nonSolidLayer >= 0 ? nonSolidLayer : pieceLayer;

            var view = go.GetComponent<ZNetView>();
            // Persistent and distant views keep the object saved in the world and loaded at range.
            view.m_persistent = true;
            view.m_distant = true;

            ApplyCollider(go, def, nonSolidLayer);

            var piece = go.GetComponent<Piece>();
            if (!piece) piece = go.AddComponent<Piece>();
            piece.m_groundPiece = false;
            piece.m_canBeRemoved = true;
            piece.m_randomTarget = false;
            piece.m_primaryTarget = false;
            // Only pieces without a solid box or hex disc clip through everything; solid floors
            // and pillars collide.
            piece.m_clipEverything = def.BoxSize == Vector3.zero && def.HexDiscRadius <= 0f;
            // Cleared here. `Register` and the rebuild methods write the real cost afterwards.
            piece.m_resources = Array.Empty<Piece.Requirement>();
            if (placeFx)
            {
                piece.m_placeEffect = placeFx.m_placeEffect;
            }

            CosmosDecorComfort.Apply(piece, def);
            // Comfort is applied before the build delegate runs.
            def.Build(go);

            // A preview shown while a piece is held.
            AddGhostPreview(go, def);

            // Only floating, non-anchored pieces with no solid collider rest on a surface.
            if (!def.Anchored && def.BoxSize == Vector3.zero && def.HexDiscRadius <= 0f)
            {
                // Floating pieces rest on the surface they are placed against.
                var half = def.TargetBox != Vector3.zero
                    ? def.TargetBox * 0.5f
                    : Vector3.one * Mathf.Clamp(def.FocusRadius * 0.6f, def.ColliderRadius, 2.5f);
                RestOnSurface.Attach(go, def.TargetCenter ?? def.Focus, half);
            }
            // Network-sync the scale.
            CosmosResize.EnableSyncedScale(go.GetComponent<ZNetView>());
            go.AddComponent<CosmosLightScaler>();

            var hover = go.AddComponent<CosmosHover>();
            hover.DisplayName = def.Name;
            // Anchored pieces pivot at their origin; all others pivot at the focus point.
            hover.Pivot = def.Anchored ? Vector3.zero : def.Focus;
            hover.Resizable = !def.NoResize;
            hover.BaseAcross = def.BaseAcross;
            hover.BaseTall = def.BaseTall;

            // A resizable dome carries its size so a rebuild restores it
            // (SkyPieces.AtRadius / RebuildAt).
            if (def.BuildSized != null && !go.GetComponent<CosmosDomeSize>())
                go.AddComponent<CosmosDomeSize>().Radius = def.SizedRadius;
            // Same for the length-built pieces: SizedLength is the length built at.
            if (def.BuildLength != null && !go.GetComponent<TunnelSize>())
                go.AddComponent<TunnelSize>().Length = def.SizedLength > 0 ? def.SizedLength : def.BaseLength;
        }

        // A copy of a length-built piece that builds at the given length.
        internal static CosmosPieceDef AtLength(CosmosPieceDef def, float length)
        {
            // Works on a clone, so the shared definition in `Defs` keeps its own build delegate
            // and target box.
            var sized = def.Clone();
            sized.Build = go => def.BuildLength(go, length);
            sized.SizedLength = length;
            if (def.TargetBox != Vector3.zero)
            {
                // Only the z depth scales with length. A z of 4 at a base length of 8, rebuilt at
                // 12, gives 4 / 8 × 12 = 6. The 0.01 floor avoids dividing by zero.
                sized.TargetBox = new Vector3(def.TargetBox.x, def.TargetBox.y,
                    def.TargetBox.z / Mathf.Max(0.01f, def.BaseLength) * length);
            }
            return sized;
        }

        // Rebuilds a placed length-built piece at a new length, keeping its cost.
        internal static bool RebuildLength(GameObject live, float length)
        {
            var prefab = PrefabOf(live);
            string name = prefab ? prefab.name : null;
            var def = name == null ? null : Defs.FirstOrDefault(d => d.Prefab == name);
            // Returns false without changing anything when the object maps to no definition, or
            // when that definition is not length-built.
            if (def == null || def.BuildLength == null) return false;

            var piece = live.GetComponent<Piece>();
            // The resources are saved before `Strip`, because `Assemble` empties `m_resources`.
            // Restoring them keeps the cost the piece was built with, not the current table.
            var resources = piece ? piece.m_resources : null;
            // `Strip` keeps the `Piece` component, so `piece` still refers to the same component
            // after the rebuild.
            Strip(live);
            Assemble(live, AtLength(def, length));
            if (piece && resources != null) piece.m_resources = resources;
            return true;
        }

        // The registered prefab a live piece was created from.
        internal static GameObject PrefabOf(GameObject live)
        {
            var view = live ? live.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !ZNetScene.instance) return null;
            // The prefab is found through the hash stored in the object's saved data. It is null
            // when the view is invalid or no scene exists.
            return ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
        }

        // Rebuilds a placed dome at a new radius, keeping its cost.
        internal static bool RebuildAt(GameObject live, float radius)
        {
            var prefab = PrefabOf(live);
            string name = prefab ? prefab.name : null;
            var def = name == null ? null : Defs.FirstOrDefault(d => d.Prefab == name);
            // Only definitions with a sized build can be rebuilt at a radius.
            if (def == null || def.BuildSized == null) return false;

            var piece = live.GetComponent<Piece>();
            var resources = piece ? piece.m_resources : null;
            Strip(live);
            Assemble(live, SkyPieces.AtRadius(def, radius));
            // This replaces the radius that `Assemble` took from the definition, so the component
            // holds the radius actually built.
            live.GetComponent<CosmosDomeSize>().Radius = radius;
            if (piece && resources != null) piece.m_resources = resources;
            return true;
        }

        // Rebuilds every placed Cosmos piece in the scene from its current def.
        internal static void RefreshPlaced(ManualLogSource log)
        {
            if (!ZNetScene.instance) return;
            int ghostLayer = LayerMask.NameToLayer("ghost");
            int rebuilt = 0, failed = 0;
            foreach (var piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Ghost-layer objects and any piece whose name lacks the "alvilin_" prefix are
                // skipped.
                if (!piece || piece.gameObject.layer == ghostLayer
                    || !piece.name.StartsWith("alvilin_", StringComparison.Ordinal))
                    continue;
                var view = piece.GetComponent<ZNetView>();
                var prefab = view && view.IsValid() ? PrefabOf(piece.gameObject) : null;
                var def = prefab ? Defs.FirstOrDefault(d => d.Prefab == prefab.name) : null;
                // Pieces whose prefab matches no current definition are left alone.
                if (def == null) continue;
                try
                {
                    if (def.BuildSized != null)
                    {
                        // A saved radius or length is read from the piece's data, with the
                        // definition's value as default. Zero or negative values fall back to that
                        // default.
                        float radius = view.GetZDO().GetFloat("renreren_dome_r", def.SizedRadius);
                        RebuildAt(piece.gameObject, radius > 0f ? radius : def.SizedRadius);
                    }
                    else if (def.BuildLength != null)
                    {
                        float length = view.GetZDO().GetFloat("renreren_tunnel_len", def.BaseLength);
                        RebuildLength(piece.gameObject, length > 0f ? length : def.BaseLength);
                    }
                    else
                    {
                        // The same save-and-restore of the cost as in the length and radius
                        // rebuilds.
                        var resources = piece.m_resources;
                        Strip(piece.gameObject);
                        Assemble(piece.gameObject, def);
                        piece.m_resources = resources;
                    }
                    rebuilt++;
                }
                catch (Exception e)
                {
                    failed++;
                    log.LogWarning("Cosmos: refreshing placed " + def.Prefab + " failed: " + e.Message);
                }
            }
            log.LogInfo($"Cosmos: rebuilt {rebuilt} placed piece(s) with the reloaded code" + (failed > 0 ? $" ({failed} failed)" : ""));
        }

        private static void ApplyCollider(GameObject prefab, CosmosPieceDef def, int nonSolidLayer)
        {
            // A definition is solid when it has a box size or a positive hex-disc radius.
            // Everything else gets an aim target instead.
            bool solid = def.BoxSize != Vector3.zero || def.HexDiscRadius > 0;
            if (!solid) { ApplyTarget(prefab, def, nonSolidLayer); return; }
            ApplySolid(prefab, def);
        }

        // The click target stands where the piece's own visuals sit, not at
        // the ground-centred pivot.
        private static void ApplyTarget(GameObject prefab, CosmosPieceDef def, int nonSolidLayer)
        {
            // Colliders left by `Strip` are removed first, so none of them survive the rebuild.
            foreach (var col in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(col);
            var holder = prefab;
            if (!def.NonSolid)
            {
                // A hover collider on the root and a separate target child.
                var hover = prefab.AddComponent<SphereCollider>();
                hover.center = def.ColliderCenter; hover.radius = def.ColliderRadius;
                // The target child sits on the non-solid layer when that layer exists, and
                // otherwise on the root's layer.
                holder = new GameObject("Target") { layer = nonSolidLayer >= 0 ? nonSolidLayer : prefab.layer };
                holder.transform.SetParent(prefab.transform, false);
            }
            // Explicit target centre, if set; otherwise the focus point.
            Vector3 c = def.TargetCenter ?? def.Focus;
            Collider target;
            if (def.TargetBox != Vector3.zero)
            {
                var box = holder.AddComponent<BoxCollider>();
                box.center = c; box.size = def.TargetBox;
                target = box;
            }
            else
            {
                var s = holder.AddComponent<SphereCollider>();
                // The sphere radius is the focus radius × 0.6, clamped to the collider radius and
                // 2.5. For the black hole, 1.19 × 0.6 = 0.714 lies inside 0.35–2.5.
                s.center = c; s.radius = Mathf.Clamp(def.FocusRadius * 0.6f, def.ColliderRadius, 2.5f);
                target = s;
            }
            var core = prefab.AddComponent<AimCore>();
            core.Target = target;
            // The cast is valid here, because a zero target box means the sphere branch above
            // created the target.
            core.BaseSize = def.TargetBox != Vector3.zero ? def.TargetBox : Vector3.one * ((SphereCollider)target).radius;
            core.BaseCenter = c;
            core.Pivot = def.Anchored ? Vector3.zero : def.Focus;
        }

        private static void ApplySolid(GameObject prefab, CosmosPieceDef def)
        {
            foreach (var collider in prefab.GetComponents<Collider>())
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            // A box takes precedence: when `BoxSize` is set, the hex-disc settings are ignored.
            if (def.BoxSize != Vector3.zero)
            {
                var box = prefab.AddComponent<BoxCollider>();
                box.center = def.ColliderCenter;
                box.size = def.BoxSize;
                return;
            }

            // A hexagonal disc as three slabs turned 60 degrees apart.
            if (def.HexDiscRadius > 0)
            {
                float r = def.HexDiscRadius;
                // The value named `halfA` is used as the slab depth, 2·r·tan 30°. For r = 3 each
                // slab is 6 m long and about 3.46 m deep.
                float halfA = 2f * r * Mathf.Tan(Mathf.Deg2Rad * 30f);
                for (int i = 0; i < 3; i++)
                {
                    var slab = new GameObject("Collider" + i) { layer = prefab.layer };
                    slab.transform.SetParent(prefab.transform, false);
                    slab.transform.localRotation = Quaternion.Euler(0f, i * 60f, 0f);
                    var box = slab.AddComponent<BoxCollider>();
                    // Centring at half the thickness puts each slab's bottom face on the pivot
                    // plane.
                    box.center = new Vector3(0f, def.HexDiscThickness * 0.5f, 0f);
                    box.size = new Vector3(2f * r, def.HexDiscThickness, halfA);
                }
                return;
            }

            // This line is reached only when solid is false, which `ApplyCollider` routes to
            // `ApplyTarget` instead.
            var sphere = prefab.AddComponent<SphereCollider>();
            sphere.center = def.ColliderCenter;
            sphere.radius = def.ColliderRadius;
        }

        private static void Strip(GameObject prefab)
        {
            // Children are destroyed from the last index down, because `DestroyImmediate` removes
            // each child from the list at once.
            for (int i = prefab.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
            }

            foreach (var component in prefab.GetComponents<Component>())
            {
                // `Transform`, the network view, `Piece` and colliders survive. Colliders are
                // replaced afterwards by `ApplyCollider`.
                if (component is Transform || component is ZNetView || component is Piece || component is Collider)
                {
                    continue;
                }
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        /// <summary>
        /// Encodes the last applied handshake state and force flag, so `UpdateGate` can skip
        /// repeated calls. `int.MinValue` never matches a real key.
        /// </summary>
        private static int _lastGateKey = int.MinValue;
        /// <summary>
        /// The live `Piece` components that `UpdateGate` enables or disables. They come from
        /// `Register` and `Track`.
        /// </summary>
        private static readonly List<Piece> Registered = new List<Piece>();
        // Pieces that are no longer offered (pieceDef.Retired) but are still
        // registered, so a world that already holds them keeps working.
        private static readonly HashSet<string> RetiredNames = new HashSet<string>();
        /// <summary>
        /// Set once in `Register` and read by every `Assemble` call.
        /// </summary>
        private static Piece _placeFx;
        private static int _pieceLayer;
        private static int _nonSolidLayer;

        public static void Shutdown(ManualLogSource log)
        {
            if (PieceManager.Instance == null)
            {
                return;
            }

            foreach (var def in Defs)
            {
                // Each removal is tried on its own, so one failure does not stop the rest.
                try { PieceManager.Instance.RemovePiece(def.Prefab); }
                catch (Exception e) { log.LogDebug("Cosmos: RemovePiece " + def.Prefab + ": " + e.Message); }
            }

            CosmosMove.ShutdownTool();
            CanopyOutline.ShutdownTool();
            CelestialBuilding.Shutdown();
            // Clearing the list also makes `UpdateGate` return early until pieces are registered
            // again.
            Registered.Clear();
            _registered = false;
        }

        // Enables only the pieces the server is known to accept: a server
        // without this mod deletes every Cosmos prefab a joiner places.
        public static void UpdateGate(bool forceAll, ManualLogSource log)
        {
            // Packs the state and the flag into one key: state 1 without force gives 2, with force
            // 3.
            int state = ServerHandshake.State * 2 + (forceAll ? 1 : 0);
            if (_lastGateKey == state || Registered.Count == 0)
            {
                return;
            }
            _lastGateKey = state;

            int enabled = 0;
            foreach (var piece in Registered)
            {
                if (!piece) continue;
                string n = piece.gameObject.name;
                // Retired names stay disabled even when forced. Otherwise a piece is allowed when
                // forced, or when the handshake accepts its name, given whether it belongs to the
                // first release.
                bool allow = !RetiredNames.Contains(n) && (forceAll || ServerHandshake.Allows(n, FirstRelease.Prefabs.Contains(n)));
                piece.m_enabled = allow;
                enabled += allow ? 1 : 0;
            }

            // Rebuild the available pieces so the enable state shows now.
            if (Player.m_localPlayer)
            {
                // The method is found by reflection. When it is missing, the null-conditional call
                // is skipped.
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList")?.Invoke(Player.m_localPlayer, null);
            }
            if (ZNet.instance)      // only worth saying once logged in
                log.LogInfo(enabled == Registered.Count
                    ? "Cosmos: all pieces enabled (the server runs this version of AlviLin, you are the server, or AllowOnRemoteServers is on)."
                    : enabled > 0
                        ? $"Cosmos: {enabled} of {Registered.Count} pieces enabled - the server runs an older AlviLin, so newer pieces stay hidden (it would delete them)."
                        : "Cosmos: pieces hidden - the server has not confirmed it runs AlviLin (a server without it deletes placed pieces).");
        }

        /// <summary>
        /// Adds an inactive "_GhostOnly" child with a GhostRevive component to a
        /// piece that has particle systems. Skipped when running headless.
        /// </summary>
        private static void AddGhostPreview(GameObject prefab, CosmosPieceDef def)
        {
            // No preview is added when running headless, or when the prefab has no particle
            // system, even an inactive one.
            if (CosmosAssets.Headless || prefab.GetComponentsInChildren<ParticleSystem>(true).Length == 0)
            {
                return;
            }
            var root = new GameObject("_GhostOnly");
            root.transform.SetParent(prefab.transform, false);
            root.SetActive(false);
            root.AddComponent<GhostRevive>();
        }

        public static IEnumerable<string> RegisteredNames()
        {
            // The names are produced lazily, and destroyed pieces are skipped, so the count can be
            // lower than `Registered.Count`.
            foreach (var piece in Registered)
            {
                if (piece)
                {
                    yield return piece.gameObject.name;
                }
            }
        }

    }
}
