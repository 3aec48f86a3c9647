// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): the points, vectors and matrices
// that the plug-in calls, with real math. AutoCAD can't run here.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public readonly struct Point3d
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

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double DistanceTo(Point3d point) => (this - point).Length;

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    }

    public readonly struct Vector3d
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

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(DotProduct(this));

        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;

        /// <summary>
        /// CrossProduct is internal in this stub, whereas AutoCAD's Vector3d.CrossProduct is
        /// public.
        /// </summary>
        internal Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        public Vector3d GetNormal()
        {
            double length = Length;
            return length == 0 ? this : this / length;
        }

        /// <summary>The angle from this vector to v, counter-clockwise about reference, 0 to 2π.</summary>
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            double lengths = Length * v.Length;
            if (lengths == 0)
                return 0;
            double angle = Math.Acos(Math.Clamp(DotProduct(v) / lengths, -1.0, 1.0));
            return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - angle : angle;
        }

        public Vector3d TransformBy(Matrix3d matrix) => matrix.Apply(X, Y, Z);

        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator /(Vector3d v, double s) => new Vector3d(v.X / s, v.Y / s, v.Z / s);
    }

    public readonly struct Scale3d
    {
        public Scale3d(double factor)
        {
            X = Y = Z = factor;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public readonly struct CoordinateSystem3d
    {
        internal CoordinateSystem3d(Vector3d xAxis)
        {
            Xaxis = xAxis;
        }

        public Vector3d Xaxis { get; }
    }

    /// <summary>A 4 by 4 transform acting on column vectors.</summary>
    public readonly struct Matrix3d
    {
        private readonly double[]? cells;

        private Matrix3d(double[] cells)
        {
            this.cells = cells;
        }

        private double this[int row, int column] => cells == null ? (row == column ? 1 : 0) : cells[row * 4 + column];

        public static Matrix3d Identity => new Matrix3d();

        /// <summary>
        /// The coordinate system here carries only the transformed X axis, whereas AutoCAD's
        /// Matrix3d.CoordinateSystem3d also gives Origin, Yaxis and Zaxis.
        /// </summary>
        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(Vector3d.XAxis.TransformBy(this));

        /// <summary>Transforms a vector: the displacement column does not act on it.</summary>
        internal Vector3d Apply(double x, double y, double z) => new Vector3d(
            this[0, 0] * x + this[0, 1] * y + this[0, 2] * z,
            this[1, 0] * x + this[1, 1] * y + this[1, 2] * z,
            this[2, 0] * x + this[2, 1] * y + this[2, 2] * z);

        private static Matrix3d FromAxes(Vector3d x, Vector3d y, Vector3d z, Vector3d origin) => new Matrix3d(new[]
        {
            x.X, y.X, z.X, origin.X,
            x.Y, y.Y, z.Y, origin.Y,
            x.Z, y.Z, z.Z, origin.Z,
            0, 0, 0, 1.0,
        });

        public static Matrix3d Displacement(Vector3d vector) => FromAxes(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, vector);

        /// <summary>Rotation by angle (right-handed) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            Vector3d x = new Vector3d(t * u.X * u.X + c, t * u.X * u.Y + s * u.Z, t * u.X * u.Z - s * u.Y);
            Vector3d y = new Vector3d(t * u.X * u.Y - s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z + s * u.X);
            Vector3d z = new Vector3d(t * u.X * u.Z + s * u.Y, t * u.Y * u.Z - s * u.X, t * u.Z * u.Z + c);
            Vector3d toCenter = center - Point3d.Origin;
            Vector3d turned = x * toCenter.X + y * toCenter.Y + z * toCenter.Z;
            return FromAxes(x, y, z, toCenter - turned);
        }

        /// <summary>The plane's axes by the DXF arbitrary-axis rule, as columns of the matrix.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            Vector3d z = normal.GetNormal();
            Vector3d x = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis).CrossProduct(z).GetNormal();
            return FromAxes(x, z.CrossProduct(x), z, default);
        }
    }
}
