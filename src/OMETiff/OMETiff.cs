/*
 * Wraps an OME-XML metadata document so microscopy images can be read from and written to
 * multi-frame TIFF files. Image owns the XmlDocument and builds or loads its OME, Image,
 * Description, AcquiredDate and Pixels elements. Pixels holds sizes, dimension order, Channel
 * wrappers and Plane wrappers, and each Plane carries a frame bitmap plus its T, C and Z indices.
 * XML-backed properties write each change straight back to their element, so the document can be
 * serialised at any time. Reading parses the XML from the first frame, attaches frames to planes
 * by position and renumbers them; OMETiff sizes channels and fills bitmaps before writing.
 */
#region === using === 
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml;
using System.ComponentModel;
using BitMiracle.LibTiff.Classic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using Rendario.Applications.Common.Utils;
#endregion 

namespace Rendario.Applications.Common.OMETiff
{
    /// <summary>
    /// Pairs one Plane element with an in-memory bitmap and the element's TheT, TheC and TheZ
    /// indices; the bitmap never goes into the XML, while each index change is mirrored into its
    /// attribute.
    /// </summary>
    public class Plane
    {
        #region === Fields === 
        private XmlDocument xmlDocument;
        private XmlNamespaceManager xmlNamespaceManager;
        private string omeWritePrefix;
        private string omeReadPrefix;
        private XmlElement xmlPlane;
        #endregion Fields

        #region === Properties === 
        private BitmapSource bitmapSource;
        /// <summary>
        /// Held only in memory; Image.Write encodes these bitmaps as frames in plane order and
        /// Image.Read fills them from decoded frames.
        /// </summary>
        public BitmapSource BitmapSource
        {
            get { return bitmapSource; }
            set
            {
                if (bitmapSource != value)
                {
                    bitmapSource = value;
                }
            }
        }

        /// <summary>
        /// Channel, ZIndex and TimeIndex share the indices dictionary with the char indexer, so
        /// setting plane['C'] and Channel change the same value and the same attribute.
        /// </summary>
        public int Channel
        {
            get { return indices['C']; }
            set
            {
                if (indices['C'] != value)
                {
                    indices['C'] = value;
                    xmlPlane.SetAttribute("TheC", indices['C'].ToString());
                }
            }
        }

        public int ZIndex
        {
            get { return indices['Z']; }
            set
            {
                if (indices['Z'] != value)
                {
                    indices['Z'] = value;
                    xmlPlane.SetAttribute("TheZ", indices['Z'].ToString());
                }
            }
        }

        public int TimeIndex
        {
            get { return indices['T']; }
            set
            {
                if (indices['T'] != value)
                {
                    indices['T'] = value;
                    xmlPlane.SetAttribute("TheT", indices['T'].ToString());
                }
            }
        }

        /// <summary>
        /// Dimensions a plane can be indexed by; X and Y are not plane coordinates, so the indexer
        /// rejects them.
        /// </summary>
        private static char[] dimensions = new char[] {'T', 'C', 'Z'};

        private Dictionary<char, int> indices;
        /// <summary>
        /// Generic access used by Pixels.UpdatePlanesOrdering, where the letters come from
        /// DimensionOrder; the attribute name is "The" plus the letter, so 'Z' writes TheZ.
        /// </summary>
        public int this[char dim]
        {
            get {
                if (!dimensions.Contains(dim))
                    throw new NotSupportedException("OME.Plane does not support dimension " + dim);
                return indices[dim]; 
            }
            set {
                if (!dimensions.Contains(dim))
                    throw new NotSupportedException("OME.Plane does not support dimension " + dim);

                if (indices[dim] != value)
                {
                    indices[dim] = value;
                    xmlPlane.SetAttribute("The" + dim, indices[dim].ToString());
                }
            }
        }
        #endregion 

        #region === Constructors === 
        /// <summary>
        /// Loads each index from its attribute or, when absent, sets it to 0 and writes that back,
        /// so after construction TheT, TheC and TheZ all exist on the element; a non-integer
        /// attribute makes int.Parse throw FormatException.
        /// </summary>
        public Plane(XmlDocument xmlDocument, XmlNamespaceManager xmlNamespaceManager, XmlElement xmlPlane, string omeReadPrefix, string omeWritePrefix)
        {
            this.xmlDocument = xmlDocument;
            this.xmlNamespaceManager = xmlNamespaceManager;
            this.omeReadPrefix = omeReadPrefix;
            this.omeWritePrefix = omeWritePrefix;
            this.xmlPlane = xmlPlane;
            bitmapSource = null;
            
            indices = new Dictionary<char, int>();
            foreach (char dim in dimensions)
            {
                if (xmlPlane.HasAttribute("The" + dim))
                {
                    indices[dim] = int.Parse(xmlPlane.GetAttribute("The" + dim));
                    continue;
                }

                indices[dim] = 0;
                xmlPlane.SetAttribute("The" + dim, indices[dim].ToString());
            }
        }
        #endregion 
    }

    /// <summary>
    /// Wraps one Channel element and keeps its Color attribute, stored as the packed ARGB value in
    /// decimal, in step with the Color property.
    /// </summary>
    public class Channel
    {
        #region === Fields === 
        private XmlDocument xmlDocument;
        private XmlNamespaceManager xmlNamespaceManager;
        private string omeWritePrefix;
        private string omeReadPrefix;
        private XmlElement xmlChannel;

        private Color color;
        #endregion Fields

        #region === Properties === 
        public Color Color
        {
            get { return color; }
            set
            {
                if (color != value)
                {
                    color = value;
                    xmlChannel.SetAttribute("Color", Color2String(color));
                }
            }
        }

        /// <summary>
        /// Exposed so Pixels.SizeC can detach the element when channels are removed.
        /// </summary>
        public XmlElement XmlChannel
        {
            get { return xmlChannel; }
        }
        #endregion 

        #region === Constructors === 
        public Channel(XmlDocument xmlDocument, XmlNamespaceManager xmlNamespaceManager, XmlElement xmlChannel, string omeReadPrefix, string omeWritePrefix)
        {
            this.xmlDocument = xmlDocument;
            this.xmlNamespaceManager = xmlNamespaceManager;
            this.omeReadPrefix = omeReadPrefix;
            this.omeWritePrefix = omeWritePrefix;
            this.xmlChannel = xmlChannel;
            
            if (xmlChannel.HasAttribute("Color"))
            {
                color = String2Color(xmlChannel.GetAttribute("Color"));
                return;
            }

            // A missing Color attribute becomes opaque black and is written at once; Pixels then
            // overwrites it with white for the channels it creates.
            color = Colors.Black;
            xmlChannel.SetAttribute("Color", Color2String(color));
        }

        /// <summary>
        /// Packs the colour as A*2^24 + R*2^16 + G*2^8 + B. With alpha 128 or more the value passes
        /// int.MaxValue and, in the default unchecked context, wraps negative: opaque black
        /// (255,0,0,0) gives 4278190080, stored as -16777216, and opaque white gives -1.
        /// </summary>
        private string Color2String(Color color)
        {
            return ((((color.A* 256 + color.R)* 256 +  color.G)* 256 + color.B).ToString());
        }

        /// <summary>
        /// Reverses Color2String: formatting the parsed int with X8 emits its two's-complement
        /// bits, so -16777216 becomes FF000000 and -1 becomes FFFFFFFF, which read back as opaque
        /// black and white.
        /// </summary>
        private Color String2Color(string str)
        {
            // ColorConverter reads the eight hex digits as #AARRGGBB.
            return (Color)ColorConverter.ConvertFromString(string.Format("#{0}", int.Parse(str).ToString("X8")));
        }
        #endregion 
    }

    /// <summary>
    /// Mirrors a Pixels element: per-dimension sizes, dimension order, pixel type, channels and
    /// planes. Planes are re-laid-out automatically only when DimensionOrder changes; the size
    /// setters just update attributes, so callers run UpdatePlanes after changing sizes.
    /// </summary>
    public class Pixels
    {
        #region === Fields === 
        private XmlDocument xmlDocument;
        private XmlNamespaceManager xmlNamespaceManager;
        /// <summary>
        /// omeReadPrefix carries its colon, such as "OME:", for XPath in SelectNodes;
        /// omeWritePrefix is the bare prefix passed to CreateElement and is empty when the OME
        /// namespace is the default one.
        /// </summary>
        private string omeWritePrefix;
        private string omeReadPrefix;
        private XmlElement xmlPixels;

        private static char[] dimensions = new char[] { 'X', 'Y', 'Z', 'C', 'T'};

        /// <summary>
        /// Keyed by dimension letter so UpdatePlanesOrdering can look sizes up by the letters found
        /// in DimensionOrder.
        /// </summary>
        private Dictionary<char, int> sizes;
        private string dimensionOrder;
        private string type;

        private IList<Channel> channels;
        private ReadOnlyCollection<Channel> readOnlyChannels;
        private IList<Plane> planes;
        private ReadOnlyCollection<Plane> readOnlyPlanes;
        #endregion Fields

        #region === Properties === 
        public XmlElement XmlPixels
        {
            get { return xmlPixels; }
        }

        public string Type
        {
            get { return type; }
            set
            {
                if (type != value)
                {
                    type = value;
                    xmlPixels.SetAttribute("Type", type);
                }
            }
        }

        public int SizeX
        {
            get { return sizes['X']; }
            set
            {
                if (sizes['X'] != value)
                {
                    sizes['X'] = value;
                    xmlPixels.SetAttribute("SizeX", sizes['X'].ToString());
                }
            }
        }

        public int SizeY
        {
            get { return sizes['Y']; }
            set
            {
                if (sizes['Y'] != value)
                {
                    sizes['Y'] = value;
                    xmlPixels.SetAttribute("SizeY", sizes['Y'].ToString());
                }
            }
        }

        public int SizeZ
        {
            get { return sizes['Z']; }
            set
            {
                if (sizes['Z'] != value)
                {
                    sizes['Z'] = value;
                    xmlPixels.SetAttribute("SizeZ", sizes['Z'].ToString());
                }
            }
        }

        /// <summary>
        /// Only the first entry is read, for its FirstT, FirstC and FirstZ offsets; the constructor
        /// makes sure at least one entry exists.
        /// </summary>
        private IList<TiffData> tiffDatas;

        public int SizeC
        {
            get { return sizes['C']; }
            set
            {
                if (sizes['C'] != value)
                {
                    sizes['C'] = value;
                    xmlPixels.SetAttribute("SizeC", sizes['C'].ToString());
                }

                // The trimming and growing loops run even when the size is unchanged, keeping the
                // channel list and the Channel elements at exactly value entries; planes are not
                // resized here.
                while (channels.Count > value)
                {   // Remove surplus channels
                    xmlPixels.RemoveChild(channels[channels.Count - 1].XmlChannel);
                    channels.RemoveAt(channels.Count - 1);
                }

                // New channels get IDs from their position, so the fourth becomes "Channel:3", and
                // are switched to white after the constructor's default black.
                while (channels.Count < value)
                {   // Initialize new channels
                    XmlElement xmlChannel = xmlDocument.CreateElement(omeWritePrefix, "Channel", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
                    xmlChannel.SetAttribute("ID", "Channel:" + channels.Count);
                    xmlPixels.AppendChild(xmlChannel);

                    Channel channel = new Channel(xmlDocument, xmlNamespaceManager, xmlChannel, omeReadPrefix, omeWritePrefix);
                    channels.Add(channel);
                    channel.Color = Colors.White;
                }
            }
        }

        public int SizeT
        {
            get { return sizes['T']; }
            set
            {
                if (sizes['T'] != value)
                {
                    sizes['T'] = value;
                    xmlPixels.SetAttribute("SizeT", sizes['T'].ToString());
                }
            }
        }

        public string DimensionOrder
        {
            get { return dimensionOrder; }
            set
            {
                if (dimensionOrder != value)
                {
                    dimensionOrder = value;
                    xmlPixels.SetAttribute("DimensionOrder", dimensionOrder);
                    UpdatePlanes();
                }
            }
        }

        /// <summary>
        /// Read-only views over the live lists: callers see additions and removals, but changes go
        /// through SizeC, AddPlane and RemovePlane.
        /// </summary>
        public IList<Channel> Channels
        {
            get { return readOnlyChannels; }
        }    

        public IList<Plane> Planes
        {
            get { return readOnlyPlanes; }
        }
        #endregion

        #region === Public methods === 
        /// <summary>
        /// Appends the element at the end of the Pixels element and the wrapper at the end of the
        /// list, so both stay in the same order; the new plane has all indices 0 until
        /// UpdatePlanesOrdering assigns real ones.
        /// </summary>
        public Plane AddPlane()
        {
            XmlElement xmlPlane = xmlDocument.CreateElement(omeWritePrefix, "Plane", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
            xmlPixels.AppendChild(xmlPlane);

            Plane plane = new Plane(xmlDocument, xmlNamespaceManager, xmlPlane, omeReadPrefix, omeWritePrefix);
            planes.Add(plane);
            
            return plane;
        }

        /// <summary>
        /// Finds the plane's list position and removes the Plane element at that same position
        /// among the Plane children, so it depends on the list and the XML holding planes in the
        /// same order.
        /// </summary>
        public void RemovePlane(Plane plane)
        {
            int index = planes.IndexOf(plane);

            XmlNodeList planeNodes = xmlPixels.SelectNodes(omeReadPrefix + "Plane", xmlNamespaceManager);
            XmlElement xmlPlane = planeNodes[index] as XmlElement;

            xmlPixels.RemoveChild(xmlPlane);
            planes.RemoveAt(index);
        }

        /// <summary>
        /// Removes each Plane element found by XPath, then clears the wrappers; channels and
        /// TiffData are left alone.
        /// </summary>
        public void RemoveAllPlanes()
        {
            XmlNodeList planeNodes = xmlPixels.SelectNodes(omeReadPrefix + "Plane", xmlNamespaceManager);
            foreach (XmlNode xmlPlane in planeNodes)
                xmlPixels.RemoveChild(xmlPlane);

            planes.Clear();
        }

        /// <summary>
        /// Renumbers planes in storage order. The last three letters of DimensionOrder name the
        /// non-XY dimensions from innermost to outermost, so index 4 drives the outer loop and
        /// index 2 the inner one. Each loop starts at the first TiffData's offset for its dimension
        /// and stops before the full size, so plane k gets the k-th combination.
        /// </summary>
        public void UpdatePlanesOrdering()
        {
            // Update planes ordering
            int firstT = tiffDatas[0].FirstT;
            int firstC = tiffDatas[0].FirstC;
            int firstZ = tiffDatas[0].FirstZ;

            Dictionary<char, int> offsets = new Dictionary<char, int>();
            offsets['T'] = firstT;
            offsets['C'] = firstC;
            offsets['Z'] = firstZ;

            // For "XYCZT" with SizeC 3, SizeZ 1, SizeT 1 and zero offsets, dim1 is T, dim2 Z and
            // dim3 C, and planes 0, 1, 2 get TheC 0, 1, 2 with TheZ and TheT 0; OMETiff.SetChannel
            // relies on this to use a channel index as a plane index.
            char dim1 = dimensionOrder[4];
            char dim2 = dimensionOrder[3];
            char dim3 = dimensionOrder[2];

            int offset1 = offsets[dim1];
            int offset2 = offsets[dim2];
            int offset3 = offsets[dim3];

            int size1 = sizes[dim1];
            int size2 = sizes[dim2];
            int size3 = sizes[dim3];
                
            // planes must hold at least (size1-offset1)*(size2-offset2)*(size3-offset3) entries,
            // as UpdatePlanes arranges, or planes[k] throws ArgumentOutOfRangeException; any
            // planes past that count keep their old indices.
            int k = 0;
            for (int i1 = offset1; i1 < size1; i1++)
            {
                for (int i2 = offset2; i2 < size2; i2++)
                {
                    for (int i3 = offset3; i3 < size3; i3++)
                    {
                        Plane plane = planes[k];
                        plane[dim1] = i1;
                        plane[dim2] = i2;
                        plane[dim3] = i3;
                        k++;
                    }
                }
            }
        }

        /// <summary>
        /// Resizes the plane list to the number of combinations UpdatePlanesOrdering will visit,
        /// then renumbers. With SizeC 4, SizeZ 2, SizeT 1 and zero offsets that is 4*1*2 = 8
        /// planes; surplus planes go from the end, so earlier planes keep their bitmaps.
        /// </summary>
        public void UpdatePlanes()
        {
            // Update planes
            int numC = SizeC - tiffDatas[0].FirstC;
            int numT = SizeT - tiffDatas[0].FirstT;
            int numZ = SizeZ - tiffDatas[0].FirstZ;
            int numPlanes = numC * numT * numZ;

            while (numPlanes > planes.Count)
                AddPlane();

            while (numPlanes < planes.Count)
                RemovePlane(planes[planes.Count - 1]);

            UpdatePlanesOrdering();
        }
        #endregion 

        #region === Constructors === 
        /// <summary>
        /// Reads each setting from the element or writes a default back, so afterwards the element
        /// carries DimensionOrder, Type, all five Size attributes, SizeC channels and at least one
        /// TiffData. Existing Plane elements are wrapped as they stand, with no renumbering.
        /// </summary>
        public Pixels(XmlDocument xmlDocument, XmlNamespaceManager xmlNamespaceManager, XmlElement xmlPixels, string omeReadPrefix, string omeWritePrefix)
        {
            this.xmlDocument = xmlDocument;
            this.xmlNamespaceManager = xmlNamespaceManager;
            this.omeReadPrefix = omeReadPrefix;
            this.omeWritePrefix = omeWritePrefix;
            this.xmlPixels = xmlPixels;
            sizes = new Dictionary<char, int>();

            // Initialize dimension order
            if (xmlPixels.HasAttribute("DimensionOrder"))
            {
                // The field is assigned directly because tiffDatas and the lists do not exist yet
                // at this point, so the DimensionOrder setter, which calls UpdatePlanes, could not
                // run here.
                dimensionOrder = xmlPixels.GetAttribute("DimensionOrder");
            }
            else
            {
                dimensionOrder = "XYZCT";
                xmlPixels.SetAttribute("DimensionOrder", dimensionOrder);
            }

            // Initialize types
            if (xmlPixels.HasAttribute("Type"))
            {
                type = xmlPixels.GetAttribute("Type");
            }
            else
            {
                type = "uint16";
                xmlPixels.SetAttribute("Type", type);
            }
            
            // Initialize sizes
            InitializeSizeAttribute('X', 0);
            InitializeSizeAttribute('Y', 0);
            // The defaults describe a single plane: X and Y start at 0 and are filled later from
            // bitmaps, while Z, T and C start at 1.
            InitializeSizeAttribute('Z', 1);
            InitializeSizeAttribute('T', 1);
            InitializeSizeAttribute('C', 1);

            // The read-only wrappers are created once over these lists and stay valid as the lists
            // change.
            channels = new List<Channel>();
            readOnlyChannels = new ReadOnlyCollection<Channel>(channels);
            planes = new List<Plane>();
            readOnlyPlanes = new ReadOnlyCollection<Plane>(planes);
            tiffDatas = new List<TiffData>();

            // Initialize channels
            XmlNodeList channelNodes = xmlPixels.SelectNodes(omeReadPrefix + "Channel", xmlNamespaceManager);
            foreach (XmlNode channelNode in channelNodes)
            {
                // Channel elements beyond SizeC stay in the XML but get no wrapper, so SizeC
                // bounds the Channels list.
                if (channels.Count >= sizes['C'])
                    break;

                XmlElement xmlChannel = channelNode as XmlElement;
                Channel channel = new Channel(xmlDocument, xmlNamespaceManager, xmlChannel, omeReadPrefix, omeWritePrefix);
                channels.Add(channel);
            }

            // When there are fewer Channel elements than SizeC, the list is topped up with white
            // channels numbered from the current count.
            while (channels.Count < sizes['C'])
            {
                XmlElement xmlChannel = xmlDocument.CreateElement(omeWritePrefix, "Channel", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
                xmlChannel.SetAttribute("ID", "Channel:" + channels.Count);
                xmlPixels.AppendChild(xmlChannel);

                Channel channel = new Channel(xmlDocument, xmlNamespaceManager, xmlChannel, omeReadPrefix, omeWritePrefix);
                channels.Add(channel);
                channel.Color = Colors.White;
            }

            // Initialize tif datas
            tiffDatas.Clear();
            XmlNodeList tiffDataNodes = xmlPixels.SelectNodes(omeReadPrefix + "TiffData", xmlNamespaceManager);
            foreach (XmlNode tiffDataNode in tiffDataNodes)
            {
                XmlElement xmlTiffData = tiffDataNode as XmlElement;
                TiffData tiffData = new TiffData(xmlDocument, xmlNamespaceManager, xmlTiffData, omeReadPrefix, omeWritePrefix);
                tiffDatas.Add(tiffData);
            }

            // UpdatePlanes and UpdatePlanesOrdering index tiffDatas[0], so an empty TiffData
            // element is added when none exists.
            if (tiffDatas.Count == 0)
            {
                XmlElement xmlTiffData = xmlDocument.CreateElement(omeWritePrefix, "TiffData", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
                xmlPixels.AppendChild(xmlTiffData);

                TiffData tiffData = new TiffData(xmlDocument, xmlNamespaceManager, xmlTiffData, omeReadPrefix, omeWritePrefix);
                tiffDatas.Add(tiffData);
            }

            // Initialize planes
            planes.Clear();
            XmlNodeList planeNodes = xmlPixels.SelectNodes(omeReadPrefix + "Plane", xmlNamespaceManager);
            foreach (XmlNode planeNode in planeNodes)
            {
                XmlElement xmlPlane = planeNode as XmlElement;
                Plane plane = new Plane(xmlDocument, xmlNamespaceManager, xmlPlane, omeReadPrefix, omeWritePrefix);
                planes.Add(plane);
            }
        }

        /// <summary>
        /// Reads Size plus the dimension letter, such as SizeZ, or writes the default when it is
        /// absent; a letter outside X, Y, Z, C, T throws NotSupportedException before the XML is
        /// touched.
        /// </summary>
        private void InitializeSizeAttribute(char dim, int defaultValue)
        {
            if (!dimensions.Contains(dim))
                throw new NotSupportedException("OME.Pixels does not support dimension " + dim);

            if (xmlPixels.HasAttribute("Size" + dim))
            {
                sizes[dim] = int.Parse(xmlPixels.GetAttribute("Size" + dim));
                return;
            }
   
            xmlPixels.SetAttribute("Size" + dim, defaultValue.ToString());
            sizes[dim] = defaultValue;
        }
        #endregion 
    }

    /// <summary>
    /// Owns the XmlDocument and namespace setup, exposes Name, Description and AcquiredDate, and
    /// moves the document to and from TIFF files. InitializeFromXmlString replaces the document,
    /// every element reference and the Pixels object, so a Pixels instance fetched earlier still
    /// points at the discarded document.
    /// </summary>
    public class Image
    {
        /// <summary>
        /// A plain StringWriter reports UTF-16 as its Encoding; overriding it makes any XML
        /// declaration written through it name UTF-8.
        /// </summary>
        class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }

        /// <summary>
        /// Builds an empty document in the OME namespace with one Image holding Description,
        /// AcquiredDate and Pixels, using the prefix OME for created elements and OME: in XPath.
        /// </summary>
        public Image()
        {
            omeReadPrefix = string.Empty;
            omeWritePrefix = string.Empty;
            name = string.Empty;
            description = string.Empty;
            timestamp = DateTime.Now;

            xmlDocument = new XmlDocument();
            xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);


            xmlNamespaceManager.AddNamespace("OME", "http://www.openmicroscopy.org/Schemas/OME/2010-06");
            xmlNamespaceManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            omeReadPrefix = "OME:";
            omeWritePrefix = "OME";

            // The root is created unprefixed in the OME namespace while its children carry the OME
            // prefix; the xmlns attributes declare both forms on the root.
            XmlElement omeElement = xmlDocument.CreateElement("OME", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
            omeElement.SetAttribute("xmlns", "http://www.openmicroscopy.org/Schemas/OME/2010-06");
            omeElement.SetAttribute("xmlns:OME", "http://www.openmicroscopy.org/Schemas/OME/2010-06");
            omeElement.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

            string schemaLocation = "http://www.openmicroscopy.org/Schemas/OME/2010-06";
            schemaLocation += " ";
            schemaLocation += "http://www.openmicroscopy.org/Schemas/OME/2010-06/ome.xsd";
            // schemaLocation holds the namespace URI and the schema file as a space-separated
            // pair, set in the XML Schema instance namespace.
            omeElement.SetAttribute("schemaLocation", "http://www.w3.org/2001/XMLSchema-instance", schemaLocation);

            xmlImage = xmlDocument.CreateElement(omeWritePrefix, "Image", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
            xmlImage.SetAttribute("ID", "Image:0");
            // Name is still empty here, so the Name attribute starts out empty.
            xmlImage.SetAttribute("Name", Name);

            xmlDescription = xmlDocument.CreateElement(omeWritePrefix, "Description", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
            xmlDescription.InnerText = description;
            xmlImage.AppendChild(xmlDescription);

            xmlTimestamp = xmlDocument.CreateElement(omeWritePrefix, "AcquiredDate", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
            // "s" is the sortable pattern yyyy-MM-ddTHH:mm:ss, which DateTime.Parse reads back in
            // InitializeFromXmlString.
            xmlTimestamp.InnerText = timestamp.ToString("s");
            xmlImage.AppendChild(xmlTimestamp);

            omeElement.AppendChild(xmlImage);
            xmlDocument.AppendChild(omeElement);

            XmlElement xmlPixels = xmlDocument.CreateElement(omeWritePrefix, "Pixels", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
            xmlPixels.SetAttribute("ID", "Pixels:0");
            xmlImage.AppendChild(xmlPixels);

            // Pixels is built after its element is attached; its constructor writes the default
            // order, type, sizes, one white channel and a TiffData into it.
            pixels = new Pixels(xmlDocument, xmlNamespaceManager, xmlPixels, omeReadPrefix, omeWritePrefix);
        }			 

        #region === Fields === 
        private XmlDocument xmlDocument;
        private XmlNamespaceManager xmlNamespaceManager;
        private XmlElement xmlImage;
        private string omeWritePrefix;
        private string omeReadPrefix;

        private Pixels pixels;
        private string name;
        private string description;
        private XmlElement xmlDescription;
        private DateTime timestamp;
        private XmlElement xmlTimestamp;
        #endregion Fields

        #region === Properties === 
        public string Name 
        {
            get { return name; }
            set
            {
                if (name != value)
                {
                    name = value;
                    xmlImage.SetAttribute("Name", name);
                }
            }
        }

        public string Description
        {
            get { return description; }
            set
            {
                if (description != value)
                {
                    description = value;
                    xmlDescription.InnerText = description;
                }
            }
        }

        public DateTime Timestamp
        {
            get { return timestamp; }
            set
            {
                if (timestamp != value)
                {
                    timestamp = value;
                    xmlTimestamp.InnerText = timestamp.ToString("s");
                }
            }
        }

        public Pixels Pixels
        {
            get { return pixels; }
        }
        #endregion

        #region === Read/write === 
        /// <summary>
        /// Serialises the live document, so the result reflects every property change made so far;
        /// Write and AppendToTiff both embed this string.
        /// </summary>
        public string WriteToXmlString()
        {
            using (Utf8StringWriter textWriter = new Utf8StringWriter())
            {
                using (XmlTextWriter xmlTextWriter = new XmlTextWriter(textWriter))
                {
                    xmlDocument.Save(xmlTextWriter);
                }

                return textWriter.ToString();
            }
        }

        /// <summary>
        /// Loads OME-XML and settles which prefix to use for created elements and for XPath. Any
        /// failure, from malformed XML to no OME namespace or an unparseable AcquiredDate, surfaces
        /// as InvalidDataException wrapping the cause.
        /// </summary>
        public void InitializeFromXmlString(string xmlString)
        {
            try
            {
                using (StringReader stringReader = new StringReader(xmlString))
                {
                    using (XmlTextReader xmlTextReader = new XmlTextReader(stringReader))
                    {
                        xmlDocument = new XmlDocument();
                        xmlDocument.Load(xmlTextReader);
                        IDictionary<string, string> allNamespaces = xmlDocument.DocumentElement.CreateNavigator().GetNamespacesInScope(XmlNamespaceScope.All);
                        xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);

                        omeWritePrefix = null;
                        // All in-scope prefixes are copied into the manager, and a prefix spelled
                        // ome in any case is preferred, so xmlns:ome gives write prefix ome and
                        // read prefix ome:.
                        foreach (KeyValuePair<string, string> xmlns in allNamespaces)
                        {
                            xmlNamespaceManager.AddNamespace(xmlns.Key, xmlns.Value);

                            if (string.Compare(xmlns.Key, "ome", true) == 0)
                                omeWritePrefix = xmlns.Key;
                        }

                        if (omeWritePrefix == null)
                        {   // Default to xmlns
                            // Otherwise the first namespace, in enumeration order, whose URI
                            // contains ome in any case is taken.
                            foreach (KeyValuePair<string, string> xmlns in allNamespaces)
                            {
                                if (xmlns.Value.IndexOf("ome", StringComparison.InvariantCultureIgnoreCase) >= 0)
                                {
                                    if (xmlns.Key != null && xmlns.Key.Length > 0)
                                    {
                                        omeWritePrefix = xmlns.Key;
                                        omeReadPrefix = omeWritePrefix + ":";
                                        break;
                                    }
                                    else
                                    {   // Default namespace
                                        // XPath cannot address a default namespace without a
                                        // prefix, so its URI is aliased as OME for reading, while
                                        // created elements stay unprefixed in that namespace.
                                        omeWritePrefix = string.Empty;
                                        omeReadPrefix = "OME:";
                                        xmlNamespaceManager.AddNamespace("OME", xmlns.Value);
                                        break;
                                    }
                                }
                            }

                            if (omeWritePrefix == null)
                                throw new NotSupportedException("This fileformat is not supported");
                        }
                        else
                        {
                            omeReadPrefix = omeWritePrefix + ":";
                        }

                        XmlElement omeElement = xmlDocument.DocumentElement;
                        if (omeElement == null)
                        {
                            omeElement = xmlDocument.CreateElement("OME", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
                            xmlDocument.AppendChild(omeElement);
                        }

                        // Missing Image, Description, AcquiredDate and Pixels elements are
                        // created, so a bare OME root still yields a complete object.
                        xmlImage = omeElement.SelectSingleNode(omeReadPrefix + "Image", xmlNamespaceManager) as XmlElement;
                        if (xmlImage == null)
                        {
                            xmlImage = xmlDocument.CreateElement(omeWritePrefix, "Image", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
                            omeElement.AppendChild(xmlImage);
                        }
                    
                        // GetAttribute returns an empty string when Name is absent.
                        name = xmlImage.GetAttribute("Name");

                        xmlDescription = xmlImage.SelectSingleNode(omeReadPrefix + "Description", xmlNamespaceManager) as XmlElement;
                        if (xmlDescription == null)
                        {
                            xmlDescription = xmlDocument.CreateElement(omeWritePrefix, "Description", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
                            xmlImage.AppendChild(xmlDescription);
                            description = string.Empty;
                        }
                        else
                        {
                            description = xmlDescription.InnerText;
                        }

                        xmlTimestamp = xmlImage.SelectSingleNode(omeReadPrefix + "AcquiredDate", xmlNamespaceManager) as XmlElement;
                        if (xmlTimestamp == null)
                        {
                            xmlTimestamp = xmlDocument.CreateElement(omeWritePrefix, "AcquiredDate", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
                            xmlImage.AppendChild(xmlTimestamp);
                            timestamp = DateTime.Now;
                            xmlTimestamp.InnerText = timestamp.ToString("s");
                        }
                        else
                        {
                            // DateTime.Parse uses the current culture; a value it rejects aborts
                            // the load through the catch below.
                            timestamp = DateTime.Parse(xmlTimestamp.InnerText);
                        }

                        XmlElement xmlPixels = xmlImage.SelectSingleNode(omeReadPrefix + "Pixels", xmlNamespaceManager) as XmlElement;
                        if (xmlPixels == null)
                        {
                            xmlPixels = xmlDocument.CreateElement(omeWritePrefix, "Pixels", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
                            xmlImage.AppendChild(xmlPixels);
                        }

                        // A fresh Pixels wrapper fills in any missing attributes, channels and
                        // TiffData in the loaded document.
                        pixels = new Pixels(xmlDocument, xmlNamespaceManager, xmlPixels, omeReadPrefix, omeWritePrefix);
                    }
                }
            }
            catch (Exception e)
            {
                throw new InvalidDataException("Invalid definition file.", e);
            }
        }

        /// <summary>
        /// Loads a TIFF whose first frame carries the OME-XML, then hands each frame to the plane
        /// at the same position.
        /// </summary>
        public void Read(string filePath)
        {
            using (Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                TiffBitmapDecoder decoder = null;
                BitmapCreateOptions options = BitmapCreateOptions.PreservePixelFormat;

                // Only the extension, lowered first, picks the decoder, so .TIF also works and
                // other extensions throw before any decoding.
                switch (Path.GetExtension(filePath).ToLower())
                {
                    case ".tif":
                    case ".tiff":
                        // OnLoad decodes the frames while the stream is open, so they stay usable
                        // after the using block closes the file.
                        decoder = new TiffBitmapDecoder(stream, options, BitmapCacheOption.OnLoad);
                        break;
                    default:
                        throw new Exception("Unknown image format.");
                }


                BitmapSource bitmapSource = decoder.Frames[0];
                // The OME-XML is expected in the first frame's metadata title, where Write stores it.
                string xmlString = ((BitmapMetadata)bitmapSource.Metadata).Title;

                // A null Title makes the StringReader constructor throw, which
                // InitializeFromXmlString reports as InvalidDataException.
                InitializeFromXmlString(xmlString);

                for (int i = 0; i < decoder.Frames.Count; i++)
                {
                    var frame = decoder.Frames[i];

                    // Frames beyond the planes listed in the XML get new planes, so each frame is
                    // attached to a plane.
                    if (pixels.Planes.Count <= i)
                        pixels.AddPlane();

                    pixels.Planes[i].BitmapSource = frame;
                }

                // Renumbers T, C and Z from the dimension order once all frames are attached; this
                // needs at least as many planes as UpdatePlanesOrdering visits.
                pixels.UpdatePlanesOrdering();
            }
        }

        /// <summary>
        /// Writes an uncompressed multi-page TIFF, one frame per plane in list order, with the
        /// current OME-XML as the first frame's metadata title so Read can recover it. Planes[0]
        /// must have a bitmap, or the Clone call throws.
        /// </summary>
        public void Write(string filePath)
        {
            TiffBitmapEncoder encoder = new TiffBitmapEncoder();
            encoder.Compression = TiffCompressOption.None;

            BitmapMetadata metadata = new BitmapMetadata("tiff");

            string xmlString = WriteToXmlString();
            metadata.Title = xmlString;

            BitmapSource bitmapSource = pixels.Planes[0].BitmapSource.Clone();
            encoder.Frames.Add(BitmapFrame.Create(bitmapSource, null, metadata, null));

            // Later frames carry no metadata; the loop starts at 1 because the first plane was
            // added above.
            for (int i = 1; i < this.pixels.Planes.Count; i++)
            {
                Plane plane = this.pixels.Planes[i];
                encoder.Frames.Add(BitmapFrame.Create(plane.BitmapSource, null, null, null));
            }

            // FileMode.Create truncates an existing file.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                encoder.Save(fileStream);
            }
        }

        /// <summary>
        /// Writes the OME-XML into the ImageDescription tag of the libtiff image's current
        /// directory; sizes and type must be set before this call, since the string is taken now.
        /// </summary>
        public void AppendToTiff(Tiff tiff)
        {
            string xmlString = WriteToXmlString();
            tiff.SetField(TiffTag.IMAGEDESCRIPTION, new object[] { xmlString });
        }
        #endregion
    }

    /// <summary>
    /// Builds a channel-per-plane image with one Z slice and one time point, ordered so that plane
    /// i holds channel i.
    /// </summary>
    public class OMETiff
    {
        private Image image;

        /// <summary>
        /// Chooses the type from bit depth alone: Gray8 gives uint8, Gray16 uint16, any 32-bit
        /// format uint32, and a 24-bit format such as Rgb24 throws NotSupportedException.
        /// </summary>
        private string PixelFormat2Type(PixelFormat format)
        {
            switch (format.BitsPerPixel)
            {
                case 8:
                    return "uint8";
                case 16:
                    return "uint16";
                case 32:
                    return "uint32";
                default:
                    throw new NotSupportedException(string.Format("PixelFormat {0} not supported", format.ToString()));
            }
        }

        #region === Public methods === 
        public OMETiff(int numChannels)
        {
            image = new Image();
            // Setting the order triggers UpdatePlanes with the default single channel; SizeC does
            // not resize planes, so UpdatePlanes runs again, and 3 channels yield planes with TheC
            // 0, 1, 2.
            image.Pixels.DimensionOrder = "XYCZT";
            image.Pixels.SizeC = numChannels;
            image.Pixels.UpdatePlanes();
        }

        public OMETiff(string filePath)
        {
            // The default document built by Image is replaced by the file's contents in Read.
            image = new Image();
            image.Read(filePath);
        }

        /// <summary>
        /// Uses the channel index as the plane index, as the constructor's XYCZT ordering provides.
        /// Each call overwrites SizeX, SizeY and Type from this bitmap, so the last bitmap set
        /// decides them.
        /// </summary>
        public void SetChannel(int channelIndex, Color channelColor, BitmapSource channelBitmap)
        {
            image.Pixels.Channels[channelIndex].Color = channelColor;
            image.Pixels.Planes[channelIndex].BitmapSource = channelBitmap;
            image.Pixels.SizeX = channelBitmap.PixelWidth;
            image.Pixels.SizeY = channelBitmap.PixelHeight;
            image.Pixels.Type = PixelFormat2Type(channelBitmap.Format);
        }

        /// <summary>
        /// Keeps the channel colour but clears its bitmap; Write clones plane 0's bitmap, so
        /// clearing channel 0 makes Write throw.
        /// </summary>
        public void SetChannel(int channelIndex, Color channelColor)
        {
            image.Pixels.Channels[channelIndex].Color = channelColor;
            image.Pixels.Planes[channelIndex].BitmapSource = null;
        }

        /// <summary>
        /// Width, height and type are taken from the libtiff image before the XML is serialised
        /// into its description tag, so the metadata describes that image.
        /// </summary>
        public void AppendToTiff(Tiff tiff)
        {
            image.Pixels.SizeX = tiff.Width();
            image.Pixels.SizeY = tiff.Height();
            image.Pixels.Type = PixelFormat2Type(tiff.PixelFormat());

            image.AppendToTiff(tiff);
        }

        /// <summary>
        /// Saves each plane's bitmap as a TIFF frame through Image.Write.
        /// </summary>
        public void WriteToFile(string filePath)
        {
            image.Write(filePath);
        }
        #endregion 
    }
}
