using UnityEngine;

namespace AlviLin
{
    // Palette cycling without one piece per colour: the chosen index is kept
    // in the piece's ZDO, and every IVariantTarget on the piece recolours when
    // it changes. Use cycles forward, the alternate key backward.
    public sealed class CosmosVariant : MonoBehaviour, Interactable, IBoothPrepare
    {
        public string Label = "Color";
        public string[] Names = new string[0];
        // Inspector override for the same piece at a different hue: a fixed
        // index presents as that index alone. -1 keeps the stored choice.
        public int Fixed = -1;
        private const string Key = "renreren_variant";
        private ZNetView _nview;
        private int _applied = -1;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void Start() { ApplyNow(); }

        private float _next;

        // The ZDO variant can change after Start; a half-second poll keeps idle
        // cost negligible while still picking up the change.
        private void Update()
        {
            if (Time.time >= _next)
            {
                _next = Time.time + 0.5f;
                ApplyNow();
            }
        }

        // Applies the current variant before the piece is shown in a booth.
        public void Prepare() { ApplyNow(); }

        public int Current
        {
            get
            {
                if (Fixed >= 0) { return Fixed; }
                return Names.Length == 0 || !_nview || !_nview.IsValid()
                    ? 0 : Mathf.Clamp(_nview.GetZDO().GetInt(Key, 0), 0, Names.Length - 1);
            }
        }

        public string CurrentName => Names.Length == 0 ? "" : Names[Mathf.Clamp(Current, 0, Names.Length - 1)];

        private void ApplyNow()
        {
            int cur = Current;
            if (cur == _applied) { return; }
            _applied = cur;
            foreach (IVariantTarget t in GetComponentsInChildren<IVariantTarget>(true))
            {
                t.ApplyVariant(cur);
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || Fixed >= 0 || Names.Length < 2 || !_nview || !_nview.IsValid()) { return false; }
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) { return false; }
            if (!_nview.IsOwner()) { _nview.ClaimOwnership(); }
            int next = (Current + (alt ? Names.Length - 1 : 1)) % Names.Length;
            _nview.GetZDO().Set(Key, next);
            ApplyNow();
            user.Message(MessageHud.MessageType.TopLeft, $"{Label}: {Names[next]}");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
