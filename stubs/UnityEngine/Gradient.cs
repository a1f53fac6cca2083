// Stand-in for UnityEngine.Gradient, GradientColorKey, GradientAlphaKey (colour ramps by keys).
namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        /// <summary>
        /// colorKeys and alphaKeys are plain fields here, so writing into an element or assigning a
        /// new array changes the gradient at once, unlike Unity, whose properties hand out and take
        /// copies; Evaluate here also assumes the keys are sorted by time, which only SetKeys does.
        /// </summary>
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            System.Array.Sort(this.colorKeys, (p, q) => p.time.CompareTo(q.time));
            System.Array.Sort(this.alphaKeys, (p, q) => p.time.CompareTo(q.time));
        }

        // Blends linearly between the keys around t; before the first key and after the last the end keys hold.
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (colorKeys.Length > 0)
            {
                int i = 0;
                while (i < colorKeys.Length && colorKeys[i].time < time) i++;
                if (i == 0) c = colorKeys[0].color;
                else if (i == colorKeys.Length) c = colorKeys[i - 1].color;
                else
                {
                    var p = colorKeys[i - 1]; var q = colorKeys[i];
                    c = Color.Lerp(p.color, q.color, q.time > p.time ? (time - p.time) / (q.time - p.time) : 1f);
                }
            }
            float a = 1f;
            if (alphaKeys.Length > 0)
            {
                int i = 0;
                while (i < alphaKeys.Length && alphaKeys[i].time < time) i++;
                if (i == 0) a = alphaKeys[0].alpha;
                else if (i == alphaKeys.Length) a = alphaKeys[i - 1].alpha;
                else
                {
                    var p = alphaKeys[i - 1]; var q = alphaKeys[i];
                    float t = q.time > p.time ? (time - p.time) / (q.time - p.time) : 1f;
                    a = p.alpha + (q.alpha - p.alpha) * t;
                }
            }
            c.a = a;
            return c;
        }
    }
}
