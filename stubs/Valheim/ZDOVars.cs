// Stand-in for the game's ZDOVars (hashes of the ZDO keys the game itself uses).
public static class ZDOVars
{
    public static readonly int s_scaleHash = ZDO.Key("scale");
    public static readonly int s_creator = ZDO.Key("creator");
}
