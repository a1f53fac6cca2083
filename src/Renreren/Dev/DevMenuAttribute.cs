/*
 * Holds placement data for a developer-menu entry on a static method or property. Only group and
 * label are required; the other settings default to empty strings and order 0.
 */
using System;

namespace Renreren.Dev
{
    /// <summary>
    /// Marks a static method or property for the dev menu: `Group` and `Label` place it, `Panel` picks the panel, `Order` sorts within the group.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    internal sealed class DevMenuAttribute : Attribute
    {
        public DevMenuAttribute(string group, string label) { Group = group; Label = label; }
        public string Group { get; }
        public string Label { get; }
        public string Keys { get; set; } = "";
        public string Hint { get; set; } = "";
        public int Order { get; set; }
        public string Panel { get; set; } = "";
    }
}
