// Stand-in for Jotunn.Utils' NetworkCompatibility attribute: what a plugin declares about clients and servers needing it.
using System;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NoNeedForSync }

    public enum VersionStrictness { None }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
