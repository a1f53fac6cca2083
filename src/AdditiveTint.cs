using UnityEngine;

namespace AlviLin
{
    // Sets a fixed _TintColor on renderers through the material property block,
    // so one shared material can be shown at different tints.
    public sealed class AdditiveTint : MonoBehaviour, IBoothPrepare
    {
        public Renderer[] Targets = new Renderer[0];
        public Color[] Tints = new Color[0];

        private void Awake()
        {
            Prepare();
        }

        public void Prepare()
        {
            var block = new MaterialPropertyBlock();
            for (int i = 0; i < Targets.Length; i++)
            {
                if (!Targets[i]) { continue; }
                Targets[i].GetPropertyBlock(block);
                block.SetColor("_TintColor", Tints[Mathf.Min(i, Tints.Length - 1)]);
                Targets[i].SetPropertyBlock(block);
            }
        }
    }
}
