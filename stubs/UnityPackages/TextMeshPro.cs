// stand-in for TextMesh Pro (TMPro): the viewer only imports the namespace
namespace TMPro
{
    internal static class _NsTMPro
    {
    }
}
