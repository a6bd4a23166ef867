namespace RapidTagger
{
    /// <summary>
    /// Optional contract for docking content that can respond to host zoom changes.
    /// </summary>
    internal interface IZoomAware
    {
        /// <summary>
        /// Applies the host-selected zoom factor to the content.
        /// </summary>
        void ApplyZoom(float factor);
    }
}
