/*
 * Builds a per-pixel intensity projection over a series of image files into one WriteableBitmap.
 * ProjectionTechnique.Aip keeps a running average; any other technique keeps the maximum, or the
 * minimum when inverseProjection is set. AddImage opens each file through ImageFileHelper, copies
 * each part into a reusable ImageBuffer, and folds it into the target bitmap with unsafe pointer
 * loops; imageCount decides both the first-image copy and the weight of the average. SaveToFile
 * writes the bitmap as a TIFF, using a compression read from the application config. Any failure
 * inside AddImage closes the instance and rethrows.
 */
using Rendario.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rendario.Applications.Common.Utils
{
    /// <summary>
    /// Maximum/Average Intensity Projection (MIP) calculator.
    /// </summary>
    public class MipCreator : IDisposable
    {
        ProjectionTechnique technique;
        bool inverseProjection;
        /// <summary>
        /// Starts as None and may be replaced in the constructor from the TiffCompressOption app
        /// setting.
        /// </summary>
        private readonly TiffCompressOption tiffCompression = TiffCompressOption.None;

        WriteableBitmap targetBitmap;

        /// <summary>
        /// Unmanaged staging area for one image part. It is reused across parts and replaced only
        /// when a part's size or format differs.
        /// </summary>
        ImageBuffer buffer;

        /// <summary>
        /// Number of images folded into targetBitmap since the last Reset or size or format change.
        /// Zero makes the next image overwrite the target, and the count weights the running
        /// average.
        /// </summary>
        int imageCount;

        ImageFileHelper imageHelper; 

        public MipCreator(bool inverseProjection, ProjectionTechnique technique)
        {
            imageHelper = new ImageFileHelper();
            imageHelper.ReuseSources = true;
            this.inverseProjection = inverseProjection;
            this.technique = technique;
            targetBitmap = null;
            buffer = null;
            imageCount = 0;
            tiffCompression = TiffCompressOption.None;
            // The setting is parsed case-insensitively as a TiffCompressOption name. An
            // unrecognised value throws, with the setting text in the message, so construction
            // fails.
            string tiffCompressionSetting = ConfigurationManager.AppSettings["TiffCompressOption"];
            if (!string.IsNullOrEmpty(tiffCompressionSetting))
            {
                try
                {
                    this.tiffCompression = (TiffCompressOption)Enum.Parse(typeof(TiffCompressOption), tiffCompressionSetting, true);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Incorrect tiff compression option '{0}' used in the application .config file.",tiffCompressionSetting), e);
                }
            }
        }

        /// <summary>
        /// Resets the internal image counting. Useful when reusing the same object for a series of projections.
        /// After restting image, AddImage can be called again to calculate another projection.
        /// </summary>
        public void Reset()
        {
            // Only the count is cleared and the old pixels stay in targetBitmap. The next image
            // still replaces them fully: max and min copy on the first image, and the average
            // computes old * 0 + new.
            imageCount = 0;
        }

        /// <summary>
        /// Stops at the first file that fails, and by then AddImage has already closed this
        /// instance.
        /// </summary>
        public void AddImages(List<string> sourceImagePaths)
        {
            foreach (var path in sourceImagePaths)
            {
                AddImage(path);
            }
        }

        public void AddImage(string sourceImagePath)
        {
            try
            {
                imageHelper.OpenImageFile(sourceImagePath);
                
                // Check if the target bitmap format is incompatible with the source image format.
                if (targetBitmap != null)
                {
                    // A size or format change discards the running projection and starts a new
                    // bitmap and a new count, so the next image is copied as the first one.
                    if (targetBitmap.Width != imageHelper.Width ||
                        targetBitmap.Height != imageHelper.Height ||
                        targetBitmap.Format != imageHelper.PixelFormat)
                    {
                        // Dropping the bitmap here also discards the projection accumulated so
                        // far.
                        targetBitmap = null;
                        imageCount = 0;
                    }
                }

                // If no previous target bitmap exists, create a new one.
                if (targetBitmap == null)
                {
                    targetBitmap = NewWriteableBitmap(imageHelper.Width, imageHelper.Height, imageHelper.PixelFormat);
                }

                // AddImagePart writes through BackBuffer, which is meant to be written only while
                // the bitmap is locked.
                targetBitmap.Lock();
                foreach (ImageFileHelper.ImagePart part in imageHelper.GetImageParts())
                {
                    AddImagePart(part);
                }
                targetBitmap.Unlock();

                // Counted after all parts, so every part of one image sees the same imageCount for
                // its first-image test and average weight.
                imageCount += 1;
            }
            catch
            {
                // Close sets imageHelper to null, so this instance cannot open further files after
                // a failure.
                Close();
                throw;
            }
        }

        public void SaveToFile(string metadataString, string targetImagePath)
        {
            // Missing target directories are created; a bare file name is written relative to the
            // current directory.
            string targetDir = Path.GetDirectoryName(targetImagePath);
            if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }
            
            // Save target Bitmap into target Tiff file.
            TiffBitmapEncoder encoder = new TiffBitmapEncoder();
            encoder.Compression = tiffCompression;

            BitmapFrame frame;

            if (metadataString != null)
            {
                // When metadataString is given, it is stored as the TIFF Title; a null value
                // writes the frame without metadata.
                BitmapMetadata metadata = new BitmapMetadata("tiff");
                metadata.Title = metadataString;

                frame = BitmapFrame.Create(targetBitmap, thumbnail: null, metadata: metadata, colorContexts:null);
            }
            else
            {
                frame = BitmapFrame.Create(targetBitmap);
            }
            encoder.Frames.Add(frame);
            // FileMode.Create overwrites an existing file at the target path.
            using (FileStream fileStream = new FileStream(targetImagePath, FileMode.Create))
            {
                encoder.Save(fileStream);
            }
        }

        public void Close()
        {
            // Null checks make repeated Close or Dispose calls harmless.
            if (imageHelper != null)
            {
                imageHelper.Dispose();
                imageHelper = null;
            }
            targetBitmap = null;
            FreeBuffer();
        }

        unsafe void AddImagePart(ImageFileHelper.ImagePart imagePart)
        {
            // A part with a different size or format gets a fresh buffer. Stripes of equal size
            // share one buffer.
            if (buffer != null)
            {
                if (buffer.Height != imagePart.Image.PixelHeight ||
                    buffer.Width != imagePart.Image.PixelWidth ||
                    buffer.Format != imagePart.Image.Format)
                {
                    FreeBuffer();
                }
            }
            if (buffer == null)
            {
                buffer = new ImageBuffer(imagePart.Image.PixelHeight, imagePart.Image.PixelWidth, imagePart.Image.Format);
            }

            Int32Rect wpfFullPartRect = new Int32Rect(0, 0, imagePart.Image.PixelWidth, imagePart.Image.PixelHeight);
            // Copies the whole part into the buffer using the buffer's own stride, which may
            // include row padding.
            imagePart.Image.CopyPixels(wpfFullPartRect, buffer.Buffer, buffer.Size, buffer.Stride);

            int sizeOfColorDepth;
            // Only 8- and 16-bit-per-pixel formats are handled, one sample per pixel. Any other
            // format throws, and AddImage then closes the instance.
            switch (imagePart.Image.Format.BitsPerPixel)
            {
                case 8:
                    sizeOfColorDepth = 1;
                    break;
                case 16:
                    sizeOfColorDepth = 2;
                    break;
                default:
                    throw new NotSupportedException();
            }
            int offsetX = imagePart.Rect.X;
            int offsetY = imagePart.Rect.Y;
            int width = imagePart.Image.PixelWidth;
            int height = imagePart.Image.PixelHeight;

            byte* baseTargetBuffer = (byte*)targetBitmap.BackBuffer.ToPointer();
            int targetStride = targetBitmap.BackBufferStride;

            byte* baseSourceBuffer = (byte*)buffer.Buffer.ToPointer();
            int sourceStride = buffer.Stride;
            // Shared by every pixel of this part; true only for the first image since
            // construction, Reset or a size change.
            bool firstImage = imageCount == 0;

            // A part at the origin whose rows are packed and as wide as the target's is walked as
            // one continuous block; any other part is walked row by row.
            if (offsetY == 0 && offsetX == 0 && sourceStride == width * sizeOfColorDepth && targetStride == sourceStride)
            {
                byte* target = baseTargetBuffer;
                byte* source = baseSourceBuffer;
                // Marks the end of the source data in bytes. For example, a 512 x 512 16-bit part
                // gives 512 * 512 * 2 = 524288 bytes.
                byte* end = baseSourceBuffer + (height * width) * sizeOfColorDepth;
                if (imagePart.Image.Format.BitsPerPixel == 16)
                {
                    while (source < end)
                    {
                        // Aip averages every pixel. Otherwise the source wins on the first image,
                        // or when it is larger (smaller with inverseProjection); equal values
                        // leave the target unchanged.
                        if (technique == ProjectionTechnique.Aip) //calculate average
                        {
                            // The weighted sum is the old average times the image count plus the
                            // new value, divided by count + 1. For example, with count 2, old 100
                            // and new 130, the result is (200 + 130) / 3 = 110. Integer division
                            // truncates. For 16-bit data the int holds the sum while imageCount is
                            // at most 32767.
                            int v = *((ushort*)target) * imageCount + *((ushort*)source);
                            *((ushort*)target) = (ushort)(v / (imageCount + 1));
                        }
                        else if (firstImage || (*((ushort*)source) > *((ushort*)target) && !inverseProjection) || (*((ushort*)source) < *((ushort*)target) && inverseProjection))
                        {
                            *((ushort*)target) = *((ushort*)source);
                        }

                        // Moves both pointers one sample; the fast path applies only when neither
                        // buffer has row padding.
                        target += sizeOfColorDepth;
                        source += sizeOfColorDepth;
                    }
                }
                else
                {
                    while (source < end)
                    {
                        if (technique == ProjectionTechnique.Aip) //calculate average
                        {
                            // Same running average on bytes. For example, count 1, old 10 and new
                            // 15 give 25 / 2 = 12.
                            int v = *target * imageCount + *source;
                            *(target) = (byte)(v / (imageCount + 1));
                        }
                        else if (firstImage || (*source > *target && !inverseProjection) || (*source < *target && inverseProjection))
                        {
                            *(target) = *(source);
                        }

                        target += sizeOfColorDepth;
                        source += sizeOfColorDepth;
                    }
                }
            }
            else
            {
                // Other parts are addressed per row through both strides so they land at their
                // place in the full bitmap.
                if (imagePart.Image.Format.BitsPerPixel == 16)
                {
                    // Used for parts away from the origin or with padded rows. Each pixel is
                    // addressed separately through the two strides.
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            byte* target = baseTargetBuffer;
                            // The part's offset places it in the full bitmap. For example, offsetY
                            // 256, y 3, stride 1024 and x 10 at 2 bytes give 259 * 1024 + 20.
                            target += ((y + offsetY) * targetStride);
                            target += (x + offsetX) * sizeOfColorDepth;

                            byte* source = baseSourceBuffer;
                            // The source has no offset, because the buffer holds only this part.
                            source += (y) * sourceStride;
                            source += (x) * sizeOfColorDepth;

                            if (technique == ProjectionTechnique.Aip) //calculate average
                            {
                                int v = *((ushort*)target) * imageCount + *((ushort*)source);
                                *((ushort*)target) = (ushort)(v / (imageCount + 1));
                            }
                            else if (firstImage || (*((ushort*)source) > *((ushort*)target) && !inverseProjection) || (*((ushort*)source) < *((ushort*)target) && inverseProjection))
                            {
                                *((ushort*)target) = *((ushort*)source);
                            }
                        }
                    }
                }
                else
                {
                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            byte* target = baseTargetBuffer;
                            target += ((y + offsetY) * targetStride);
                            target += (x + offsetX) * sizeOfColorDepth;

                            byte* source = baseSourceBuffer;
                            source += (y) * sourceStride;
                            source += (x) * sizeOfColorDepth;

                            if (technique == ProjectionTechnique.Aip) //calculate average
                            {
                                int v = *target * imageCount + *source;
                                *(target) = (byte)(v / (imageCount + 1));
                            }
                            else if (firstImage || (*source > *target && !inverseProjection) || (*source < *target && inverseProjection))
                            {
                                *(target) = *(source);
                            }
                        }
                    }
                }
            }
        }

        WriteableBitmap NewWriteableBitmap(int bmpWidth, int bmpHeight, PixelFormat pixelFormat)
        {
            try
            {
                // Bitmaps are created at 96 dpi with no palette, in the pixel format of the first
                // image of a run.
                return new WriteableBitmap(bmpWidth, bmpHeight, 96, 96, pixelFormat, palette: null);            
            }
            catch (OutOfMemoryException ex)
            {
                // Out of memory is logged and retried once after a forced collection. A second
                // failure propagates to AddImage, which closes the instance.
                Log.WriteException("OutOfMemoryException while trying to create a new WriteableBitmap", "InternalError", "MipCreator", ex);
                // Force garbage collection, since bitmap might be wasting memory (yes it does).
                GC.Collect();
                return new WriteableBitmap(bmpWidth, bmpHeight, 96, 96, pixelFormat, palette: null);
            }
        }

        void FreeBuffer()
        {
            // Disposes the staging buffer and clears the field, so the next part allocates a fresh
            // one.
            if (buffer != null)
            {
                buffer.Dispose();
                buffer = null;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the same resources as Close.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        #endregion
    }
}
