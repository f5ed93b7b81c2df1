// Stand-in for the AVI library, which needs Windows' avifil32: the members that AviExporter calls.
using System.Drawing;
namespace AviLibary
{
    public interface IAviWriter
    {
        void Open(string fileName, uint frameRate);

        void AddFrame(Bitmap frame);

        void Close();
    }
}
