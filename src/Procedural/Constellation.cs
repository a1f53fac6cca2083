/*
 * Plain mutable holder for a name, star positions and integer line data.
 */
namespace AlviLin.Procedural
{
    public sealed class Constellation
    {
        public string Name;
        public V3[] Stars;
        public int[] Lines;
    }
}
