using System.Drawing;

namespace OBBETIX.VideoPlayer
{
    /// <summary>Tags and cover art of the loaded media (see Media.GetMetadata).</summary>
    public sealed class Metadata
    {
        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string AlbumArtist { get; set; }
        public string Genre { get; set; }
        public string Year { get; set; }
        public string Comment { get; set; }
        public Image Image { get; set; }
    }
}
