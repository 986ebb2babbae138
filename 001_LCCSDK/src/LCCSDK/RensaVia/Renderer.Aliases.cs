namespace RensaVia
{
    // The names the Renderer's own partial files call it by, joined to the members that do that work.
    public partial class Renderer
    {
        private bool GetMeta(string _filePath, out SplatMeta _metaData) => TryLoadFile(_filePath, out _metaData);
        private void InitializeFallbackPipeline() => InitializePipeline();
        private void RefreshRenderQueue() => DispatchRenderables();
    }
}
