// Stand-in for the CAD host's geometry types (GrxCAD.Geometry): only what the plug-in calls.
namespace GrxCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);

        /// <summary>
        /// Applies a per-axis scale, then an offset; the host's Point3d.TransformBy applies the
        /// full matrix, rotation included.
        /// </summary>
        public Point3d TransformBy(Matrix3d m) =>
            new Point3d(X * m.Scale.X + m.Offset.X, Y * m.Scale.Y + m.Offset.Y, Z * m.Scale.Z + m.Offset.Z);

        public static Point3d operator *(Point3d p, double s) => new Point3d(p.X * s, p.Y * s, p.Z * s);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct Scale3d
    {
        public Scale3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>
    /// Only scaling about the origin followed by a displacement: all a block insert needs here.
    /// </summary>
    public struct Matrix3d
    {
        public Matrix3d(Scale3d scale, Vector3d offset)
        {
            Scale = scale;
            Offset = offset;
        }

        public Scale3d Scale { get; }
        public Vector3d Offset { get; }
    }
}
