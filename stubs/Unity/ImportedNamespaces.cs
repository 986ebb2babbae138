// Stand-in for the Unity engine (UnityEngine.SceneManagement, .Assertions, .Experimental.Rendering, Unity.Collections.LowLevel.Unsafe, Unity.Jobs, AOT): namespaces the code imports without calling anything in them.
namespace UnityEngine.SceneManagement
{
    /// <summary>Imported by the SDK; nothing in it is called.</summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace UnityEngine.Assertions
{
    /// <summary>Imported by the SDK; nothing in it is called.</summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>Imported by the SDK; nothing in it is called.</summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    /// <summary>Imported by the SDK; nothing in it is called.</summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace Unity.Jobs
{
    /// <summary>Imported by the SDK; nothing in it is called.</summary>
    internal static class NamespaceAnchor
    {
    }
}

namespace AOT
{
    /// <summary>Imported by the SDK; nothing in it is called.</summary>
    internal static class NamespaceAnchor
    {
    }
}
