// Stands in for Bentley.GeometryNET (MicroStation's geometry library): points, vectors, ranges, 3x3
// matrices and transforms, as far as element ranges and scaling and moving elements need them.
using System;

namespace Bentley.GeometryNET
{
    public struct DVector3d
    {
        public DVector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct DPoint3d
    {
        public DPoint3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static DPoint3d Zero => new DPoint3d(0, 0, 0);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static DPoint3d operator +(DPoint3d p, DVector3d v)
        {
            return new DPoint3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        }

        public static DVector3d operator -(DPoint3d a, DPoint3d b)
        {
            return new DVector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }
    }

    public struct DRange3d
    {
        public DPoint3d Low { get; set; }
        public DPoint3d High { get; set; }

        /// <summary>The empty range: Low above High, so the first Extend sets both.</summary>
        public static DRange3d NullRange => new DRange3d
        {
            Low = new DPoint3d(double.MaxValue, double.MaxValue, double.MaxValue),
            High = new DPoint3d(double.MinValue, double.MinValue, double.MinValue)
        };

        public bool IsNull => Low.X > High.X || Low.Y > High.Y || Low.Z > High.Z;
        public double XSize => IsNull ? 0 : High.X - Low.X;
        public double YSize => IsNull ? 0 : High.Y - Low.Y;

        public static DRange3d FromPoints(params DPoint3d[] points)
        {
            DRange3d range = NullRange;
            foreach (DPoint3d point in points)
            {
                range.Extend(point);
            }
            return range;
        }

        public void Extend(DPoint3d point)
        {
            Low = new DPoint3d(Math.Min(Low.X, point.X), Math.Min(Low.Y, point.Y), Math.Min(Low.Z, point.Z));
            High = new DPoint3d(Math.Max(High.X, point.X), Math.Max(High.Y, point.Y), Math.Max(High.Z, point.Z));
        }
    }

    public struct DMatrix3d
    {
        public DMatrix3d(DVector3d rowX, DVector3d rowY, DVector3d rowZ)
        {
            RowX = rowX;
            RowY = rowY;
            RowZ = rowZ;
        }

        public DVector3d RowX { get; }
        public DVector3d RowY { get; }
        public DVector3d RowZ { get; }

        public static DMatrix3d Identity => Scale(1, 1, 1);

        public static DMatrix3d Scale(double factor)
        {
            return Scale(factor, factor, factor);
        }

        public static DMatrix3d Scale(double xFactor, double yFactor, double zFactor)
        {
            return new DMatrix3d(new DVector3d(xFactor, 0, 0), new DVector3d(0, yFactor, 0), new DVector3d(0, 0, zFactor));
        }

        public static DVector3d operator *(DMatrix3d m, DVector3d v)
        {
            return new DVector3d(Dot(m.RowX, v), Dot(m.RowY, v), Dot(m.RowZ, v));
        }

        private static double Dot(DVector3d a, DVector3d b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
    }

    /// <summary>An affine transform: point -> Matrix * point + Translation.</summary>
    public struct DTransform3d
    {
        public DMatrix3d Matrix { get; private set; }
        public DVector3d Translation { get; private set; }

        public static DTransform3d FromMatrixAndTranslation(DMatrix3d matrix, DPoint3d translation)
        {
            return new DTransform3d { Matrix = matrix, Translation = translation - DPoint3d.Zero };
        }

        public static DPoint3d operator *(DTransform3d t, DPoint3d p)
        {
            return DPoint3d.Zero + (t.Matrix * (p - DPoint3d.Zero)) + t.Translation;
        }
    }
}
