// Stand-in for Jotunn's Main: the GUID that plugins name in [BepInDependency].
namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "Jotunn";
    }
}
