using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Melvavan.ImageViewer.Exporter.AVIExporter;
using Melvavan.ImageViewer.Imaging.ImageGraphics;
using Melvavan.ImageViewer.Model;
using Xunit;
namespace AviExporterTests
{
    /// <summary>
    /// grey16.dcm: 3x2, 16-bit, values 0..500 row by row; multi.dcm: three 2x2 8-bit frames;
    /// color.dcm: 2x2 red, green, blue, white; notdicom.dcm: text.
    /// </summary>
    public class AviExporterTests
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        [Fact]
        public void SeriesExportWritesAFrameForEachLoadedInstance()
        {
            AviExporter exporter = new AviExporter();
            Assert.True(exporter.ExportAvi(Series("PT", "grey16.dcm", "notdicom.dcm", "grey16.dcm"), Out("pt.avi")));
            Avi pt = Avi.Read(Out("pt.avi"));
            Assert.Equal(new[] { 2, 3, 2 }, new[] { pt.Frames, pt.Width, pt.Height });
            Assert.Equal(0xFFFFFF, pt.Pixel(1, 0, 0));
            Assert.Equal(0x000000, pt.Pixel(1, 2, 1));

            // A colour frame is drawn as it is, not inverted for PT.
            Assert.True(exporter.ExportAvi(Series("PT", "color.dcm"), Out("c.avi")));
            Avi color = Avi.Read(Out("c.avi"));
            Assert.Equal(0xFF0000, color.Pixel(0, 0, 0));
            Assert.Equal(0x0000FF, color.Pixel(0, 0, 1));

            Assert.True(exporter.ExportAvi(Series("CT", "grey16.dcm"), Out("ct.avi")));
            Avi ct = Avi.Read(Out("ct.avi"));
            Assert.Equal(0x000000, ct.Pixel(0, 0, 0));
            Assert.Equal(0xFFFFFF, ct.Pixel(0, 2, 1));
        }

        [Fact]
        public void InstancesExportCallsBackForEachWrittenFrameAndKeepsTheCallersParams()
        {
            ISopInstance[] instances = new List<ISopInstance>(Series("PT", "grey16.dcm", "notdicom.dcm", "grey16.dcm").Instances.Values).ToArray();
            List<string> calls = new List<string>();
            AviExporter exporter = new AviExporter();
            Assert.True(exporter.ExportAvi(instances, null, Out("a.avi"), (total, completed) => calls.Add(total + "," + completed)));
            Assert.Equal(new[] { "3,1", "3,2" }, calls);
            Assert.Equal(2, Avi.Read(Out("a.avi")).Frames);

            GraphicRenderParams renderParams = new GraphicRenderParams { SrcViewableRectangle = new Rectangle(1, 1, 1, 1) };
            Assert.True(exporter.ExportAvi(instances, renderParams, Out("b.avi"), null));
            Assert.Equal(0xFFFFFF, Avi.Read(Out("b.avi")).Pixel(0, 0, 0));
            Assert.Equal(new Rectangle(1, 1, 1, 1), renderParams.SrcViewableRectangle);
            Assert.Equal(Rectangle.Empty, renderParams.DstViewableRectangle);
            Assert.False(renderParams.Inverted);
        }

        [Fact]
        public void MultiFrameExportWritesEveryFrame()
        {
            List<string> calls = new List<string>();
            AviExporter exporter = new AviExporter();
            Assert.True(exporter.ExportAvi(Instance("multi.dcm"), new GraphicRenderParams(), Out("m.avi"), (total, completed) => calls.Add(total + "," + completed)));
            Assert.Equal(new[] { "3,1", "3,2", "3,3" }, calls);
            Avi avi = Avi.Read(Out("m.avi"));
            Assert.Equal(new[] { 3, 2, 2 }, new[] { avi.Frames, avi.Width, avi.Height });
            Assert.Equal(0x555555, avi.Pixel(1, 1, 0));

            Assert.False(exporter.ExportAvi(Instance("notdicom.dcm"), new GraphicRenderParams(), Out("n.avi"), null));
        }

        [Fact]
        public void RenderParamsSeriesExportUsesTheCallersParams()
        {
            // The bottom row of the image goes to the top row; the inverted background fills the rest.
            GraphicRenderParams renderParams = new GraphicRenderParams { SrcViewableRectangle = new Rectangle(0, 1, 3, 1), DstViewableRectangle = new Rectangle(0, 0, 3, 1), Inverted = true };
            Assert.True(new AviExporter().ExportAvi(renderParams, Series("CT", "grey16.dcm"), Out("r.avi")));
            Avi avi = Avi.Read(Out("r.avi"));
            Assert.Equal(0x666666, avi.Pixel(0, 0, 0));
            Assert.Equal(0x000000, avi.Pixel(0, 2, 0));
            Assert.Equal(0xFFFFFF, avi.Pixel(0, 0, 1));
        }

        [Fact]
        public void RenderParamsMultiFrameExportUsesTheCallersParamsForEveryFrame()
        {
            GraphicRenderParams renderParams = new GraphicRenderParams { SrcViewableRectangle = new Rectangle(0, 0, 2, 2), DstViewableRectangle = new Rectangle(0, 0, 2, 2), Inverted = true };
            Assert.True(new AviExporter().ExportAvi(renderParams, Instance("multi.dcm"), Out("m.avi")));
            Avi avi = Avi.Read(Out("m.avi"));
            Assert.Equal(3, avi.Frames);
            Assert.Equal(0xAAAAAA, avi.Pixel(1, 1, 0));
        }

        [Fact]
        public void FrameRateSetsTheAviRate()
        {
            AviExporter exporter = new AviExporter { FrameRate = 25 };
            Assert.True(exporter.ExportAvi(Series("CT", "grey16.dcm"), Out("f.avi")));
            Assert.Equal(25u, Avi.Read(Out("f.avi")).Rate);
        }

        [Fact]
        public void StopBeforeAnExportWithCallbackWritesNoFrame()
        {
            AviExporter exporter = new AviExporter { Stop = true };
            ISopInstance[] instances = { Instance("grey16.dcm") };
            Assert.True(exporter.ExportAvi(instances, null, Out("s.avi"), null));
            Assert.Equal(0, Avi.Read(Out("s.avi")).Frames);
            Assert.True(exporter.ExportAvi(Instance("multi.dcm"), new GraphicRenderParams(), Out("t.avi"), null));
            Assert.Equal(0, Avi.Read(Out("t.avi")).Frames);
        }

        [Fact]
        public void OutputFolderIsCreatedAndAnUnwritableOutputFailsWithALog()
        {
            string nested = Path.Combine(_dir, "a", "b", "x.avi");
            Assert.True(new AviExporter().ExportAvi(Series("CT", "grey16.dcm"), nested));
            Assert.Equal(1, Avi.Read(nested).Frames);

            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                Assert.False(new AviExporter().ExportAvi(Series("CT", "grey16.dcm"), _dir));
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.StartsWith("Error: ", log.ToString());
        }

        private string Out(string name)
        {
            return Path.Combine(_dir, name);
        }

        private static string Data(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        private static MSeries Series(string modality, params string[] files)
        {
            MSeries series = new MSeries(modality);
            for (int i = 0; i < files.Length; i++)
            {
                series.Instances.Add(i.ToString(), new MInstance(series, Data(files[i])));
            }
            return series;
        }

        private static MInstance Instance(string file)
        {
            return new MInstance(new MSeries("XA"), Data(file));
        }

        /// <summary>
        /// The headers and frames of an uncompressed 24-bit AVI file.
        /// </summary>
        private class Avi
        {
            public int Frames;
            public int Width;
            public int Height;
            public uint Rate;
            public readonly List<int> FrameOffsets = new List<int>();
            private byte[] _bytes;

            public static Avi Read(string path)
            {
                Avi avi = new Avi { _bytes = File.ReadAllBytes(path) };
                byte[] b = avi._bytes;
                for (int pos = 12; pos < b.Length;)
                {
                    string id = Encoding.ASCII.GetString(b, pos, 4);
                    int size = BitConverter.ToInt32(b, pos + 4);
                    if (id == "LIST")
                    {
                        pos += 12;
                        continue;
                    }
                    if (id == "avih")
                    {
                        avi.Frames = BitConverter.ToInt32(b, pos + 24);
                        avi.Width = BitConverter.ToInt32(b, pos + 40);
                        avi.Height = BitConverter.ToInt32(b, pos + 44);
                    }
                    if (id == "strh")
                    {
                        avi.Rate = BitConverter.ToUInt32(b, pos + 32);
                    }
                    if (id == "00db")
                    {
                        avi.FrameOffsets.Add(pos + 8);
                    }
                    pos += 8 + size + (size & 1);
                }
                Assert.Equal(avi.Frames, avi.FrameOffsets.Count);
                return avi;
            }

            /// <summary>
            /// The colour at x, y (from the top) of a frame, as 0xRRGGBB.
            /// </summary>
            public int Pixel(int frame, int x, int y)
            {
                int offset = FrameOffsets[frame] + (Height - 1 - y) * ((Width * 3 + 3) & ~3) + x * 3;
                return _bytes[offset + 2] << 16 | _bytes[offset + 1] << 8 | _bytes[offset];
            }
        }
    }
}
