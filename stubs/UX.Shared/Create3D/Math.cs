// Stand-in for the host API (VisualComponents.Create3D): Matrix (4x4 homogeneous frame with N/O/A/P columns),
// Vector3 and MathHelper, with real math. Plain in-memory classes; no WPF type is stored in a field.
using System;

namespace VisualComponents.Create3D
{
    /// <summary>4x4 homogeneous frame. Columns N, O, A (rotation axes) and P (position). new Matrix() is the identity.</summary>
    public class Matrix
    {
        public double Nx, Ny, Nz, Nw;
        public double Ox, Oy, Oz, Ow;
        public double Ax, Ay, Az, Aw;
        public double Px, Py, Pz, Pw;

        public Matrix()
        {
            Nx = 1; Oy = 1; Az = 1; Pw = 1;
        }

        /// <summary>Columns N, O, A, P, each given as x, y, z, w.</summary>
        public Matrix(double nx, double ny, double nz, double nw,
                      double ox, double oy, double oz, double ow,
                      double ax, double ay, double az, double aw,
                      double px, double py, double pz, double pw)
        {
            Nx = nx; Ny = ny; Nz = nz; Nw = nw;
            Ox = ox; Oy = oy; Oz = oz; Ow = ow;
            Ax = ax; Ay = ay; Az = az; Aw = aw;
            Px = px; Py = py; Pz = pz; Pw = pw;
        }

        /// <summary>Copy.</summary>
        public Matrix(Matrix m)
            : this(m.Nx, m.Ny, m.Nz, m.Nw, m.Ox, m.Oy, m.Oz, m.Ow, m.Ax, m.Ay, m.Az, m.Aw, m.Px, m.Py, m.Pz, m.Pw)
        {
        }

        public static Matrix Identity { get { return new Matrix(); } }

        // element (row r, column c); columns are N, O, A, P
        private double Get(int r, int c)
        {
            switch (c * 4 + r)
            {
                case 0: return Nx; case 1: return Ny; case 2: return Nz; case 3: return Nw;
                case 4: return Ox; case 5: return Oy; case 6: return Oz; case 7: return Ow;
                case 8: return Ax; case 9: return Ay; case 10: return Az; case 11: return Aw;
                case 12: return Px; case 13: return Py; case 14: return Pz; default: return Pw;
            }
        }

        private void Set(int r, int c, double v)
        {
            switch (c * 4 + r)
            {
                case 0: Nx = v; break; case 1: Ny = v; break; case 2: Nz = v; break; case 3: Nw = v; break;
                case 4: Ox = v; break; case 5: Oy = v; break; case 6: Oz = v; break; case 7: Ow = v; break;
                case 8: Ax = v; break; case 9: Ay = v; break; case 10: Az = v; break; case 11: Aw = v; break;
                case 12: Px = v; break; case 13: Py = v; break; case 14: Pz = v; break; default: Pw = v; break;
            }
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            Matrix r = new Matrix();
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        s += a.Get(i, k) * b.Get(k, j);
                    }
                    r.Set(i, j, s);
                }
            }
            return r;
        }

        /// <summary>Transforms a point (rotation and translation).</summary>
        public static Vector3 operator *(Matrix m, Vector3 v)
        {
            return new Vector3(m.Nx * v.X + m.Ox * v.Y + m.Ax * v.Z + m.Px,
                               m.Ny * v.X + m.Oy * v.Y + m.Ay * v.Z + m.Py,
                               m.Nz * v.X + m.Oz * v.Y + m.Az * v.Z + m.Pz);
        }

        /// <summary>Inverse of the affine frame (rotation/scale part inverted, position moved back).</summary>
        public Matrix Inverse()
        {
            double det = Nx * (Oy * Az - Ay * Oz) - Ox * (Ny * Az - Ay * Nz) + Ax * (Ny * Oz - Oy * Nz);
            if (det == 0.0)
            {
                return new Matrix();
            }
            double d = 1.0 / det;
            Matrix r = new Matrix();
            r.Nx = (Oy * Az - Ay * Oz) * d; r.Ox = (Ax * Oz - Ox * Az) * d; r.Ax = (Ox * Ay - Ax * Oy) * d;
            r.Ny = (Ay * Nz - Ny * Az) * d; r.Oy = (Nx * Az - Ax * Nz) * d; r.Ay = (Ax * Ny - Nx * Ay) * d;
            r.Nz = (Ny * Oz - Oy * Nz) * d; r.Oz = (Ox * Nz - Nx * Oz) * d; r.Az = (Nx * Oy - Ox * Ny) * d;
            r.Px = -(r.Nx * Px + r.Ox * Py + r.Ax * Pz);
            r.Py = -(r.Ny * Px + r.Oy * Py + r.Ay * Pz);
            r.Pz = -(r.Nz * Px + r.Oz * Py + r.Az * Pz);
            return r;
        }

        public Vector3 GetN() { return new Vector3(Nx, Ny, Nz); }
        public Vector3 GetO() { return new Vector3(Ox, Oy, Oz); }
        public Vector3 GetA() { return new Vector3(Ax, Ay, Az); }
        public Vector3 GetP() { return new Vector3(Px, Py, Pz); }
        public void SetN(Vector3 v) { Nx = v.X; Ny = v.Y; Nz = v.Z; }
        public void SetO(Vector3 v) { Ox = v.X; Oy = v.Y; Oz = v.Z; }
        public void SetA(Vector3 v) { Ax = v.X; Ay = v.Y; Az = v.Z; }
        public void SetP(Vector3 v) { Px = v.X; Py = v.Y; Pz = v.Z; }

        /// <summary>Rotation part as a unit quaternion, carried in a Vector3 as X, Y, Z (vector part) and W (scalar part).</summary>
        public Vector3 GetQuaternion()
        {
            double trace = Nx + Oy + Az;
            double x, y, z, w;
            if (trace > 0)
            {
                double s = Math.Sqrt(trace + 1.0) * 2;
                w = 0.25 * s;
                x = (Oz - Ay) / s;
                y = (Ax - Nz) / s;
                z = (Ny - Ox) / s;
            }
            else if (Nx > Oy && Nx > Az)
            {
                double s = Math.Sqrt(1.0 + Nx - Oy - Az) * 2;
                w = (Oz - Ay) / s;
                x = 0.25 * s;
                y = (Ox + Ny) / s;
                z = (Ax + Nz) / s;
            }
            else if (Oy > Az)
            {
                double s = Math.Sqrt(1.0 + Oy - Nx - Az) * 2;
                w = (Ax - Nz) / s;
                x = (Ox + Ny) / s;
                y = 0.25 * s;
                z = (Ay + Oz) / s;
            }
            else
            {
                double s = Math.Sqrt(1.0 + Az - Nx - Oy) * 2;
                w = (Ny - Ox) / s;
                x = (Ax + Nz) / s;
                y = (Ay + Oz) / s;
                z = 0.25 * s;
            }
            return new Vector3(x, y, z, w);
        }

        /// <summary>Sets the rotation part from a quaternion (X, Y, Z vector part, W scalar part); it is normalized first. P is kept.</summary>
        public void SetQuaternion(Vector3 q)
        {
            double len = Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            if (len == 0.0)
            {
                return;
            }
            double x = q.X / len, y = q.Y / len, z = q.Z / len, w = q.W / len;
            Nx = 1 - 2 * (y * y + z * z); Ox = 2 * (x * y - z * w); Ax = 2 * (x * z + y * w);
            Ny = 2 * (x * y + z * w); Oy = 1 - 2 * (x * x + z * z); Ay = 2 * (y * z - x * w);
            Nz = 2 * (x * z - y * w); Oz = 2 * (y * z + x * w); Az = 1 - 2 * (x * x + y * y);
            Nw = 0; Ow = 0; Aw = 0;
        }

        /// <summary>The same frame as a WPF Matrix3D (row-vector convention: rows N, O, A, P).</summary>
        public static System.Windows.Media.Media3D.Matrix3D ToMedia3D(Matrix m)
        {
            return new System.Windows.Media.Media3D.Matrix3D(m.Nx, m.Ny, m.Nz, m.Nw,
                                                             m.Ox, m.Oy, m.Oz, m.Ow,
                                                             m.Ax, m.Ay, m.Az, m.Aw,
                                                             m.Px, m.Py, m.Pz, m.Pw);
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "N({0}, {1}, {2}) O({3}, {4}, {5}) A({6}, {7}, {8}) P({9}, {10}, {11})",
                Nx, Ny, Nz, Ox, Oy, Oz, Ax, Ay, Az, Px, Py, Pz);
        }
    }

    /// <summary>3D vector (W carries the scalar part when the vector holds a quaternion).</summary>
    public struct Vector3
    {
        public double X;
        public double Y;
        public double Z;
        public double W;

        public Vector3(double x, double y, double z)
        {
            X = x; Y = y; Z = z; W = 0;
        }

        public Vector3(double x, double y, double z, double w)
        {
            X = x; Y = y; Z = z; W = w;
        }

        public double Length { get { return Math.Sqrt(LengthSquared); } }

        public double LengthSquared { get { return X * X + Y * Y + Z * Z; } }

        /// <summary>Scales this vector to unit length (a zero vector stays zero).</summary>
        public void Normalize()
        {
            double l = Length;
            if (l > 0)
            {
                X /= l; Y /= l; Z /= l;
            }
        }

        public static double Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>Rotates this direction by the rotation part of m (no translation).</summary>
        public Vector3 TransformDirection(Matrix m)
        {
            return new Vector3(m.Nx * X + m.Ox * Y + m.Ax * Z,
                               m.Ny * X + m.Oy * Y + m.Ay * Z,
                               m.Nz * X + m.Oz * Y + m.Az * Z);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.X, -a.Y, -a.Z); }
        public static Vector3 operator *(double s, Vector3 a) { return new Vector3(s * a.X, s * a.Y, s * a.Z); }
        public static Vector3 operator *(Vector3 a, double s) { return new Vector3(s * a.X, s * a.Y, s * a.Z); }
        public static Vector3 operator /(Vector3 a, double s) { return new Vector3(a.X / s, a.Y / s, a.Z / s); }

        /// <summary>Transforms this point by m (rotation and translation).</summary>
        public static Vector3 operator *(Vector3 v, Matrix m) { return m * v; }

        public static explicit operator System.Windows.Media.Media3D.Point3D(Vector3 v)
        {
            return new System.Windows.Media.Media3D.Point3D(v.X, v.Y, v.Z);
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
        }
    }

    public static class MathHelper
    {
        public static double ToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }
    }
}
