using HarmonyLib;
using System;
using UnityEngine;

namespace AlviLin
{
    // Hotkeys while looking at our pieces: [ / ] resizes around the piece's pivot, and
    // shift + [ / ] drives the height adjusters. Pieces inside someone else's ward are left alone.
    internal static class CosmosResize
    {
        const float Step = 1.15f;
        const float Min = 0.1f;
        const float Max = 50f;
        public static void Handle(KeyCode grow, KeyCode shrink)
        {
            var player = Player.m_localPlayer;
            if (!player || Typing()) return;
            float m = Input.GetKeyDown(grow) ? Step : Input.GetKeyDown(shrink) ? 1f / Step : 1f;
            if (Mathf.Approximately(m, 1f)) return;
            if (CosmosMove.Holding) return; // no resizing while a piece is being carried
            var target = FindTarget(player);
            var nv = target ? target.GetComponent<ZNetView>() : null;
            if (!nv || !nv.IsValid()) return;

            // Pieces with their own sizing rules get the first chance to handle the key.
            if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)
                && SkyRegion.TryResize(player, target, m)) return;
            if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)
                && CanopyShape.TryResize(player, target, m)) return;
            if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)
                && CosmosDomeSize.TryResize(player, target, m > 1f)) return;
            if ((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                && TunnelSize.TryResize(player, target, m > 1f)) return;
            if (!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)
                && LayerFit.TryGroupResize(player, target, m)) return;

            if (!target.Resizable && ((!Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
                || !target.GetComponent<BeamHeight>()))
            {
                player.Message(MessageHud.MessageType.Center, target.DisplayName
                    + " comes in sizes: pick Small, normal or Large in the hammer");
                return;
            }

            if (!PrivateArea.CheckAccess(target.transform.position)) {
                player.Message(MessageHud.MessageType.Center, "Cosmos: this is inside someone else's ward"); return; }

            // Beam-height adjuster: shift + [ / ] changes its height instead of the whole piece.
            var beam = target.GetComponent<BeamHeight>();
            if (beam && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
            {
                float k = beam.Step(m);
                player.Message(MessageHud.MessageType.Center, target.DisplayName + ": height x" + k.ToString("0.##"));
                return;
            }

            var t = target.transform;
            float ns = Mathf.Clamp(t.localScale.x * m, Min, Max);
            if (!nv.IsOwner()) nv.ClaimOwnership();
            var piv = t.TransformPoint(target.Pivot);
            nv.SetLocalScale(Vector3.one * ns);
            var np = piv - t.rotation * (target.Pivot * ns);
            t.position = np;
            nv.GetZDO()?.SetPosition(np);
            player.Message(MessageHud.MessageType.Center, target.DisplayName + ": x" + ns.ToString("0.##"));
        }

        // Shared target search for the hotkeys and the hammer highlight: what the player is
        // looking at, otherwise the nearest of ours found by the aim search.
        internal static CosmosHover FindTarget(Player player, float maxDistance = 8f, float searchRadius = 12f)
        {
            var hover = player.GetHoverObject();
            var target = hover ? hover.GetComponentInParent<CosmosHover>() : null;
            if (!target)
            {
                var loose = CosmosAim.Find(out var d, searchRadius);
                if (loose && d < maxDistance) target = loose.GetComponent<CosmosHover>();
            }
            return target;
        }

        // True while chat, console, text input, menu or inventory is open, so the hotkeys
        // don't fight typing.
        internal static bool Typing()
        {
            return (Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible()
                || TextInput.IsVisible() || Menu.IsVisible()
                || (InventoryGui.instance && InventoryGui.IsVisible());
        }

        public static void EnableSyncedScale(ZNetView nview)
        {
            AccessTools.Field(typeof(ZNetView), "m_syncInitialScale")?.SetValue(nview, true);
        }
    }
}
