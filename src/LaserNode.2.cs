/*
 * Connects networked nodes of the same channel with beams drawn between their Emit points. Each
 * node's ZDO holds a packed list of target ZDOIDs. A node flagged with V2Key uses that list, and
 * an unflagged node pairs with its nearest unflagged same-channel neighbour. Interact runs a
 * two-press protocol through the static _linkFrom: the first press picks a node and the second
 * toggles a link. LateUpdate re-resolves targets about twice a second, grows a pool of beam
 * copies, turns each beam towards the camera and, near the camera, runs particle bolts along each
 * path.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace AlviLin
{
    public sealed class LaserNode : MonoBehaviour, Interactable, IHoverLines
    {
        /// <summary>
        /// Longest gap in metres between Emit points that Interact accepts for a new link, compared
        /// as a squared distance.
        /// </summary>
        public const float Range = 30f;
        private const string LinksKey = "renreren_laser_links";
        private const string V2Key = "renreren_laser_v2";
        public int Channel;
        public Transform Emit;   // where the beam leaves the paired node
        public Transform Beam;
        public Color Glow = Color.white;
        private ZNetView _nview;
        /// <summary>
        /// Resolved targets for this frame. _beams and _lastK below are index-aligned with it, and
        /// _lastK holds the last bolt progress per beam, with -1 meaning resting.
        /// </summary>
        private readonly List<LaserNode> _targets = new List<LaserNode>();
        private readonly List<Transform> _beams = new List<Transform>();
        private readonly List<float> _lastK = new List<float>();
        /// <summary>
        /// The node picked by a first press, shared by all nodes; it is cleared by the second press
        /// or when that node is destroyed.
        /// </summary>
        private static LaserNode _linkFrom;

        /// <summary>
        /// True only for a networked node whose ZDO carries the V2Key flag, so its targets come
        /// from LinksKey instead of nearest-neighbour pairing.
        /// </summary>
        private bool Explicit => _live && _nview.IsValid() && _nview.GetZDO().GetBool(V2Key);

        private static readonly List<LaserNode> All = new List<LaserNode>();
        /// <summary>
        /// The most recently placed node per channel; channels of 32 or more are never recorded and
        /// so never auto-link.
        /// </summary>
        private static readonly LaserNode[] LastPlaced = new LaserNode[32];
        private bool _live;
        private float _next;
        private LaserNode _legacyPartner;

        private void Start()
        {
            _nview = GetComponent<ZNetView>();
            _live = _nview && _nview.IsValid();
            if (!_live) return;
            All.Add(this);
            if (Beam) Beam.gameObject.SetActive(false); // the template never shows itself
            var p = Player.m_localPlayer;
            var held = p ? p.GetSelectedPiece() : null;
            var zdo = _nview.GetZDO();
            // Only the owner acts, only on a node not yet flagged (the flag is set below), and
            // only while the player holds a piece; the two checks after this one require that
            // piece to be this object's prefab and the player to be within 20 m.
            if (!_nview.IsOwner() || zdo.GetBool(V2Key) || !held) return;
            if (held.name != CosmosPieces.PrefabOf(gameObject)?.name) return;   // not just built
            if ((p.transform.position - transform.position).sqrMagnitude >= 20f * 20f) return;
            zdo.Set(V2Key, true);

            // Alt-place skips the auto-link to the last node placed on this channel.
            bool altPlace = ZInput.GetButton("AltPlace") || ZInput.GetButton("JoyAltPlace");
            LaserNode last = Channel < LastPlaced.Length ? LastPlaced[Channel] : null;
            // The link is written only on the new node and points to the previous one, so the beam
            // is drawn from the new node.
            if (!altPlace && last && last._live && last != this &&
                (last.Emit.position - Emit.position).sqrMagnitude < 30f * 30f)
            {
                SetLinks(new List<ZDOID> { last._nview.GetZDO().m_uid });
            }
            // The node is recorded even when alt-place skipped the link, so the next node placed
            // on this channel links to it.
            if (Channel < LastPlaced.Length) LastPlaced[Channel] = this;
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (_linkFrom == this) _linkFrom = null;
        }

        /// <summary>
        /// The byte layout is an int count followed by that many ZDOIDs; a node that is not
        /// networked, or has no stored data, yields an empty list.
        /// </summary>
        private List<ZDOID> GetLinks()
        {
            var list = new List<ZDOID>();
            byte[] data = _live ? _nview.GetZDO().GetByteArray(LinksKey) : null;
            if (data != null)
            {
                var pkg = new ZPackage(data);
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++) list.Add(pkg.ReadZDOID());
            }
            return list;
        }

        private void SetLinks(List<ZDOID> links)
        {
            var pkg = new ZPackage();
            pkg.Write(links.Count);
            foreach (ZDOID id in links) pkg.Write(id);
            _nview.ClaimOwnership();      // the other end of a link may be remote — take the ZDO over once
            _nview.GetZDO().Set(LinksKey, pkg.GetArray());
            _next = 0f;   // re-resolve targets on the next update
        }

        // ---- hover / interact / item ----

        public string HoverLines()
        {
            if (!_live) return "";
            // While another node is picked, the hint depends only on whether this node shares its
            // channel.
            if (_linkFrom && _linkFrom != this)
                return _linkFrom.Channel == Channel
                    ? "[<color=yellow><b>$KEY_Use</b></color>] link to (or unlink from) the node you picked"
                    : "<color=#FF8080>a different color: links join one color only</color>";
            if (_linkFrom == this) return "[<color=yellow><b>$KEY_Use</b></color>] cancel linking";
            return $"[<color=yellow><b>$KEY_Use</b></color>] link to another node  ({_targets.Count} beam{(_targets.Count == 1 ? "" : "s")} from here)";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and nodes that are not networked are ignored, as is anyone without ward
            // access at this position.
            if (hold || !_live) return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
            // A press starts a new pick when nothing is picked or the picked node is no longer
            // networked.
            if (!_linkFrom || !_linkFrom._live)
            {
                _linkFrom = this;
                user.Message(MessageHud.MessageType.TopLeft, "Laser Link: now press E on another node of this color to link or unlink");
                return true;
            }
            // The pick is consumed before any check, so after any outcome, a rejection included,
            // linking starts again from a first press.
            LaserNode from = _linkFrom;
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
            // Both ends switch to explicit links.
            from._nview.GetZDO().Set(V2Key, true);
            _nview.GetZDO().Set(V2Key, true);
            ZDOID a = _nview.GetZDO().m_uid, b = from._nview.GetZDO().m_uid;
            var forA = from.GetLinks();
            var forB = GetLinks();
            // The non-short-circuit | runs both Remove calls, so a link stored on either node is
            // deleted from both lists and counts as an unlink. Otherwise the link is added only to
            // the first-picked node, pointing at this one.
            if (forA.Remove(a) | forB.Remove(b))
            {
                from.SetLinks(forA);
                SetLinks(forB);
                user.Message(MessageHud.MessageType.TopLeft, "Laser Link: unlinked");
            }
            else
            {
                forA.Add(a);
                from.SetLinks(forA);
                user.Message(MessageHud.MessageType.TopLeft, "Laser Link: linked");
            }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // ---- targeting + beam drawing ----

        private void Resolve()
        {
            // Stored ids are looked up in the loaded scene. Ids whose object is missing, is not a
            // LaserNode, is this node, lacks Emit, or is 990 square metres or more away (about
            // 31.5 m) are skipped for this pass only; the stored list is left unchanged.
            _targets.Clear();
            if (Explicit)
            {
                foreach (ZDOID id in GetLinks())
                {
                    GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
                    var node = go ? go.GetComponent<LaserNode>() : null;
                    if (node && node != this && node.Emit && (node.Emit.position - Emit.position).sqrMagnitude < 990f)
                        _targets.Add(node);
                }
                return;
            }
            // Legacy same-colour cross-wiring: nearest non-explicit node within 30 m (one end per pair).
            _legacyPartner = null;
            // Candidates must be strictly within 30 m (900 squared).
            float best = 30f * 30f;
            foreach (LaserNode other in All)
            {
                if (!other || other == this || other.Channel != Channel || !other.Emit || other.Explicit) continue;
                float d = (other.Emit.position - Emit.position).sqrMagnitude;
                if (d < best) { best = d; _legacyPartner = other; }
            }
            // Only one end of a pair draws the beam. If nodes with ids 10 and 20 pick each other,
            // only node 10 targets 20. If the partner's last pick was some other node, this node
            // draws. The partner's pick may date from its own previous resolve.
            if (_legacyPartner && (_legacyPartner._legacyPartner != this || GetInstanceID() < _legacyPartner.GetInstanceID()))
                _targets.Add(_legacyPartner);
        }

        private void LateUpdate()
        {
            if (!_live || !Beam || !Emit) return;
            if (Time.time >= _next)
            {
                // (id & 7) is 0 to 7, so intervals run from 0.50 to 0.64 s.
                _next = Time.time + 0.5f + (GetInstanceID() & 7) * 0.02f;   // staggered, ~2 Hz
                Resolve();
            }
            // The pool never shrinks; when targets drop, the spare beams are only deactivated in
            // the loop below.
            while (_beams.Count < _targets.Count)   // grow a pooled instance per extra target
            {
                Transform inst = Instantiate(Beam, Beam.parent);
                inst.name = "LaserBeam";
                var src = Beam.GetComponentsInChildren<Renderer>(true);
                var dst = inst.GetComponentsInChildren<Renderer>(true);
                var block = new MaterialPropertyBlock();
                for (int r = 0; r < src.Length && r < dst.Length; r++) { src[r].GetPropertyBlock(block); dst[r].SetPropertyBlock(block); } // copy the template's property blocks
                inst.gameObject.SetActive(true);
                _beams.Add(inst);
            }
            var cam = Camera.main;
            while (_lastK.Count < _beams.Count) _lastK.Add(-1f);
            // Bolts run only while the camera is within 90 m of the emitter.
            bool near = cam && (cam.transform.position - Emit.position).sqrMagnitude < 90f * 90f;
            for (int i = 0; i < _beams.Count; i++)
            {
                // A beam is shown only when it has a live target and a main camera exists.
                bool live = i < _targets.Count && _targets[i] && cam;
                if (_beams[i].gameObject.activeSelf != live) _beams[i].gameObject.SetActive(live);
                if (live)
                {
                    Lay(_beams[i], Emit.position, _targets[i].Emit.position, cam);
                    if (near) Bolt(i, Emit.position, _targets[i]);
                }
            }
        }

        // Stretches the beam between both ends and turns it around its axis towards the camera.
        private void Lay(Transform beam, Vector3 a, Vector3 b, Camera cam)
        {
            Vector3 axis = b - a;
            float len = axis.magnitude;
            // Ends closer than 1 cm leave the beam where it was.
            if (len < 0.01f) return;
            axis /= len;
            Vector3 mid = (a + b) * 0.5f;
            Vector3 view = Vector3.ProjectOnPlane(cam.transform.position - mid, axis); // face the camera
            if (view.sqrMagnitude < 1e-6f) view = Vector3.Cross(axis, Vector3.up);
            view.Normalize();
            // With forward set to the camera direction and up set to view × axis, the beam's local
            // x lies along the axis, which is why the length goes into the x scale.
            beam.SetPositionAndRotation(mid, Quaternion.LookRotation(view, Vector3.Cross(view, axis)));
            float lossy = Mathf.Max(0.01f, transform.lossyScale.x); // keep world length; don't scale the node
            // Worked case: at a node x scale of 2, a 10 m gap gives an x scale of 5.
            beam.localScale = new Vector3(len / lossy, 1f, 1f);
        }

        private const float BoltSpeed = 14f, BoltRest = 1.8f;
        private ParticleSystem _bolts;

        // One bolt runs emitter -> target, then rests so energy ARRIVES rather than streams. Each path
        // gets its own phase.
        private void Bolt(int i, Vector3 a, LaserNode target)
        {
            Vector3 b = target.Emit.position;
            // Travel time is the distance over 14 m/s, clamped to 0.25 to 2.2 s, and the period
            // adds 1.8 s of rest. For example, 14 m gives 1 s of travel and a 2.8 s period.
            float travel = Mathf.Clamp(Vector3.Distance(a, b) / BoltSpeed, 0.25f, 2.2f);
            float period = travel + BoltRest;
            // Both instance ids hash to a fraction from 0 to 1, so different node pairs fire out
            // of step.
            float phase = ((GetInstanceID() * 31 + target.GetInstanceID() * 17) & 0x3FF) / 1023f;
            float t = (float)((CosmosTime.Now / period + phase) % 1.0) * period;
            // k is the progress from 0 to 1 while the bolt travels, and -1 during the rest.
            float k = t < travel ? t / travel : -1f;
            float prev = _lastK[i];
            // Progress is stored before the material check so timing stays consistent.
            _lastK[i] = k;
            if (!EnsureBolts()) return;     // no material: the beam stands without its bolts
            if (k < 0f)
            {
                // The arrival flare fires once, on the first resting frame after a trip.
                if (prev >= 0f) Flare(b, 0.9f, 0.45f);
                return;
            }
            Vector3 head = Vector3.Lerp(a, b, Ease(k));
            // The tail is the previous frame's head, so each frame fills only the stretch newly
            // travelled; a fresh trip, or progress that wrapped back, starts from the emitter.
            Vector3 tail = prev >= 0f && prev <= k ? Vector3.Lerp(a, b, Ease(prev)) : a;
            if (prev < 0f) Flare(a, 0.6f, 0.3f);
            var ep = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            // One particle per 0.12 m, between 1 and 40; a 1.2 m stretch gives 10.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(tail, head) / 0.12f), 1, 40);
            Color c = Color.Lerp(Glow, Color.white, 0.25f);
            for (int s = 1; s <= steps; s++)            // catch up the draw, point by point
            {
                ep.position = Vector3.Lerp(tail, head, (float)s / steps);
                ep.velocity = Vector3.zero;
                ep.startLifetime = 0.35f;
                ep.startSize = 0.16f;
                ep.startColor = c;
                _bolts.Emit(ep, 1);
            }
            // A large, very short-lived particle marks the bolt's head.
            ep.position = head;
            ep.startLifetime = 0.05f;
            ep.startSize = 0.55f;
            ep.startColor = Color.Lerp(Glow, Color.white, 0.6f);
            _bolts.Emit(ep, 1);
        }

        private void Flare(Vector3 at, float size, float life)
        {
            var ep = new ParticleSystem.EmitParams
            {
                position = at, velocity = Vector3.zero,
                startLifetime = life, startSize = size,
                startColor = Color.Lerp(Glow, Color.white, 0.35f)
            };
            _bolts.Emit(ep, 1);
        }

        // One pooled system per node, emitted into rather than played, so flashes cost nothing between hits.
        private bool EnsureBolts()
        {
            // The system is built on first use; with neither material available it returns false,
            // and the next call tries again.
            if (_bolts) return true;
            Material mat = CosmosAssets.Sparkle8Mat ? CosmosAssets.Sparkle8Mat : CosmosAssets.GlowMat;
            if (!mat) return false;
            GameObject go = new GameObject("LaserBolts");
            go.transform.SetParent(transform, false);
            _bolts = go.AddComponent<ParticleSystem>();
            _bolts.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _bolts.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startSpeed = 0f;
            main.maxParticles = 600;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = _bolts.emission; em.enabled = false;   // the system's own emission never runs
            var sh = _bolts.shape; sh.enabled = false;
            var col = _bolts.colorOverLifetime;             // fade: 1 at 0%, 0.6 at 50%, 0 at 100%
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var size = _bolts.sizeOverLifetime;             // shrink to a fifth at end of life
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            _bolts.Play();
            return true;
        }

        /// <summary>
        /// Smoothstep: 0 maps to 0, 0.5 to 0.5 and 1 to 1, moving slowly near both ends.
        /// </summary>
        private static float Ease(float x) => x * x * (3f - 2f * x);
    }
}
