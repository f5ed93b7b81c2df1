using System.Drawing;
namespace Melvavan.ImageViewer.Imaging.ImageGraphics
{
    public enum GraphicType
    {
        Mono,
        Color
    }

    public interface IImageGraphic
    {
        int PixelCols { get; }

        int PixelRows { get; }

        GraphicType Type { get; }

        void RenderImage(GraphicRenderParams renderParams, Bitmap bitmap);
    }
}
