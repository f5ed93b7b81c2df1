using System;
using System.IO;
using Melvavan.Common;
using Melvavan.ImageViewer.Imaging.ImageGraphics;
namespace Melvavan.ImageViewer.Model
{
    public class MInstance : ISopInstance
    {
        private readonly ISopSeries _parentSeries;
        private readonly string _fileName;
        private InstanceSourceType _sourceType = InstanceSourceType.Local;
        private bool _loaded;
        private ImageDataset _imageDataset;

        public MInstance(ISopSeries parentSeries, string fileName)
        {
            _parentSeries = parentSeries;
            _fileName = fileName;
        }

        public InstanceSourceType SourceType
        {
            get { return _sourceType; }
            set { _sourceType = value; }
        }

        public bool Loaded
        {
            get { return _loaded; }
        }

        public ImageDataset ImageDataset
        {
            get { return _imageDataset; }
        }

        public ISopSeries ParentSeries
        {
            get { return _parentSeries; }
        }

        /// <summary>
        /// Reads the DICOM file through gdcm, one IImageGraphic a frame. A file that cannot be read
        /// is logged and leaves Loaded false.
        /// </summary>
        public void LoadFile()
        {
            try
            {
                gdcm.ImageReader reader = new gdcm.ImageReader();
                reader.SetFileName(_fileName);
                // GetImage after a failed Read crashes the process, so Read is checked first.
                if (!reader.Read())
                {
                    throw new IOException("Cannot read DICOM file " + _fileName);
                }
                gdcm.Image image = reader.GetImage();
                int cols = (int)image.GetDimension(0);
                int rows = (int)image.GetDimension(1);
                int frames = image.GetNumberOfDimensions() == 3 ? (int)image.GetDimension(2) : 1;
                gdcm.PixelFormat format = image.GetPixelFormat();
                int samples = format.GetSamplesPerPixel();
                bool wide = format.GetBitsAllocated() == 16;
                bool signed = format.GetPixelRepresentation() == 1;
                bool planar = image.GetPlanarConfiguration() == 1;
                byte[] buffer = new byte[image.GetBufferLength()];
                image.GetBuffer(buffer);

                ImageDataset dataset = new ImageDataset();
                int frameLength = cols * rows * samples;
                for (int f = 0; f < frames; f++)
                {
                    int[] pixels = new int[frameLength];
                    for (int i = 0; i < frameLength; i++)
                    {
                        // Samples are kept interleaved; a planar frame holds each colour plane whole.
                        int s = f * frameLength + (planar ? i % samples * cols * rows + i / samples : i);
                        if (wide)
                        {
                            pixels[i] = signed ? (int)BitConverter.ToInt16(buffer, s * 2) : BitConverter.ToUInt16(buffer, s * 2);
                        }
                        else
                        {
                            pixels[i] = signed ? (int)(sbyte)buffer[s] : buffer[s];
                        }
                    }
                    dataset.Frames.Add(f, new ImageGraphic(cols, rows, samples == 1 ? GraphicType.Mono : GraphicType.Color, pixels));
                }
                _imageDataset = dataset;
                _loaded = true;
            }
            catch (Exception e)
            {
                Platform.Log(LogLevel.Error, e);
            }
        }
    }
}
