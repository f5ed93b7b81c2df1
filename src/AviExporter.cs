/*
 * Renders medical image instances into bitmaps and appends them in order as frames of an AVI file.
 * Frames come either from one frame per instance of a series or array, or from every frame of one
 * multi-frame instance. Each ExportAvi overload creates the target folder if needed and opens a
 * writer with the current FrameRate. It loads instances on demand, draws each rendered image over
 * a black or white background, adds it as a frame and closes the writer. It returns true when no
 * exception escapes the outer try, and a failure on one frame only drops that frame. The two
 * overloads taking a progress callback also check Stop before every frame.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Melvavan.Common;
using Melvavan.ImageViewer.Imaging.ImageGraphics;
using Melvavan.ImageViewer.Model;
using AviLibary;
namespace Melvavan.ImageViewer.Exporter.AVIExporter
{
    /// <summary>
    /// Progress callback signature: totalCount is the number of items the export expects to handle,
    /// and completed counts frames actually added so far, so completed can end below totalCount
    /// when frames fail or Stop is set.
    /// </summary>
    public delegate void AviExportProgressEventHandler(int totalCount, int completed);

    /// <summary>
    /// Holds only the frame rate and stop flag shared by the exports; each ExportAvi call builds,
    /// opens and closes its own writer and bitmaps, so one exporter can run several exports one
    /// after another.
    /// </summary>
    public class AviExporter
    {
        private bool m_disposed;

        /// <summary>
        /// avi frame rate
        /// </summary>
        private uint _frameRate = 8;

        /// <summary>
        /// Checked only by the overloads that report progress, at the start of each iteration;
        /// nothing here sets it back to false, so it must be cleared before another stoppable
        /// export or that export adds no frames.
        /// </summary>
        private bool _stop = false;
        /// <summary>
        /// avi frame rate
        /// </summary>
        public uint FrameRate
        {
            get { return _frameRate; }
            set { _frameRate = value; }
        }

        public bool Stop
        {
            get { return _stop; }
            set { _stop = value; }
        }

        public AviExporter()
        {
        }

        /// <summary>
        /// export a PT-CT series into AVI
        /// </summary>
        /// <param name="series"></param>
        /// <param name="saveFileName"></param>
        /// <param name="compress"></param>
        /// <returns></returns>
        public bool ExportAvi(ISopSeries series, string saveFileName, bool compress = true)
        {
            // Becomes true only after Close returns normally, so any exception caught below leaves
            // false.
            bool result = false;
            //暂时不能支持压缩
            compress = false;
            try
            {
                // Path.GetDirectoryName yields an empty or null value for a bare file name, so a
                // folder is created only when the path names one; CreateDirectory also creates
                // missing parent folders.
                string dir = Path.GetDirectoryName(saveFileName);

                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // One render parameter object is reused for all instances; its rectangles and
                // Inverted flag are overwritten for each one before rendering.
                GraphicRenderParams renderParam = new GraphicRenderParams();
                IAviWriter Avi;

                if (compress)
                {
                    Avi = new AviWriterCompress();
                }
                else
                {
                    Avi = new AviWriter();
                }

                Avi.Open(saveFileName, _frameRate);

                // Frame order in the video is the enumeration order of the series' Instances
                // values; each value is cast to MInstance outside the inner try, so a value of
                // another type ends the export through the outer catch with false.
                foreach (MInstance instance in series.Instances.Values)
                {
                    // The inner try makes any exception while loading or rendering one instance
                    // drop just that frame, after which the loop continues with the next instance.
                    try
                    {
                        if (!instance.Loaded)
                        {
                            instance.LoadFile();
                        }

                        // An instance still not loaded after LoadFile contributes no frame.
                        if (!instance.Loaded)
                            continue;

                        // Only the first frame of each instance is used, so a multi-frame instance
                        // in the series yields a single video frame.
                        IImageGraphic igraphic = instance.ImageDataset.GetFrameImageGraphic(0);
                        // Source and destination both cover the full pixel grid, so the image is
                        // drawn at native size: a 128 x 128 slice becomes a 128 x 128 frame.
                        renderParam.DstViewableRectangle = new Rectangle(0, 0, igraphic.PixelCols, igraphic.PixelRows);
                        renderParam.SrcViewableRectangle = new Rectangle(0, 0, igraphic.PixelCols, igraphic.PixelRows);
                        // Monochrome images of a PT series are drawn inverted, and the background
                        // chosen below follows the same flag.
                        if (instance.ParentSeries.Modality.Equals("PT") && igraphic.Type == GraphicType.Mono)
                        {
                            renderParam.Inverted = true;
                        }
                        else
                        {
                            renderParam.Inverted = false;
                        }

                        using (Bitmap Mask = new Bitmap(igraphic.PixelCols, igraphic.PixelRows))
                        using (Bitmap renderImg = new Bitmap(Mask.Width, Mask.Height))
                        {
                            // The canvas is cleared to white for inverted renders and black
                            // otherwise, then the rendered bitmap is drawn over it; a new Bitmap
                            // starts fully transparent, so pixels RenderImage leaves untouched
                            // show the background.
                            Graphics g = Graphics.FromImage(renderImg);
                            igraphic.RenderImage(renderParam, Mask);
                            if (renderParam.Inverted)
                            {
                                g.Clear(Color.White);
                            }
                            else
                            {
                                g.Clear(Color.Black);
                            }
                            g.DrawImageUnscaled(Mask, 0, 0);
                            Avi.AddFrame(renderImg);
                        }
                    }
                    catch
                    {
                    }
                }

                // Reached only after the loop finishes, so the method returns true even if every
                // instance was skipped and no frame was added.
                Avi.Close();
                result = true;
            }
            catch (Exception e)
            {
                // Failures in folder creation, Open, enumeration or Close end here; they are
                // logged and the method returns false.
                Platform.Log(LogLevel.Error, e);
            }
            return result;
        }

        /// <summary>
        /// export a series into AVI
        /// </summary>
        /// <param name="instances"></param>
        /// <param name="renderParams"></param>
        /// <param name="saveFileName"></param>
        /// <param name="callback"></param>
        /// <param name="compress"></param>
        /// <returns></returns>
        public bool ExportAvi(ISopInstance[] instances, GraphicRenderParams renderParams, string saveFileName, AviExportProgressEventHandler callback, bool compress = true)
        {
            bool result = false;
            //暂时不能支持压缩
            compress = false;
            // A null argument gets default parameters; otherwise a clone is used, because the loop
            // overwrites rectangles and Inverted and would otherwise change the caller's object.
            if (renderParams == null)
            {
                renderParams = new GraphicRenderParams();
            }
            else
            {
                renderParams = renderParams.Clone();
            }

            // totalCount is the array length and is reported unchanged with every callback;
            // skipped instances do not raise completed, so 10 instances with one failing end at a
            // last callback of (10, 9).
            int totalCount = instances.Length;
            int completed = 0;
            try
            {
                string dir = Path.GetDirectoryName(saveFileName);

                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                IAviWriter Avi;

                if (compress)
                {
                    Avi = new AviWriterCompress();
                }
                else
                {
                    Avi = new AviWriter();
                }

                Avi.Open(saveFileName, _frameRate);

                foreach (ISopInstance instance in instances)
                {
                    // When Stop is set the loop exits, the writer is closed with the frames added
                    // so far and the method still returns true.
                    if (Stop) break;
                    try
                    {
                        // Only local-source instances go through the load check; other source
                        // types are rendered directly.
                        if (instance.SourceType == InstanceSourceType.Local)
                        {
                            if (!instance.Loaded)
                            {
                                instance.LoadFile();
                            }

                            if (!instance.Loaded)
                                continue;
                        }
                        IImageGraphic igraphic = instance.ImageDataset.GetFrameImageGraphic(0);
                        renderParams.DstViewableRectangle = new Rectangle(0, 0, igraphic.PixelCols, igraphic.PixelRows);
                        renderParams.SrcViewableRectangle = new Rectangle(0, 0, igraphic.PixelCols, igraphic.PixelRows);
                        if (instance.ParentSeries.Modality.Equals("PT") && igraphic.Type == GraphicType.Mono)
                        {
                            renderParams.Inverted = true;
                        }
                        else
                        {
                            renderParams.Inverted = false;
                        }

                        using (Bitmap Mask = new Bitmap(igraphic.PixelCols, igraphic.PixelRows))
                        using (Bitmap renderImg = new Bitmap(Mask.Width, Mask.Height))
                        {
                            Graphics g = Graphics.FromImage(renderImg);
                            igraphic.RenderImage(renderParams, Mask);
                            if (renderParams.Inverted)
                            {
                                g.Clear(Color.White);
                            }
                            else
                            {
                                g.Clear(Color.Black);
                            }
                            g.DrawImageUnscaled(Mask, 0, 0);
                            Avi.AddFrame(renderImg);
                            // completed and the callback follow a successful AddFrame; the
                            // callback runs inside the inner try, so an exception it throws is
                            // swallowed and the export goes on.
                            completed++;

                            if (callback != null)
                            {
                                callback(totalCount, completed);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                Avi.Close();
                result = true;
            }
            catch (Exception e)
            {
                Platform.Log(LogLevel.Error, e);
            }
            return result;
        }

        /// <summary>
        /// export a time serial instace into AVI
        /// </summary>
        /// <param name="multiFrameInstance"></param>
        /// <param name="renderParams"></param>
        /// <param name="saveFileName"></param>
        /// <param name="callback"></param>
        /// <param name="compress"></param>
        /// <returns></returns>
        public bool ExportAvi(MInstance multiFrameInstance, GraphicRenderParams renderParams, string saveFileName, AviExportProgressEventHandler callback, bool compress = true)
        {
            bool result = false;
            //暂时不能支持压缩
            compress = false;
            int completed = 0;

            // Cloned without a null check, so a null renderParams throws here, before the try, and
            // reaches the caller.
            GraphicRenderParams renderParam = renderParams.Clone();
            try
            {
                string dir = Path.GetDirectoryName(saveFileName);

                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                IAviWriter Avi;

                if (compress)
                {
                    Avi = new AviWriterCompress();
                }
                else
                {
                    Avi = new AviWriter();
                }

                // The writer is opened before the instance is loaded; if loading fails it is
                // closed right away and false is returned.
                Avi.Open(saveFileName, _frameRate);

                if (!multiFrameInstance.Loaded)
                {
                    multiFrameInstance.LoadFile();
                }
                if (!multiFrameInstance.Loaded)
                {
                    Avi.Close();
                    return result;
                }

                // totalCount is the dataset's declared frame count, while the loop walks
                // Frames.Values, so the progress total and the frames actually enumerated come
                // from different members.
                int totalCount = multiFrameInstance.ImageDataset.NumberOfFrames;

                foreach (IImageGraphic igraphic in multiFrameInstance.ImageDataset.Frames.Values)
                {
                    // Checked before each frame; stopping keeps the frames already added and still
                    // returns true.
                    if (Stop) break;
                    try
                    {
                        renderParam.DstViewableRectangle = new Rectangle(0, 0, igraphic.PixelCols, igraphic.PixelRows);
                        renderParam.SrcViewableRectangle = new Rectangle(0, 0, igraphic.PixelCols, igraphic.PixelRows);
                        // Inversion is decided per frame; the modality is the same for all frames
                        // here, so only a frame's graphic type can change the result.
                        if (multiFrameInstance.ParentSeries.Modality.Equals("PT") && igraphic.Type == GraphicType.Mono)
                        {
                            renderParam.Inverted = true;
                        }
                        else
                        {
                            renderParam.Inverted = false;
                        }

                        using (Bitmap Mask = new Bitmap(igraphic.PixelCols, igraphic.PixelRows))
                        using (Bitmap renderImg = new Bitmap(Mask.Width, Mask.Height))
                        {
                            Graphics g = Graphics.FromImage(renderImg);
                            igraphic.RenderImage(renderParam, Mask);
                            if (renderParam.Inverted)
                            {
                                g.Clear(Color.White);
                            }
                            else
                            {
                                g.Clear(Color.Black);
                            }
                            g.DrawImageUnscaled(Mask, 0, 0);
                            Avi.AddFrame(renderImg);
                            completed++;
                            if (callback != null)
                            {
                                callback(totalCount, completed);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                Avi.Close();
                result = true;
            }
            catch (Exception e)
            {
                Platform.Log(LogLevel.Error, e);
            }
            return result;
        }

        /// <summary>
        /// export sr into a AVI
        /// </summary>
        /// <param name="renderParams"></param>
        /// <param name="series"></param>
        /// <param name="saveFileName"></param>
        /// <param name="compress"></param>
        /// <returns></returns>
        public bool ExportAvi(GraphicRenderParams renderParams, ISopSeries series, string saveFileName, bool compress = true)
        {
            // The caller's parameters are used as given, with no clone and no per-instance
            // rectangles or inversion, so whatever the caller set applies to every frame.
            bool result = false;
            //暂时不能支持压缩
            compress = false;
            try
            {
                string dir = Path.GetDirectoryName(saveFileName);

                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                IAviWriter Avi;

                if (compress)
                {
                    Avi = new AviWriterCompress();
                }
                else
                {
                    Avi = new AviWriter();
                }

                Avi.Open(saveFileName, _frameRate);

                foreach (MInstance instance in series.Instances.Values)
                {
                    try
                    {
                        if (!instance.Loaded)
                        {
                            instance.LoadFile();
                        }

                        if (!instance.Loaded)
                            continue;

                        // Only the first frame is used; the bitmaps are sized to the image's own
                        // pixel grid, while the caller's rectangles decide what is drawn into
                        // them.
                        IImageGraphic igraphic = instance.ImageDataset.GetFrameImageGraphic(0);

                        using (Bitmap Mask = new Bitmap(igraphic.PixelCols, igraphic.PixelRows))
                        using (Bitmap renderImg = new Bitmap(Mask.Width, Mask.Height))
                        {
                            Graphics g = Graphics.FromImage(renderImg);
                            igraphic.RenderImage(renderParams, Mask);
                            // The background follows the caller's Inverted flag rather than the
                            // modality; a null renderParams fails here inside the inner catch, so
                            // every frame would be dropped.
                            if (renderParams.Inverted)
                            {
                                g.Clear(Color.White);
                            }
                            else
                            {
                                g.Clear(Color.Black);
                            }
                            g.DrawImageUnscaled(Mask, 0, 0);
                            Avi.AddFrame(renderImg);
                        }
                    }
                    catch
                    {
                    }
                }

                // This overload has no Stop check and no progress callback, so it always runs
                // through all instances.
                Avi.Close();
                result = true;
            }
            catch (Exception e)
            {
                Platform.Log(LogLevel.Error, e);
            }
            return result;
        }

        /// <summary>
        /// export multiple frame instance into AVI
        /// </summary>
        /// <param name="renderParams"></param>
        /// <param name="multiFrameInstance"></param>
        /// <param name="saveFileName"></param>
        /// <param name="compress"></param>
        /// <returns></returns>
        public bool ExportAvi(GraphicRenderParams renderParams, MInstance multiFrameInstance, string saveFileName, bool compress = true)
        {
            bool result = false;
            //暂时不能支持压缩
            compress = false;
            try
            {
                string dir = Path.GetDirectoryName(saveFileName);

                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                IAviWriter Avi;

                if (compress)
                {
                    Avi = new AviWriterCompress();
                }
                else
                {
                    Avi = new AviWriter();
                }

                Avi.Open(saveFileName, _frameRate);

                if (!multiFrameInstance.Loaded)
                {
                    multiFrameInstance.LoadFile();
                }
                // If the instance cannot be loaded, the writer opened above is closed and false is
                // returned.
                if (!multiFrameInstance.Loaded)
                {
                    Avi.Close();
                    return result;
                }

                // Every frame of the instance is added in the enumeration order of Frames, with no
                // Stop check and no progress reporting.
                foreach (IImageGraphic igraphic in multiFrameInstance.ImageDataset.Frames.Values)
                {
                    try
                    {
                        using (Bitmap Mask = new Bitmap(igraphic.PixelCols, igraphic.PixelRows))
                        using (Bitmap renderImg = new Bitmap(Mask.Width, Mask.Height))
                        {
                            Graphics g = Graphics.FromImage(renderImg);
                            igraphic.RenderImage(renderParams, Mask);
                            // Background colour comes from the caller's Inverted flag, the same
                            // for all frames of this export.
                            if (renderParams.Inverted)
                            {
                                g.Clear(Color.White);
                            }
                            else
                            {
                                g.Clear(Color.Black);
                            }
                            g.DrawImageUnscaled(Mask, 0, 0);
                            Avi.AddFrame(renderImg);
                        }
                    }
                    catch
                    {
                    }
                }

                Avi.Close();
                result = true;
            }
            catch (Exception e)
            {
                Platform.Log(LogLevel.Error, e);
            }
            return result;
        }

        /// <summary>
        /// Marks the object disposed and suppresses finalization; no writer or bitmap outlives an
        /// ExportAvi call, so nothing else is released here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls are harmless: only the first one flips the flag, and disposing is not
        /// used.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                m_disposed = true;
            }
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~AviExporter()
        {
            Dispose(false);
        }
    }
}
