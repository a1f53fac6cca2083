// Stand-in for Jotunn.Configs' CreatureConfig: src/ passes an empty one, so it holds nothing.
namespace Jotunn.Configs
{
    public class CreatureConfig
    {
    }
}
