/*
 * Draws animated laser beams between nodes of one channel and lets players link nodes by hand. A
 * node just placed by the local player is marked explicit and, unless Alt is held, links to the
 * last node placed on its channel. After that, Interact toggles a link between a picked node and a
 * second one. Links are stored as a packed ZDOID list in each node's network data. About every
 * half second, LateUpdate re-resolves targets. It uses those links, or for nodes never marked
 * explicit, the nearest unmarked node of the channel. It then lays one camera-facing beam per
 * target and emits travelling bolt particles while the camera is close.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// A laser emitter that draws beams to other nodes of the same channel.
    /// Nodes linked by hand keep their links in the network data; older nodes
    /// without them pair with the nearest such node of their channel.
    /// </summary>
    public sealed class LaserNode : MonoBehaviour, Interactable, IHoverLines
    {
        /// <summary>
        /// Range is in metres. It caps both hand-made links and legacy pairing.
        /// </summary>
        public const float Range = 30f;
        public Color Glow = Color.white;
        public int Channel;
        public Transform Emit;
        public Transform Beam;

        /// <summary>
        /// _targets, _beams and _lastK are matched by index, so beam i and bolt state i belong to
        /// target i.
        /// </summary>
        readonly List<LaserNode> _targets = new List<LaserNode>();
        readonly List<Transform> _beams = new List<Transform>();
        // previous bolt: -1 = not seen flying yet, otherwise 0..1 along the
        // flight; negative again means it has gone out
        readonly List<float> _lastK = new List<float>();
        const string LinksKey = "renreren_laser_links";
        const string V2Key = "renreren_laser_v2";
        /// <summary>
        /// This is the node picked by the first press. It is shared by all nodes until the second
        /// press or until that node is destroyed.
        /// </summary>
        static LaserNode _linkFrom;
        /// <summary>
        /// Holds every live node; legacy pairing searches it for a partner.
        /// </summary>
        static readonly List<LaserNode> All = new List<LaserNode>();
        // the last node placed on each channel
        static readonly LaserNode[] LastPlaced = new LaserNode[32];

        ZNetView _nview;
        bool _live;
        /// <summary>
        /// The time of the next Resolve; zero forces one on the next LateUpdate.
        /// </summary>
        float _next;
        LaserNode _legacyPartner;
        ParticleSystem _bolts;

        // bolt travel speed and the pause between two bolts
        const float BoltSpeed = 14f;
        const float BoltRest = 1.8f;

        /// <summary>
        /// A node whose ZDO lacks the flag reads as false here and falls back to nearest-node
        /// pairing.
        /// </summary>
        bool Explicit => _live && _nview.IsValid() && _nview.GetZDO().GetBool(V2Key, false);

        void Start()
        {
            _nview = GetComponent<ZNetView>();
            _live = _nview && _nview.IsValid();
            // Only nodes with a valid network view join All and draw beams.
            if (!_live) return;
            All.Add(this);
            if (Beam) Beam.gameObject.SetActive(false);

            // a node just placed by the local player links to the last one
            // placed on its channel
            var player = Player.m_localPlayer;
            var ghost = player ? player.GetSelectedPiece() : null;
            var nv = _nview;
            // Only the owner of a node not yet marked explicit, while a piece is selected for
            // building, goes on.
            if (!nv.IsOwner() || nv.GetZDO().GetBool(V2Key, false) || !ghost) return;
            // The node counts as just placed only when the selected piece is this node's own
            // prefab and the player is within 20 m.
            if (ghost.name != CosmosPieces.PrefabOf(gameObject)?.name) return;
            if ((player.transform.position - transform.position).sqrMagnitude >= 20f * 20f) return;

            // a fresh placement: mark it explicit so it never pairs by color.
            // HOLD Alt to place one deliberately unlinked.
            var zdo = nv.GetZDO();
            zdo.Set(V2Key, true);
            bool hold = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
            var prev = Channel < LastPlaced.Length ? LastPlaced[Channel] : null;
            // The previous node must still be live, must not be this one, and must be under 30 m
            // away. The link is stored on the new node, pointing back at prev.
            if (!hold && prev && prev._live && prev != this
                && (prev.Emit.position - Emit.position).sqrMagnitude < 30f * 30f)
                SetLinks(new List<ZDOID> { prev._nview.GetZDO().m_uid });
            // This is recorded even when Alt was held, so the next placement links to this node.
            if (Channel < LastPlaced.Length) LastPlaced[Channel] = this;
        }

        void OnDestroy()
        {
            All.Remove(this);
            // Clears a pending pick so a later press does not link from a destroyed node.
            if (_linkFrom == this) _linkFrom = null;
        }

        /// <summary>
        /// The stored data is an int count followed by that many ZDOIDs. A node that is not live,
        /// or has no stored links, gives an empty list.
        /// </summary>
        List<ZDOID> GetLinks()
        {
            var list = new List<ZDOID>();
            byte[] b = _live ? _nview.GetZDO().GetByteArray(LinksKey) : null;
            if (b != null)
            {
                var pkg = new ZPackage(b);
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++) list.Add(pkg.ReadZDOID());
            }
            return list;
        }

        void SetLinks(List<ZDOID> links)
        {
            var pkg = new ZPackage();
            pkg.Write(links.Count);
            foreach (var z in links) pkg.Write(z);
            // Ownership is claimed before the write. Zeroing _next makes the next LateUpdate
            // re-resolve at once.
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(LinksKey, pkg.GetArray());
            _next = 0f;
        }

        public string HoverLines()
        {
            if (!_live) return "";
            if (_linkFrom && _linkFrom != this)
            {
                if (_linkFrom.Channel != Channel)
                    return "<color=#FF8080>a different color: links join one color only</color>";
                return "[<color=yellow><b>$KEY_Use</b></color>] link to (or unlink from) the node you picked";
            }
            if (_linkFrom == this)
                return "[<color=yellow><b>$KEY_Use</b></color>] cancel linking";
            // The count is of targets resolved last time, so it can lag a fresh link by up to half
            // a second.
            return "[<color=yellow><b>$KEY_Use</b></color>] link to another node" + $"  ({_targets.Count} beam{(_targets.Count == 1 ? "" : "s")} from here)";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Returns false when the button is held, when the node is not live, or when the area
            // check at this spot fails. Every other outcome returns true.
            if (hold || !_live || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
            // With no pick, or a pick that is no longer live, this press picks this node.
            if (!_linkFrom || !_linkFrom._live)
            {
                _linkFrom = this;
                user.Message(MessageHud.MessageType.TopLeft, "Laser Link: now press E on another node of this color to link or unlink");
                return true;
            }
            var from = _linkFrom;
            // The pick is cleared before the checks, so a failed second press starts over from
            // nothing.
            _linkFrom = null;
            if (from == this)
            {
                user.Message(MessageHud.MessageType.TopLeft, "Laser Link: linking cancelled");
                return true;
            }
            if (from.Channel != Channel)
            {
                user.Message(MessageHud.MessageType.TopLeft, "Laser Link: those are different colors");
                return true;
            }
            if ((from.Emit.position - Emit.position).sqrMagnitude > Range * Range)
            {
                user.Message(MessageHud.MessageType.TopLeft, $"Laser Link: too far apart (over {Range:0} m)");
                return true;
            }
            // Both ends become explicit, so neither uses nearest-node pairing afterwards.
            from._nview.GetZDO().Set(V2Key, true);
            _nview.GetZDO().Set(V2Key, true);
            var a = _nview.GetZDO().m_uid;
            var b = from._nview.GetZDO().m_uid;
            // click again to take it back
            var fromLinks = from.GetLinks();
            var myLinks = GetLinks();
            // The non-short-circuit | always strips both lists. A link stored on either node
            // therefore counts, and pressing again removes it from both.
            if (fromLinks.Remove(a) | myLinks.Remove(b))
            {
                from.SetLinks(fromLinks);
                SetLinks(myLinks);
                user.Message(MessageHud.MessageType.TopLeft, "Laser Link: unlinked");
            }
            else
            {
                // A new link is stored only on the picked node, so only that node draws the beam.
                fromLinks.Add(a);
                from.SetLinks(fromLinks);
                user.Message(MessageHud.MessageType.TopLeft, "Laser Link: linked");
            }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        void Resolve()
        {
            _targets.Clear();
            if (Explicit)
            {
                // read the links off the network object each time
                foreach (var z in GetLinks())
                {
                    // These nodes are skipped this round: ones not loaded in the scene, this node
                    // itself, and ones at a squared distance of 990 or more, just above Range
                    // squared (900).
                    var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(z) : null;
                    var n = go ? go.GetComponent<LaserNode>() : null;
                    if (n && n != this && n.Emit && (n.Emit.position - Emit.position).sqrMagnitude < 990f)
                        _targets.Add(n);
                }
                return;
            }
            // older nodes pair with the nearest node of their channel that
            // has no explicit links
            _legacyPartner = null;
            // Starting at Range squared means only nodes nearer than 30 m can be chosen.
            float best = Range * Range;
            foreach (var n in All)
                if (n && n != this && n.Channel == Channel && n.Emit && !n.Explicit)
                {
                    float d = (n.Emit.position - Emit.position).sqrMagnitude;
                    if (d < best) { best = d; _legacyPartner = n; }
                }
            // mutual nearest pairs get one beam, drawn by the lower instance id
            if (_legacyPartner && (_legacyPartner._legacyPartner != this || GetInstanceID() < _legacyPartner.GetInstanceID()))
                _targets.Add(_legacyPartner);
        }

        void LateUpdate()
        {
            if (!_live || !Beam || !Emit) return;
            if (Time.time >= _next)
            {
                // Staggers nodes by up to 0.14 s using the low three bits of the instance id, so
                // they do not all resolve in the same frame.
                _next = Time.time + 0.5f + (GetInstanceID() & 7) * 0.02f;
                Resolve();
            }
            // a beam for every target; spares from a node with fewer targets
            // just switch off
            while (_beams.Count < _targets.Count)
            {
                // Clones copy the hidden template, so each one is switched on once its property
                // blocks are copied.
                var t = Object.Instantiate(Beam, Beam.parent);
                t.name = "LaserBeam";
                // copy the template's property blocks
                var src = Beam.GetComponentsInChildren<Renderer>(true);
                var dst = t.GetComponentsInChildren<Renderer>(true);
                var mpb = new MaterialPropertyBlock();
                for (int i = 0; i < src.Length && i < dst.Length; i++)
                {
                    src[i].GetPropertyBlock(mpb);
                    dst[i].SetPropertyBlock(mpb);
                }
                t.gameObject.SetActive(true);
                _beams.Add(t);
            }
            var cam = Camera.main;
            while (_lastK.Count < _beams.Count) _lastK.Add(-1f);
            // Beams are laid at any distance, but bolts are emitted only within 90 m of the
            // camera.
            bool near = cam && (cam.transform.position - Emit.position).sqrMagnitude < 90f * 90f;
            for (int i = 0; i < _beams.Count; i++)
            {
                // Beams beyond the target count are switched off, as are beams whose target was
                // destroyed and all beams when there is no camera.
                bool on = i < _targets.Count && _targets[i] && cam;
                if (_beams[i].gameObject.activeSelf != on) _beams[i].gameObject.SetActive(on);
                if (on)
                {
                    Lay(_beams[i], Emit.position, _targets[i].Emit.position, cam);
                    if (near) Bolt(i, Emit.position, _targets[i]);
                }
            }
        }

        void Lay(Transform beam, Vector3 a, Vector3 b, Camera cam)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // Endpoints closer than 0.01 apart leave the beam where it was.
            if (len < 0.01f) return;
            d /= len;
            Vector3 mid = (a + b) * 0.5f;
            // Side is the direction to the camera with its component along the beam removed. The
            // quad therefore faces the viewer while its local X follows the beam. When the camera
            // sits on the beam line, a horizontal perpendicular is used instead.
            Vector3 side = Vector3.ProjectOnPlane(cam.transform.position - mid, d);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(d, Vector3.up);
            side.Normalize();
            beam.SetPositionAndRotation(mid, Quaternion.LookRotation(side, Vector3.Cross(side, d)));
            // Length is divided by this node's world X scale; for example, 12 m at scale 2 gives a
            // local X of 6.
            float s = Mathf.Max(0.01f, transform.lossyScale.x);
            beam.localScale = new Vector3(len / s, 1f, 1f);
        }

        // a bolt of light travelling from a to the target
        void Bolt(int i, Vector3 a, LaserNode target)
        {
            // a bolt leaves the emitter and reaches the target a moment later;
            // the rest is the gap before the next one
            static float Ease(float x) { return x * x * (3f - 2f * x); }
            Vector3 b = target.Emit.position;
            // Flight time is distance over 14 m/s, kept between 0.25 and 2.2 s. For example, 21 m
            // gives 1.5 s, and with the 1.8 s rest a period of 3.3 s.
            float reach = Mathf.Clamp(Vector3.Distance(a, b) / BoltSpeed, 0.25f, 2.2f);
            float period = reach + BoltRest;
            // A fixed phase in 0..1 taken from both instance ids, so different pairs fire out of
            // step.
            float phase = ((GetInstanceID() * 31 + target.GetInstanceID() * 17) & 1023) / 1023f;
            // Example: with period 3.3, phase 0.5 and Now 10, (3.03 + 0.5) mod 1 is 0.53, so t is
            // 1.75. That is past the 1.5 s flight, so k is -1 and the bolt rests.
            float t = (float)((CosmosTime.Now / period + phase) % 1.0) * period;
            // flight fraction 0..1, or negative while the bolt is off and it
            // waits at the emitter for its next one
            float k = t < reach ? t / reach : -1f;
            float prev = _lastK[i];
            // Stored before the material check, so the flight state stays current even while
            // nothing can be drawn.
            _lastK[i] = k;
            // nothing to draw with when no material is loaded
            if (!EnsureBolts()) return;
            if (k < 0f)
            {
                // A flight that ended since the last frame flares once at the target.
                if (prev >= 0f) Flare(b, 0.9f, 0.45f);
                return;
            }
            Vector3 head = Vector3.Lerp(a, b, Ease(k));
            // The tail is last frame's head, so each frame fills the stretch the bolt crossed. It
            // falls back to the emitter on a new flight or if k went backwards.
            Vector3 tail = prev >= 0f && prev <= k ? Vector3.Lerp(a, b, Ease(prev)) : a;
            if (prev < 0f) Flare(a, 0.6f, 0.3f);
            // a burst is a chain of particles, so long jumps between two
            // frames still read as one unbroken bolt
            var emit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            // One particle per 0.12 m, from 1 to 40; a 1 m stretch gives 9.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(tail, head) / 0.12f), 1, 40);
            var glow = Color.Lerp(Glow, Color.white, 0.25f);
            for (int s = 1; s <= steps; s++)
            {
                emit.position = Vector3.Lerp(tail, head, s / (float)steps);
                emit.velocity = Vector3.zero;
                emit.startLifetime = 0.35f;
                emit.startSize = 0.16f;
                emit.startColor = glow;
                _bolts.Emit(emit, 1);
            }
            // A brief, larger particle marks the head of the bolt.
            emit.position = head;
            emit.startLifetime = 0.05f;
            emit.startSize = 0.55f;
            emit.startColor = Color.Lerp(Glow, Color.white, 0.6f);
            _bolts.Emit(emit, 1);
        }

        // the spark where the flight begins and where it ends
        void Flare(Vector3 at, float size, float life)
        {
            var emit = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = Vector3.zero,
                startLifetime = life,
                startSize = size,
                startColor = Color.Lerp(Glow, Color.white, 0.35f)
            };
            _bolts.Emit(emit, 1);
        }

        bool EnsureBolts()
        {
            // The particle system is built once, on first need, and reused afterwards.
            if (_bolts) return true;
            var mat = CosmosAssets.Sparkle8Mat ? CosmosAssets.Sparkle8Mat : CosmosAssets.GlowMat;
            if (!mat) return false;
            var go = new GameObject("LaserBolts");
            go.transform.SetParent(transform, false);
            _bolts = go.AddComponent<ParticleSystem>();
            // Particles come only from Emit calls: emission and shape are off and start speed is
            // zero. World space keeps them where they were emitted.
            _bolts.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _bolts.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startSpeed = 0f;
            main.maxParticles = 600;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = _bolts.emission;
            em.enabled = false;
            var sh = _bolts.shape;
            sh.enabled = false;
            // fades out over its life
            var col = _bolts.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            // shrinks as it fades
            var sz = _bolts.sizeOverLifetime;
            sz.enabled = true;
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            var tr = (Renderer)go.GetComponent<ParticleSystemRenderer>();
            tr.sharedMaterial = mat;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            _bolts.Play();
            return true;
        }
    }
}
