// The name the Renderer calls ShaderPropertyIds by, joined to the member that does that work.
internal partial class ShaderPropertyIds
{
    internal static void InitSplatShaderIds() => CacheSplatBufferIds();
}
