/*
 * Public entry points that let other plugins build the mod's wells, landmarks, creature looks,
 * crystals and sky materials. Each builder checks its target and that the assets are ready, then
 * hands off to the shared build code. Bad input returns false or null rather than throwing, and
 * the last three members do nothing.
 */
namespace AlviLin;

/// <summary>Cosmos's public integration surface — the same builders the pieces and celestials themselves use,
/// exposed so other plugins do not fork them. Builders return false with no target or before the assets are ready.</summary>
public static class CosmosApi
{
    /// <summary>
    /// A constant that callers can read to check which integration surface they are running
    /// against.
    /// </summary>
    public const int Version = 12;

    /// <summary>Builds a gravity-well ward under <paramref name="root"/>. Kind indexes the known wells.</summary>
    public static bool BuildGravityWell(UnityEngine.GameObject root, int kind)
    {
        // Kind must index CosmosBuild.Wells.
        if (!root || !CosmosAssets.Ready || kind < 0 || kind >= CosmosBuild.Wells.Length) return false;
        CosmosBuild.GravityWellPiece(root, kind);
        return true;
    }

    /// <summary>Builds the black-hole landmark under <paramref name="root"/>. Palette 1 picks the alternate look.</summary>
    public static bool BuildBlackHole(UnityEngine.GameObject root, float scale, int palette)
    {
        if (!root || !CosmosAssets.Ready) return false;
        // The scale is floored at 0.1. Any palette other than 1 gives the default look.
        CosmosBuild.BlackHole(root, UnityEngine.Mathf.Max(0.1f, scale), palette == 1);
        return true;
    }

    /// <summary>Builds the impact landmark under <paramref name="root"/>.</summary>
    public static bool BuildImpactNova(UnityEngine.GameObject root, float scale)
    {
        if (!root || !CosmosAssets.Ready) return false;
        CosmosBuild.ImpactNova(root, UnityEngine.Mathf.Max(0.1f, scale));
        return true;
    }

    /// <summary>Sky-layer style ids in registry order: 0 planetary, 1 atmosphere, 2 cloud.</summary>
    public static string[] SkyLayerIds(int kind) => kind switch
    {
        0 => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Procedural.SkyLayers.Planetaries, (p) => p.Id)),
        1 => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Procedural.SkyLayers.Skies, (p) => p.Id)),
        2 => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Procedural.SkyLayers.Clouds, (p) => p.Id)),
        _ => System.Array.Empty<string>(),
    };

    /// <summary>The material for a style id (null before the assets are ready / unknown id).</summary>
    public static UnityEngine.Material SkyLayerMaterial(int kind, string id)
    {
        // An unknown id or kind gives -1, which returns null.
        int i = System.Array.IndexOf(SkyLayerIds(kind), id);
        return i >= 0 && CosmosAssets.Ready ? CosmosAssets.LayerMaterial(kind, i) : null;
    }

    /// <summary>Celestial look on a creature root, fully opaque.</summary>
    public static bool MakeCelestial(UnityEngine.GameObject creature, string palette, bool antlers)
        => MakeCelestial(creature, palette, antlers, 1f);

    /// <summary>Celestial look on a creature root: a hide palette by name (<see cref="HidePaletteNames"/>, case-insensitive,
    /// unknown names fall back to the first), optional antlers, the hide at the given opacity.</summary>
    public static bool MakeCelestial(UnityEngine.GameObject creature, string palette, bool antlers, float opacity)
    {
        if (!creature || !CosmosAssets.Ready) return false;
        // FindIndex gives -1 for an unknown name, and Max turns that into 0, the first palette.
        int index = System.Math.Max(0, System.Array.FindIndex(CosmosAssets.HidePalettes,
            p => string.Equals(p.Item1, palette, System.StringComparison.OrdinalIgnoreCase)));
        var hide = CosmosAssets.HideVariant(CosmosAssets.StarHideMaterial(index), 1f, opacity);
        CosmosBuild.CelestialLook(creature, CosmosAssets.HidePalettes[index], antlers, hide);
        return true;
    }

    /// <summary>The hide-palette names, in <see cref="MakeCelestial(UnityEngine.GameObject, string, bool)"/>'s lookup order.</summary>
    public static string[] HidePaletteNames()
    {
        var names = new string[CosmosAssets.HidePalettes.Length];
        for (int i = 0; i < names.Length; i++) names[i] = CosmosAssets.HidePalettes[i].Item1;
        return names;
    }

    /// <summary>A celestial look with caller-supplied colors.</summary>
    public static bool MakeCelestialColors(UnityEngine.GameObject creature, UnityEngine.Color deep, UnityEngine.Color mid,
        UnityEngine.Color cloud, UnityEngine.Color haze, bool antlers, float opacity, bool voice)
    {
        if (!creature || !CosmosAssets.Ready) return false;
        const string customId = "custom";
        // Builds an ad hoc palette in the same five-field shape as the HidePalettes entries,
        // tagged "custom".
        var palette = new System.ValueTuple<string, UnityEngine.Color, UnityEngine.Color, UnityEngine.Color, UnityEngine.Color>(customId, deep, mid, cloud, haze);
        var hide = CosmosAssets.HideVariant(CosmosAssets.StarHideMaterial(palette), 1f, opacity);
        CosmosBuild.CelestialLook(creature, palette, antlers, hide);
        return true;
    }

    /// <summary>Builds a crystal cluster under <paramref name="root"/> in the given tint.</summary>
    public static bool BuildCrystalCluster(UnityEngine.GameObject root, UnityEngine.Color tint, int seed)
    {
        if (!root || !CosmosAssets.Ready) return false;
        CosmosBuild.CrystalClusterLook(root, tint, seed);
        return true;
    }

    /// <summary>The crystal cluster's materials for a tint — facet + core. Null before the assets are ready.</summary>
    public static UnityEngine.Material[] CrystalMaterials(UnityEngine.Color tint)
    {
        // Facet first, core second.
        return CosmosAssets.Ready
            ? new[] { CosmosAssets.CrystalFacetMaterial(tint), CosmosAssets.CrystalCoreMaterial(tint) }
            : null;
    }

    /// <summary>The dome mesh the sky layers sit on.</summary>
    public static UnityEngine.Mesh SkyDomeMesh(float radius) => CosmosBuild.SkyDome(radius);

    /// <summary>Always null in this version.</summary>
    public static UnityEngine.Material BundleMaterial(string name) => null;

    /// <summary>Accepted and ignored in this version.</summary>
    public static void RegisterBoothSubjects(string owner, string[] prefabs, System.Action<UnityEngine.GameObject, string> dress) { }

    /// <summary>Accepted and ignored in this version.</summary>
    public static void OnBundleUnload(System.Action beforeUnload) { }
}
