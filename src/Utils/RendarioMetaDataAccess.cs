/*
 * Reads and writes a MetadataQuantified object stored as an XML string in the TIFF tag
 * TIFFTAG_RENDARIO_PRIVATEDATA_XML. Each call first creates a RendarioTiffTagExtender so LibTiff
 * knows the custom tag when the file is opened, and disposes it after the file is closed.
 */
using System;
using System.IO;
using BitMiracle.LibTiff.Classic;
using Rendario.Common.Metadata;

namespace Rendario.Applications.Common.Utils
{
    public static class RendarioMetaDataAccess
    {
        public static MetadataQuantified GetRendarioTiffTagXml(string filename)
        {
            using (RendarioTiffTagExtender tagExtender = new RendarioTiffTagExtender())
            {
                using (Tiff tiff = OpenTiff(filename, "r"))
                {
                    FieldValue[] value = tiff.GetField(RendarioTiffTagExtender.TIFFTAG_RENDARIO_PRIVATEDATA_XML);
                    // A missing tag, an empty value array or a null first value throws
                    // TiffTagNotFoundException instead of passing null to Deserialize.
                    ThrowIfFieldValueIsEmpty(value);
                    return MetadataQuantified.Deserialize(value[0].ToString());
                }
            }
        }

        public static void SetRendarioTiffTagXml(string filename, MetadataQuantified metaData)
        {
            using (RendarioTiffTagExtender tagExtender = new RendarioTiffTagExtender())
            {
                string data = metaData.Serialize();
                // Opens the existing file in append mode. The tag goes into directory 0, and
                // CheckpointDirectory writes that directory before the file is closed.
                using (Tiff tiff = OpenTiff(filename, "a"))
                {
                    tiff.SetDirectory(0);
                    tiff.SetField(RendarioTiffTagExtender.TIFFTAG_RENDARIO_PRIVATEDATA_XML, data);
                    tiff.CheckpointDirectory();
                }
            }
        }

        private static Tiff OpenTiff(string filename, string mode)
        {
            Tiff tiff = Tiff.Open(filename, mode);
            if (tiff == null)
            {
                throw new FileLoadException(string.Format("Image file {0} not found.", filename));
            }
            return tiff;
        }

        private static void ThrowIfFieldValueIsEmpty(FieldValue[] value)
        {
            if (value == null || value.Length <= 0 || value[0].Value == null)
                throw new TiffTagNotFoundException();
        }
    }

    public class TiffTagNotFoundException : Exception
    {
        public TiffTagNotFoundException() :base()
        {
        }
    }
}
