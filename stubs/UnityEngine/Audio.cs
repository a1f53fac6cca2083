// Stand-in for UnityEngine.AudioSource, AudioClip and Animator: they hold what they are given; nothing plays.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object { }

    public class AudioSource : Behaviour { }

    public class Animator : Behaviour
    {
        internal readonly HashSet<string> _triggers = new HashSet<string>();
        public void SetTrigger(string name) => _triggers.Add(name);
    }
}
