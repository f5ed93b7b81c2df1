using System;
using System.IO;
using Melvavan.ImageViewer.Exporter.AVIExporter;
using Melvavan.ImageViewer.Model;
namespace ExportSeries
{
    /// <summary>
    /// Exports the *.dcm files of a folder, in name order, as one series into an AVI file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: ExportSeries.exe <folder> <output.avi> <modality>");
                return 1;
            }

            MSeries series = new MSeries(args[2]);
            string[] files = Directory.GetFiles(args[0], "*.dcm");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                series.Instances.Add(file, new MInstance(series, file));
            }

            bool result = new AviExporter().ExportAvi(series, args[1]);
            Console.WriteLine("{0}: {1}", result ? "exported" : "failed", args[1]);
            return result ? 0 : 1;
        }
    }
}
