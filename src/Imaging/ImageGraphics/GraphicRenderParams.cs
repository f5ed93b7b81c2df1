using System.Drawing;
namespace Melvavan.ImageViewer.Imaging.ImageGraphics
{
    public class GraphicRenderParams
    {
        /// <summary>
        /// the part of the image that is drawn
        /// </summary>
        public Rectangle SrcViewableRectangle { get; set; }

        /// <summary>
        /// where in the bitmap it is drawn, scaled to fit
        /// </summary>
        public Rectangle DstViewableRectangle { get; set; }

        /// <summary>
        /// swaps black and white in greyscale images
        /// </summary>
        public bool Inverted { get; set; }

        public GraphicRenderParams Clone()
        {
            return (GraphicRenderParams)MemberwiseClone();
        }
    }
}
