// Stands in for the host CAD's .NET API (Autodesk.AutoCAD.Geometry).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    // 4x4 matrix, row-major; points are columns (p' = M * p).
    public partial struct Matrix3d : IEquatable<Matrix3d>
    {
        private readonly double[]? _m;

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16)
                throw new ArgumentException("Matrix3d needs 16 values.", nameof(data));
            _m = (double[])data.Clone();
        }

        private double[] M => _m ?? IdentityData();

        private static double[] IdentityData() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        internal double this[int row, int col] => M[row * 4 + col];

        public static Matrix3d Identity => new Matrix3d(IdentityData());

        public static Matrix3d Displacement(Vector3d vector) => new Matrix3d(new double[]
        {
            1, 0, 0, vector.X,
            0, 1, 0, vector.Y,
            0, 0, 1, vector.Z,
            0, 0, 0, 1
        });

        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d a = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = a.X, y = a.Y, z = a.Z;
            var r = new Matrix3d(new double[]
            {
                t * x * x + c,     t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c,     t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c,     0,
                0, 0, 0, 1
            });
            Vector3d toCenter = center - Point3d.Origin;
            return Displacement(toCenter) * r * Displacement(-toCenter);
        }

        public static Matrix3d Scaling(double scaleAll, Point3d center)
        {
            var s = new Matrix3d(new double[]
            {
                scaleAll, 0, 0, 0,
                0, scaleAll, 0, 0,
                0, 0, scaleAll, 0,
                0, 0, 0, 1
            });
            Vector3d toCenter = center - Point3d.Origin;
            return Displacement(toCenter) * s * Displacement(-toCenter);
        }

        // Maps coordinates expressed in the "from" system onto the same coordinates in the "to" system.
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            Matrix3d from = FromAxes(fromOrigin, fromXAxis, fromYAxis, fromZAxis);
            Matrix3d to = FromAxes(toOrigin, toXAxis, toYAxis, toZAxis);
            return to * from.Inverse();
        }

        private static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z) => new Matrix3d(new double[]
        {
            x.X, y.X, z.X, o.X,
            x.Y, y.Y, z.Y, o.Y,
            x.Z, y.Z, z.Z, o.Z,
            0, 0, 0, 1
        });

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] x = a.M, y = b.M, r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += x[i * 4 + k] * y[k * 4 + j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        internal Matrix3d Inverse()
        {
            double[] a = M;
            var inv = new double[16];
            var w = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++) w[i, j] = a[i * 4 + j];
                w[i, 4 + i] = 1;
            }
            for (int col = 0; col < 4; col++)
            {
                int piv = col;
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(w[r, col]) > Math.Abs(w[piv, col])) piv = r;
                if (Math.Abs(w[piv, col]) < 1e-300)
                    throw new InvalidOperationException("Matrix3d is singular.");
                if (piv != col)
                    for (int k = 0; k < 8; k++) { double t = w[col, k]; w[col, k] = w[piv, k]; w[piv, k] = t; }
                double d = w[col, col];
                for (int k = 0; k < 8; k++) w[col, k] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = w[r, col];
                    if (f == 0) continue;
                    for (int k = 0; k < 8; k++) w[r, k] -= f * w[col, k];
                }
            }
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) inv[i * 4 + j] = w[i, 4 + j];
            return new Matrix3d(inv);
        }

        internal Point3d Transform(Point3d p)
        {
            double[] m = M;
            double x = m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3];
            double y = m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7];
            double z = m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11];
            double h = m[12] * p.X + m[13] * p.Y + m[14] * p.Z + m[15];
            if (h != 1 && h != 0) { x /= h; y /= h; z /= h; }
            return new Point3d(x, y, z);
        }

        internal Vector3d Transform(Vector3d v)
        {
            double[] m = M;
            return new Vector3d(
                m[0] * v.X + m[1] * v.Y + m[2] * v.Z,
                m[4] * v.X + m[5] * v.Y + m[6] * v.Z,
                m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }

        // Uniform scale the matrix applies to lengths (cube root of the determinant of its 3x3 part).
        internal double UniformScale
        {
            get
            {
                double[] m = M;
                double det = m[0] * (m[5] * m[10] - m[6] * m[9]) - m[1] * (m[4] * m[10] - m[6] * m[8]) + m[2] * (m[4] * m[9] - m[5] * m[8]);
                return Math.Pow(Math.Abs(det), 1.0 / 3.0);
            }
        }

        public bool Equals(Matrix3d other)
        {
            double[] a = M, b = other.M;
            for (int i = 0; i < 16; i++) if (a[i] != b[i]) return false;
            return true;
        }

        public override bool Equals(object? obj) => obj is Matrix3d m && Equals(m);

        public override int GetHashCode()
        {
            int h = 17;
            foreach (double d in M) h = h * 31 + d.GetHashCode();
            return h;
        }

        public static bool operator ==(Matrix3d a, Matrix3d b) => a.Equals(b);
        public static bool operator !=(Matrix3d a, Matrix3d b) => !a.Equals(b);

        public override string ToString()
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            double[] m = M;
            var s = new System.Text.StringBuilder("(");
            for (int i = 0; i < 4; i++)
            {
                if (i > 0) s.Append(',');
                s.Append('(').Append(m[i * 4].ToString(c)).Append(',').Append(m[i * 4 + 1].ToString(c)).Append(',')
                 .Append(m[i * 4 + 2].ToString(c)).Append(',').Append(m[i * 4 + 3].ToString(c)).Append(')');
            }
            return s.Append(')').ToString();
        }
    }
}
