// Stand-in for UnityEngine.Object (the engine's base object); see README.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }
}
