// Stand-in for the maker's imaging IO library (Rendario.Imaging.IO), which is not available here:
// the MRC extended-header records that MrcFileHelper fills in.
using System.Drawing;

namespace Rendario.Imaging.IO
{
    public class MrcStagePosition
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float Alpha { get; set; }
        public float Beta { get; set; }
    }

    public class MrcExtendedHeader
    {
        public MrcStagePosition StagePosition { get; set; }
        public PointF BeamShift { get; set; }
        public float Defocus { get; set; }
        public float ExposureTime { get; set; }
        public float MeanIntensity { get; set; }
        public float TiltAxisAngle { get; set; }
        public float PixelSize { get; set; }
        public float Magnification { get; set; }
        public float HighTension { get; set; }
        public int Binning { get; set; }
        public float AppliedDefocus { get; set; }
    }
}
