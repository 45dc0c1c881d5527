/*
 * Registers four ASCII tags with LibTiff for as long as an instance lives. The constructor
 * installs TagExtenderCallback as the process-wide tag extender and keeps the one it replaced.
 * LibTiff runs the callback for each Tiff it creates; it merges these field definitions and then
 * calls the replaced extender, so earlier registrations still apply. Dispose reinstates the saved
 * extender, so instances must be disposed in reverse order of creation, and files opened meanwhile
 * on any thread also see these tags.
 */
using System;
using BitMiracle.LibTiff.Classic;

namespace Rendario.Applications.Common.Utils
{
    class RendarioTiffTagExtender : IDisposable
    {
        /// <summary>
        /// Each tag takes a variable number of values (read and write counts of -1) and is stored
        /// as ASCII text in the custom field set. Each tag may be changed after it is set and is
        /// passed without a separate count.
        /// </summary>
        private static readonly TiffFieldInfo[] tiffFieldInfo =
        {
            new TiffFieldInfo
            (
                TIFFTAG_RENDARIO_PRIVATEDATA_XL, 
                -1, -1, TiffType.ASCII, 
                FieldBit.Custom, 
                true, 
                false, 
                "RendarioPrivateDataXL"
            ),
            new TiffFieldInfo
            (
                TIFFTAG_RENDARIO_PRIVATEDATA_XP, 
                -1, -1, TiffType.ASCII, 
                FieldBit.Custom, 
                true, 
                false, 
                "RendarioPrivateDataXP"
            ),
            new TiffFieldInfo
            (
                TIFFTAG_RENDARIO_PRIVATEDATA_XT, 
                -1, -1, TiffType.ASCII, 
                FieldBit.Custom, 
                true, 
                false, 
                "RendarioPrivateDataXT"
            ),
            new TiffFieldInfo
            (
                TIFFTAG_RENDARIO_PRIVATEDATA_XML, 
                -1, -1, TiffType.ASCII, 
                FieldBit.Custom, 
                true, 
                false, 
                "RendarioPrivateDataXML"
            )
        };

        public const TiffTag TIFFTAG_RENDARIO_PRIVATEDATA_XL = (TiffTag)34680;
        public const TiffTag TIFFTAG_RENDARIO_PRIVATEDATA_XP = (TiffTag)34681;
        public const TiffTag TIFFTAG_RENDARIO_PRIVATEDATA_XT = (TiffTag)34682;
        public const TiffTag TIFFTAG_RENDARIO_PRIVATEDATA_XML = (TiffTag)34683;
        
        private Tiff.TiffExtendProc parentExtender;

        public RendarioTiffTagExtender()
        {
            InjectTiffTagExtender();
        }

        public void TagExtenderCallback(Tiff tif)
        {
            tif.MergeFieldInfo(tiffFieldInfo, tiffFieldInfo.Length);
            if (parentExtender != null)
                parentExtender(tif);
        }

        private void InjectTiffTagExtender()
        {
            parentExtender = Tiff.SetTagExtender(TagExtenderCallback);
        }

        private void RestorePreviousTagExtender()
        {
            if (parentExtender != null)
            {
                Tiff.SetTagExtender(parentExtender);
                parentExtender = null;
            }
        }


        public void Dispose()
        {
            RestorePreviousTagExtender();
        }
    }

}
