// Stand-in only: the game's vanilla prefabs, items and materials that src/ asks for by name, built as
// plain GameObjects with the components src/ reads. They sit under an inactive root, as prefabs do.
using System.Collections.Generic;
using UnityEngine;

internal static class VanillaCatalogue
{
    private static GameObject s_root;
    // Materials no prefab holds stay alive here, so Resources.FindObjectsOfTypeAll finds them.
    private static readonly List<Object> s_loose = new List<Object>();

    // The cost items (CosmosCosts) and their display names.
    private static readonly (string prefab, string name)[] Items =
    {
        ("BlackMarble", "Black marble"), ("Crystal", "Crystal"), ("SurtlingCore", "Surtling core"),
        ("GreydwarfEye", "Greydwarf eye"), ("Bronze", "Bronze"), ("Stone", "Stone"), ("Iron", "Iron"),
        ("FineWood", "Fine wood"), ("Resin", "Resin"), ("Thistle", "Thistle"), ("MushroomBlue", "Blue mushroom"),
        ("Feathers", "Feathers"), ("Wisp", "Wisp"), ("TrophyDeer", "Deer trophy"),
    };

    // The black-marble shapes CelestialBuilding copies, with a box size for each.
    private static readonly (string prefab, Vector3 size)[] Marble =
    {
        ("blackmarble_floor", new Vector3(2f, 0.25f, 2f)), ("blackmarble_floor_triangle", new Vector3(2f, 0.25f, 2f)),
        ("blackmarble_tile_floor_1x1", new Vector3(1f, 0.1f, 1f)), ("blackmarble_floor_large", new Vector3(8f, 0.5f, 8f)),
        ("blackmarble_tile_wall_2x2", new Vector3(2f, 2f, 0.1f)), ("blackmarble_tile_wall_2x4", new Vector3(2f, 4f, 0.1f)),
        ("blackmarble_1x1", new Vector3(1f, 1f, 1f)), ("blackmarble_2x1x1", new Vector3(2f, 1f, 1f)),
        ("blackmarble_2x2x2", new Vector3(2f, 2f, 2f)), ("blackmarble_column_1", new Vector3(1f, 2f, 1f)),
        ("blackmarble_column_2", new Vector3(2f, 2f, 2f)), ("blackmarble_arch", new Vector3(2f, 1f, 1f)),
        ("blackmarble_stair", new Vector3(2f, 2f, 2f)), ("blackmarble_slope_1x2", new Vector3(1f, 1f, 2f)),
        ("blackmarble_base_1", new Vector3(2f, 0.5f, 2f)), ("blackmarble_out_1", new Vector3(2f, 0.5f, 0.5f)),
    };

    /// <summary>
    /// Each prefab built below is a few box meshes on bare components, where the game's prefabs
    /// carry their modelled meshes and full set of components.
    /// </summary>
    internal static void Build(ZNetScene scene, ObjectDB db)
    {
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);

        // Shader templates CosmosAssets picks by shader and keywords.
        Keep(Mat("standard_glow", "Standard", new Color(0.8f, 0.8f, 0.8f), "_EMISSION"));
        Keep(Mat("standard_glow_fade", "Standard", new Color(1f, 1f, 1f, 0.5f), "_EMISSION", "_ALPHABLEND_ON"));
        Keep(Mat("particle_add", "Legacy Shaders/Particles/Additive", Color.white));
        Keep(Mat("ForceField", "Custom/Distortion", new Color(0.6f, 0.8f, 1f, 0.3f)));
        // Game materials src/ clones by name.
        Keep(Mat("Charredspawner_mat", "Custom/Piece", new Color(0.3f, 0.1f, 0.1f), "_EMISSION"));
        Keep(Mat("blackmarble_movable", "Custom/Piece", new Color(0.12f, 0.12f, 0.14f)));
        Keep(Mat("yggdrasil_branch1", "Custom/Piece", new Color(0.35f, 0.3f, 0.4f)));
        Keep(Mat("swamptree1_bark", "Custom/Piece", new Color(0.3f, 0.25f, 0.2f)));
        foreach (var (n, c) in new[] {
            ("Grausten_mat", new Color(0.45f, 0.45f, 0.48f)), ("Grausten_RoofSlab_mat", new Color(0.35f, 0.35f, 0.4f)),
            ("dvergr_metal", new Color(0.5f, 0.5f, 0.55f)), ("dvergr_copper", new Color(0.72f, 0.45f, 0.2f)),
            ("door_wood", new Color(0.45f, 0.3f, 0.18f)) })
            Keep(Mat(n, "Custom/Piece", c));
        Material marble = Mat("blackmarble", "Custom/Piece", new Color(0.1f, 0.1f, 0.12f));
        Material rock = Mat("rock_mat", "Custom/Piece", new Color(0.4f, 0.4f, 0.4f));
        Material ice = Mat("BlackIce_Mat", "Custom/Piece", new Color(0.2f, 0.3f, 0.45f, 0.8f));
        Material hide = Mat("deer_hide", "Custom/Creature", new Color(0.55f, 0.4f, 0.25f));
        Material antler = Mat("deer_antler", "Custom/Creature", new Color(0.85f, 0.8f, 0.7f));
        Material skin = Mat("greydwarf_skin", "Custom/Creature", new Color(0.35f, 0.4f, 0.3f));
        Material glow = Mat("mist_glow", "Legacy Shaders/Particles/Additive", new Color(0.7f, 0.9f, 1f));

        // Items: the cost items and the Hammer, whose shared data holds the PieceTable.
        foreach (var (prefab, display) in Items) AddItem(scene, db, Item(prefab, display, rock));
        GameObject table = Prefab("_HammerPieceTable");
        // Build gives this table the mist torch and the black-marble shapes, a small part of the
        // pieces the game's hammer offers.
        PieceTable pieces = table.AddComponent<PieceTable>();
        GameObject hammer = Item("Hammer", "Hammer", rock);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = pieces;
        AddItem(scene, db, hammer);

        // The effect every placement spawns, carried by the mist torch's Piece.
        GameObject placeFx = Prefab("vfx_piece_place");
        placeFx.AddComponent<ParticleSystem>();
        scene.m_prefabs.Add(placeFx);

        GameObject torch = PiecePrefab("piece_groundtorch_mist", "Mist torch", new Vector3(0.3f, 1.5f, 0.3f), glow, placeFx);
        torch.AddComponent<WearNTear>();
        AddDemister(torch.transform, glow);
        AddPrefab(scene, torch);
        pieces.m_pieces.Add(torch);

        foreach (var (prefab, size) in Marble)
        {
            GameObject go = PiecePrefab(prefab, "Black marble " + prefab.Substring("blackmarble_".Length).Replace('_', ' '), size, marble, placeFx);
            go.AddComponent<WearNTear>();
            AddPrefab(scene, go);
            pieces.m_pieces.Add(go);
        }

        // The Demister source on its own, and the ice whose material CosmosAssets reads.
        GameObject ball = Prefab("demister_ball");
        ball.AddComponent<ZNetView>();
        ball.AddComponent<ZSyncTransform>();
        Shape(ball.transform, "model", new Vector3(0.3f, 0.3f, 0.3f), Vector3.zero, glow);
        AddDemister(ball.transform, glow);
        AddPrefab(scene, ball);

        GameObject core = Prefab("BlackIce_Core");
        core.AddComponent<ZNetView>();
        Shape(core.transform, "model", new Vector3(1f, 1f, 1f), new Vector3(0f, 0.5f, 0f), ice);
        core.AddComponent<BoxCollider>().size = Vector3.one;
        AddPrefab(scene, core);

        GameObject rock4 = Prefab("Rock_4");
        rock4.AddComponent<ZNetView>();
        Shape(rock4.transform, "model", new Vector3(3f, 2f, 3f), new Vector3(0f, 1f, 0f), rock);
        AddPrefab(scene, rock4);

        AddPrefab(scene, Deer(hide, antler));
        AddPrefab(scene, Greydwarf(skin));
    }

    internal static void Release()
    {
        if (s_root) Object.DestroyImmediate(s_root);
        s_root = null;
        foreach (Object o in s_loose) if (o) Object.DestroyImmediate(o);
        s_loose.Clear();
    }

    private static void Keep(Object o) => s_loose.Add(o);

    // A prefab: a GameObject under the inactive root, so none of its behaviours wake until it is instantiated.
    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        return go;
    }

    private static void AddPrefab(ZNetScene scene, GameObject go)
    {
        scene.m_prefabs.Add(go);
        scene.m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    private static void AddItem(ZNetScene scene, ObjectDB db, GameObject go)
    {
        db.m_items.Add(go);
        AddPrefab(scene, go);
    }

    private static GameObject Item(string prefab, string display, Material mat)
    {
        GameObject go = Prefab(prefab);
        go.AddComponent<ZNetView>();
        // An item here gets only its display name in the shared data; its other shared fields are
        // left unset, unlike the game's items.
        go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = display;
        Shape(go.transform, "model", new Vector3(0.3f, 0.3f, 0.3f), new Vector3(0f, 0.15f, 0f), mat);
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        return go;
    }

    private static GameObject PiecePrefab(string prefab, string display, Vector3 size, Material mat, GameObject placeFx)
    {
        GameObject go = Prefab(prefab);
        go.layer = LayerMask.NameToLayer("piece");
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_persistent = true;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = display;
        piece.m_description = display;
        piece.m_placeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = placeFx } };
        Vector3 center = new Vector3(0f, size.y / 2f, 0f);
        Shape(go.transform, "model", size, center, mat);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center;
        return go;
    }

    // The mist-clearing part: a child with the Demister and what it shows and sounds like.
    private static void AddDemister(Transform parent, Material glow)
    {
        var go = new GameObject("demister");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        go.AddComponent<Demister>();
        go.AddComponent<ParticleSystem>();
        Light light = go.AddComponent<Light>();
        light.color = new Color(0.7f, 0.9f, 1f);
        light.range = 6f;
        go.AddComponent<LightLod>();
        go.AddComponent<LightFlicker>();
        go.AddComponent<AudioSource>();
        go.AddComponent<ZSFX>();
    }

    private static GameObject Deer(Material hide, Material antler)
    {
        GameObject go = Prefab("Deer");
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<Rigidbody>();
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(0.6f, 1.8f, 1.4f);
        Character c = go.AddComponent<Character>();
        c.m_name = "Deer";
        // A bare BaseAI drives this Deer, where the game's deer has its animal AI, drops and
        // breeding configured; Procreation here is an empty class.
        go.AddComponent<BaseAI>();
        go.AddComponent<CharacterDrop>();
        go.AddComponent<Procreation>();
        Shape(go.transform, "Body", new Vector3(0.5f, 0.9f, 1.4f), new Vector3(0f, 1f, 0f), hide);
        Shape(go.transform, "Antlers", new Vector3(0.6f, 0.4f, 0.2f), new Vector3(0f, 1.8f, 0.5f), antler);
        return go;
    }

    private static GameObject Greydwarf(Material skin)
    {
        // This Greydwarf is a networked object with one boneless skinned box and no Character or
        // AI, unlike the game's Greydwarf, which is a fighting creature.
        GameObject go = Prefab("Greydwarf");
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        var model = new GameObject("Body");
        model.transform.SetParent(go.transform, false);
        SkinnedMeshRenderer r = model.AddComponent<SkinnedMeshRenderer>();
        r.sharedMesh = BoxMesh(new Vector3(0.6f, 1.4f, 0.5f), new Vector3(0f, 0.7f, 0f));
        r.sharedMaterial = skin;
        return go;
    }

    // A child holding a box mesh with the given material.
    private static void Shape(Transform parent, string name, Vector3 size, Vector3 center, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh(size, center);
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }

    private static Mesh BoxMesh(Vector3 size, Vector3 center)
    {
        Vector3 h = size / 2f;
        var v = new List<Vector3>();
        var tris = new List<int>();
        // Six faces, four corners each, wound outwards.
        Vector3[] normals = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (Vector3 n in normals)
        {
            Vector3 a = new Vector3(n.y, n.z, n.x), b = Vector3.Cross(n, a);
            int i = v.Count;
            foreach (var (s, t) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
            {
                Vector3 p = n + a * s + b * t;
                v.Add(center + Vector3.Scale(p, h));
            }
            tris.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
        }
        var mesh = new Mesh { name = "box" };
        mesh.vertices = v.ToArray();
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // A material on the named shader with a small painted main texture, and the other maps src/ copies.
    private static Material Mat(string name, string shader, Color color, params string[] keywords)
    {
        var mat = new Material(Shader.Find(shader)) { name = name, color = color };
        // Each map is an 8x8 generated texture of flat colour, standing in for the game's painted
        // textures under the same material names.
        mat.SetTexture("_MainTex", Tex(name + "_d", color, 0.15f));
        if (shader != "Legacy Shaders/Particles/Additive" && shader != "Custom/Distortion")
        {
            mat.SetTexture("_BumpMap", Tex(name + "_n", new Color(0.5f, 0.5f, 1f), 0f));
            mat.SetTexture("_MetallicGlossMap", Tex(name + "_m", Color.black, 0f));
            mat.SetTexture("_EmissionMap", Tex(name + "_e", Color.black, 0f));
            mat.SetColor("_EmissionColor", Color.black);
        }
        foreach (string k in keywords) mat.EnableKeyword(k);
        return mat;
    }

    // An 8x8 texture of the colour with a light checker grain of the given strength.
    private static Texture2D Tex(string name, Color color, float grain)
    {
        var tex = new Texture2D(8, 8) { name = name };
        var px = new Color[64];
        for (int i = 0; i < 64; i++)
        {
            float g = 1f + (((i % 8) + (i / 8)) % 2 == 0 ? grain : -grain);
            px[i] = new Color(color.r * g, color.g * g, color.b * g, color.a);
        }
        tex.SetPixels(px);
        tex.Apply();
        return tex;
    }
}
