// Stand-in for the AVI library, which needs Windows' avifil32. AviExporter never uses this class
// (it sets compress to false), so it only compiles where the exporter names it: it writes
// uncompressed frames like AviWriter.
namespace AviLibary
{
    public class AviWriterCompress : AviWriter
    {
    }
}
