/*
 * Wraps one OME TiffData XML element and exposes its FirstZ, FirstT and FirstC attributes as
 * integers. The constructor reads them once into fields, and each setter writes a changed value
 * straight back to the same element, so the element and the properties stay in step as long as
 * changes go through this class.
 */
using System.Xml;

namespace Rendario.Applications.Common.OMETiff
{
    public class TiffData
    {
        System.Xml.XmlDocument xmlDocument;
        XmlNamespaceManager xmlNamespaceManager;
        string omeWritePrefix;
        string omeReadPrefix;

        XmlElement xmlTiffData;
        int firstZ;
        int firstT;
        int firstC;

        public TiffData(
            System.Xml.XmlDocument xmlDocument,
            System.Xml.XmlNamespaceManager xmlNamespaceManager,
            System.Xml.XmlElement xmlTiffData,
            string omeReadPrefix,
            string omeWritePrefix)
            
        {
            this.xmlDocument = xmlDocument;
            this.xmlNamespaceManager = xmlNamespaceManager;
            this.omeReadPrefix = omeReadPrefix;
            this.omeWritePrefix = omeWritePrefix;

            this.xmlTiffData = xmlTiffData;
            // A missing attribute counts as 0. A present attribute that is not an integer makes
            // int.Parse throw, so construction fails.
            this.firstT = xmlTiffData.HasAttribute("FirstT") ? int.Parse(xmlTiffData.GetAttribute("FirstT")) : 0;
            this.firstC = xmlTiffData.HasAttribute("FirstC") ? int.Parse(xmlTiffData.GetAttribute("FirstC")) : 0;
            this.firstZ = xmlTiffData.HasAttribute("FirstZ") ? int.Parse(xmlTiffData.GetAttribute("FirstZ")) : 0;
        }

        public int FirstZ
        {
            get
            {
                // Returns the value cached at construction. Edits made to the element directly
                // afterwards are not seen here.
                return firstZ;
            }

            set
            {
                // Writing only on change leaves the element untouched when the same value is
                // assigned. For example, setting 0 on an element without the attribute adds
                // nothing, while the getter still reports 0.
                if (firstZ != value)
                {
                    firstZ = value;
                    xmlTiffData.SetAttribute("FirstZ", firstZ.ToString());
                }
            }
        }

        public int FirstT
        {
            get
            {
                return firstT;
            }

            set
            {
                if (firstT != value)
                {
                    firstT = value;
                    xmlTiffData.SetAttribute("FirstT", firstT.ToString());
                }
            }
        }

        public int FirstC
        {
            get
            {
                return firstC;
            }

            set
            {
                if (firstC != value)
                {
                    firstC = value;
                    xmlTiffData.SetAttribute("FirstC", firstC.ToString());
                }
            }
        }
    }
}
