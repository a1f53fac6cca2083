// Stand-in for the Jotunn.Extensions namespace, which src/ imports.
namespace Jotunn.Extensions
{
    public static class Extensions
    {
    }
}
