using System.Collections.Generic;
using Melvavan.ImageViewer.Imaging.ImageGraphics;
namespace Melvavan.ImageViewer.Model
{
    public class ImageDataset
    {
        private readonly SortedDictionary<int, IImageGraphic> _frames = new SortedDictionary<int, IImageGraphic>();

        public int NumberOfFrames
        {
            get { return _frames.Count; }
        }

        /// <summary>
        /// keyed by frame index, in frame order
        /// </summary>
        public SortedDictionary<int, IImageGraphic> Frames
        {
            get { return _frames; }
        }

        public IImageGraphic GetFrameImageGraphic(int index)
        {
            return _frames[index];
        }
    }
}
