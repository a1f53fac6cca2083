// Stand-in-only: the host's handle on the game world's player side (spawning the local player with the
// hammer, the world's own singletons, aiming, choosing a piece, typing into the text dialog).
using UnityEngine;

public static partial class World
{
    static GameObject s_main;

    // The world's own parts, made once: ground generator, terrain tiles, weather, map, HUD, camera.
    public static void EnsureScene(int seed = 1234)
    {
        if (s_main) return;
        if (WorldGenerator.instance == null) WorldGenerator.instance = new WorldGenerator(seed);
        if (Localization.instance == null) Localization.instance = new Localization();
        s_main = new GameObject("_GameMain");
        s_main.AddComponent<ZoneSystem>();
        s_main.AddComponent<ClutterSystem>();
        s_main.AddComponent<EnvMan>();
        s_main.AddComponent<MessageHud>();
        s_main.AddComponent<Hud>();
        s_main.AddComponent<Chat>();
        s_main.AddComponent<Menu>();
        s_main.AddComponent<InventoryGui>();
        s_main.AddComponent<Console>();
        s_main.AddComponent<TextInput>();
        Minimap map = s_main.AddComponent<Minimap>();
        var label = new GameObject("BiomeName");
        label.transform.SetParent(s_main.transform, false);
        map.m_biomeNameSmall = label.AddComponent<TMPro.TMP_Text>();
        label.AddComponent<Animator>();
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        ZoneSystem.instance.LoadArea(Vector3.zero);
    }

    // The local player, standing on the ground at the position, holding the hammer.
    public static Player SpawnPlayer(Vector3 position)
    {
        EnsureScene();
        ZoneSystem.instance.LoadArea(position);
        position.y = Mathf.Max(position.y, ZoneSystem.instance.GetGroundHeight(position));
        var go = new GameObject("Player");
        go.layer = LayerMask.NameToLayer("character");
        go.transform.position = position;
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZNetView>();
        Player player = go.AddComponent<Player>();
        Player.m_localPlayer = player;
        GameObject hammer = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
        ItemDrop item = hammer ? hammer.GetComponent<ItemDrop>() : null;
        if (item) player.EquipTool(item.m_itemData);
        if (GameCamera.instance) GameCamera.instance.UpdateCamera(0f);
        return player;
    }

    // Looks at a point from the player's eye; the camera follows at once.
    public static void Aim(Vector3 point)
    {
        Player p = Player.m_localPlayer;
        if (!p) return;
        p.SetLookDir(point - p.GetEyePoint());
        if (GameCamera.instance) GameCamera.instance.UpdateCamera(0f);
    }

    // Chooses a piece of the hammer by prefab name; false when the hammer does not offer it.
    public static bool SelectPiece(string prefabName)
    {
        Player p = Player.m_localPlayer;
        return p && p.SetSelectedPiece(prefabName);
    }

    // Types text into the open text dialog and confirms it (null cancels).
    public static void TypeText(string text)
    {
        if (TextInput.instance) TextInput.instance.Submit(text);
    }
}
