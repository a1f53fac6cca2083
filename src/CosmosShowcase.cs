/*
 * Places a showcase layout once per networked object, then removes that object.
 */
using System.IO.Compression;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace AlviLin
{
    public sealed class CosmosShowcase : MonoBehaviour
    {
        public string Layout = "hall";

        private const string SpawnedKey = "renreren_showcase_spawned";

        private void Start()
        {
            ZNetView view = GetComponent<ZNetView>();
            // Only the owner of a valid view acts; the flag is saved before spawning, so no later
            // owner places the pieces again.
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            // the pieces are placed only once per node
            if (view.GetZDO().GetBool(SpawnedKey, false)) return;
            view.GetZDO().Set(SpawnedKey, true);

            int placed = Showcases.Spawn(Layout, this.transform);
            if (Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"Cosmos showcase: placed {placed} pieces");

            // Destroying through ZNetScene also removes the object from the network.
            ZNetScene.instance.Destroy(this.gameObject);
        }
    }
}
