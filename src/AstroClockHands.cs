using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// The device's arms, derived from the current sky at visual rate: the sun and moon arms sweep with
    /// the day fraction.
    /// </summary>
    public sealed class AstroClockHands : MonoBehaviour, IHoverLines, IBoothPrepare
    {
        public Transform Sun;
        public Transform Moon;

        private void Update() { Apply(); }

        public void Prepare() { Apply(); }

        private void Apply()
        {
            float t = EnvMan.instance ? EnvMan.instance.GetDayFraction() : 0.5f;
            var rot = Quaternion.Euler(0f, 0f, (t - 0.5f) * 360f);
            if (Sun) Sun.localRotation = rot;
            if (Moon) Moon.localRotation = rot;
        }

        public string HoverLines()
        {
            if (!EnvMan.instance) return "";
            int m = Mathf.FloorToInt(EnvMan.instance.GetDayFraction() * 24f * 60f);
            return $"Day {EnvMan.instance.GetDay()}, {m / 60:00}:{m % 60:00}";
        }
    }
}
