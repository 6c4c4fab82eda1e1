// Stand-in for Jotunn's Jotunn.Utils network-compatibility attribute, written from the plug-in's calls: it only
// states what the plug-in needs from other players' copies.
namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
    }

    public enum VersionStrictness
    {
        None,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}
