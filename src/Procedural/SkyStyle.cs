namespace AlviLin.Procedural
{
    /// <summary>One sky look for the dome and ceiling painters (SkyDomePainter.Styles).</summary>
    public sealed class SkyStyle
    {
        public string Id, Name;
        public Col Horizon, Zenith;
        public Col HorizonGlow;
        public float GlowAmount;
        public Col[] Cloud = new Col[0], Cloud2 = new Col[0];
        public float CloudAmount, Cloud2Amount;
        public float CloudScale = 1f;
        public Col Motes;                   // A == 0: no motes
        public float RotatePeriod = 900f;   // seconds per turn; 0 keeps the sky still
        public int Seed, Galaxies, Stars = 800;
        public bool Aurora, Galaxy, MilkyWay, ShootingStars, Breathe, Storm;
    }
}
