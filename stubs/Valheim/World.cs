// Stand-in only (the game's own start-up): boots the single-process world the host and the tests run.
using System;
using UnityEngine;

public static partial class World
{
    // Raised once ZNetScene and ObjectDB hold the vanilla catalogue; the Jotunn replacement turns it into
    // PrefabManager.OnVanillaPrefabsAvailable.
    public static event Action PrefabsReady;

    private static GameObject s_net;

    // headless: a dedicated server with no graphics device. clientOfServerWithoutMod: the local game joins
    // a server that runs no mod, so IsServer is false and routed calls to the server go unanswered.
    public static void Boot(bool headless = false, bool clientOfServerWithoutMod = false)
    {
        if (s_net) Shutdown();
        EngineLoop.Headless = headless;

        // The local peer's id; as a client, the server is another peer that never answers.
        const long serverUid = 1L, clientUid = 2L;
        long localUid = clientOfServerWithoutMod ? clientUid : serverUid;
        new ZDOMan(localUid);
        new ZRoutedRpc(localUid);

        s_net = new GameObject("_NetworkManager");
        s_net.AddComponent<ZNet>().Setup(!clientOfServerWithoutMod, serverUid);
        ZNetScene scene = s_net.AddComponent<ZNetScene>();
        ObjectDB db = s_net.AddComponent<ObjectDB>();

        VanillaCatalogue.Build(scene, db);
        PrefabsReady?.Invoke();
    }

    public static void Shutdown()
    {
        if (s_net) UnityEngine.Object.DestroyImmediate(s_net);
        s_net = null;
        VanillaCatalogue.Release();
        ZRoutedRpc.Close();
        ZDOMan.Close();
    }
}
