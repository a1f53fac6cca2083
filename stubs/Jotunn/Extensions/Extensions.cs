// Stand-in for the Jotunn.Extensions namespace: src/ imports it but calls none of its members, so it holds an empty class.
namespace Jotunn.Extensions
{
    public static class ExtensionMethods
    {
    }
}
