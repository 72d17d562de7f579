// Stand-in for the ACadSharp package (CSMath): only the members DwgViewer.Engine uses.
namespace CSMath
{
    public struct XY
    {
        public XY(double x, double y) { X = x; Y = y; }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        internal static XYZ AxisZ => new XYZ(0, 0, 1);
    }
}
