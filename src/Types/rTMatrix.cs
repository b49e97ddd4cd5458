/*
 * Represents a rigid 3D transform as twelve doubles: the rotation columns u, v, w and the
 * translation column p of a 4x4 homogeneous matrix whose bottom row 0 0 0 1 is implied and never
 * stored. Positions (X, Y, Z, A, B, C) with angles in degrees become matrices through setFromPos,
 * which builds the rotation Rz(A)·Ry(B)·Rx(C), and GetPos turns a matrix back into that form.
 * Matrices combine through the * operator and Inverse, act on points through MultiplyVector and on
 * directions through MultiplyDirectionVector, and the static builders make pure translations or
 * rotations to feed into them. The static vector helpers read the first three elements of plain
 * arrays.
 */
using System;

namespace NordaVio.Applications.Types
{
    /// <summary>
    /// Type definition of a 3D frame: 3 combined translation and 3 rotations
    /// 
    /// Frame coordinates are defined such that :
    ///  ux   vx   wx   px
    ///  uy   vy   wy   py
    ///  uz   vz   wz   pz
    ///  0    0    0    1
    /// 
    /// and mutiplied with (vectors are column):
    /// X                   ux*x + vx*y + wx*z + px
    /// Y        =          uy*x + vy*y + wy*z + py
    /// Z                   uz*x + vz*y + wz*z + pz
    /// 
    /// The 4x4 homogenous trasformation matrix can represent rotation and combined translation.
    /// </summary>
    public struct rTMatrix
    {
        // definition of numerical comparison Epsilon
        private const double c_Epsilon = 1e-5f;
        /// <summary>
        /// Conversion factors between radians and degrees; every angle this struct takes or returns
        /// is in degrees, while Math.Sin, Math.Cos and Math.Atan2 work in radians.
        /// </summary>
        private const double c_Rad2Deg = 180d / Math.PI;
        private const double c_Deg2Rad = Math.PI / 180d;


        /// <summary>
        /// Individual double elements, column based
        /// </summary>
        public double ux, uy, uz, vx, vy, vz, wx, wy, wz, px, py, pz;

        /// <summary>
        /// Get position (X, Y, Z, A, B, C) from rTMatrix
        /// </summary>
        /// <returns></returns>
        public double [] GetPos()
        {
            double ABC2RY = 0;
            double ABC2RZ = 0;
            double[] Pos = new double[6] { 0, 0, 0, 0, 0, 0 };

            Pos[0] = this.px;
            Pos[1] = this.py;
            Pos[2] = this.pz;
            // ABC2RY is |cos B|, because the first column of Rz(A)·Ry(B)·Rx(C) is (cosA·cosB,
            // sinA·cosB, −sinB); it is never negative, so the B found below always lies between
            // −90 and 90 degrees.
            ABC2RY = Math.Sqrt(this.ux * this.ux + this.uy * this.uy);
            // When cos B is near zero (B near ±90 degrees) A and C cannot be told apart, so A is
            // fixed at 0 and the whole turn goes into C. Example A = 0, B = 90, C = 30: uz = −1
            // gives ABC2RZ = 1 and B = 90, and vx = sin30, vy = cos30 give C = 30.
            if (Math.Abs(ABC2RY) < c_Epsilon)
            {
                ABC2RZ = Math.Sign(-this.uz);
                Pos[3] = 0;
                Pos[4] = ABC2RZ * Math.PI / 2;
                Pos[5] = ABC2RZ * Math.Atan2(this.vx, this.vy);
            }
            else
            {
                // Regular case. Example A = 30, B = 0, C = 0: ux = 0.866 and uy = 0.5 give A =
                // atan2(0.5, 0.866) = 30 degrees, while uz = 0, vz = 0 and wz = 1 give B = 0 and C
                // = 0.
                Pos[3] = Math.Atan2(this.uy, this.ux);
                Pos[4] = Math.Atan2(-this.uz, ABC2RY);
                Pos[5] = Math.Atan2(this.vz, this.wz);
            }
            // [deg]
            Pos[3] = Pos[3] * c_Rad2Deg;
            Pos[4] = Pos[4] * c_Rad2Deg;
            Pos[5] = Pos[5] * c_Rad2Deg;
            return Pos;
        }


        /// <summary>
        /// Implementation of multiplication perator, TMtx3 = TMtx1 * TMtx2
        /// </summary>
        /// <param name="TMtx1"></param>
        /// <param name="TMtx2"></param>
        /// <returns></returns>
        public static rTMatrix operator *(rTMatrix TMtx1, rTMatrix TMtx2)
        {
            // The result applied to a point equals applying TMtx2 first and then TMtx1, so its
            // rotation is R1·R2 and its translation R1·p2 + p1. Operand order matters: a
            // translation by (1, 0, 0) times BuildFromZRotation(90) keeps the position (1, 0, 0),
            // while the reverse order puts it at (0, 1, 0).
            return new rTMatrix
            {
                ux = TMtx1.ux * TMtx2.ux + TMtx1.vx * TMtx2.uy + TMtx1.wx * TMtx2.uz,
                uy = TMtx1.uy * TMtx2.ux + TMtx1.vy * TMtx2.uy + TMtx1.wy * TMtx2.uz,
                uz = TMtx1.uz * TMtx2.ux + TMtx1.vz * TMtx2.uy + TMtx1.wz * TMtx2.uz,

                vx = TMtx1.ux * TMtx2.vx + TMtx1.vx * TMtx2.vy + TMtx1.wx * TMtx2.vz,
                vy = TMtx1.uy * TMtx2.vx + TMtx1.vy * TMtx2.vy + TMtx1.wy * TMtx2.vz,
                vz = TMtx1.uz * TMtx2.vx + TMtx1.vz * TMtx2.vy + TMtx1.wz * TMtx2.vz,

                wx = TMtx1.ux * TMtx2.wx + TMtx1.vx * TMtx2.wy + TMtx1.wx * TMtx2.wz,
                wy = TMtx1.uy * TMtx2.wx + TMtx1.vy * TMtx2.wy + TMtx1.wy * TMtx2.wz,
                wz = TMtx1.uz * TMtx2.wx + TMtx1.vz * TMtx2.wy + TMtx1.wz * TMtx2.wz,

                px = TMtx1.ux * TMtx2.px + TMtx1.vx * TMtx2.py + TMtx1.wx * TMtx2.pz + TMtx1.px,
                py = TMtx1.uy * TMtx2.px + TMtx1.vy * TMtx2.py + TMtx1.wy * TMtx2.pz + TMtx1.py,
                pz = TMtx1.uz * TMtx2.px + TMtx1.vz * TMtx2.py + TMtx1.wz * TMtx2.pz + TMtx1.pz
            };
        }

        /// <summary>
        /// Inverse Transformation matrix
        /// </summary>
        /// <returns></returns>
        public rTMatrix Inverse()
        {
            // The transpose of the rotation is used as its inverse, which holds only when u, v and
            // w are orthonormal, that is, for a pure rotation without scale or skew.
            rTMatrix Res = new rTMatrix();
            Res.ux = this.ux;
            Res.vx = this.uy;
            Res.wx = this.uz;
            Res.uy = this.vx;
            Res.vy = this.vy;
            Res.wy = this.vz;
            Res.uz = this.wx;
            Res.vz = this.wy;
            Res.wz = this.wz;
            // The new translation is −Rᵀ·p, so that this * Inverse() gives the identity. Example:
            // a pure translation by (1, 2, 3) gets the inverse translation (−1, −2, −3).
            Res.px = -1.0 * (Res.ux * this.px + Res.vx * this.py + Res.wx * this.pz);
            Res.py = -1.0 * (Res.uy * this.px + Res.vy * this.py + Res.wy * this.pz);
            Res.pz = -1.0 * (Res.uz * this.px + Res.vz * this.py + Res.wz * this.pz);
            return Res;
        }


        /// <summary>
        /// Multiplies the transformation matrix Tx with the Vector Vec.
        /// Vector describes translation
        /// </summary>
        /// <returns>Rotated and translated vector to describe 3d orientation</returns>
        public double[] MultiplyVector(double[] Vec)
        {
            // Treats Vec as a point: it is rotated and the translation is added. Vec needs at
            // least three elements, only those are read, and a new array is returned. Example:
            // BuildFromTranslation(10, 0, 0) maps (1, 2, 3) to (11, 2, 3).
            double[] Res = new double[3] { 0, 0, 0 };

            Res[0] = this.ux * Vec[0] + this.vx * Vec[1] + this.wx * Vec[2] + this.px;
            Res[1] = this.uy * Vec[0] + this.vy * Vec[1] + this.wy * Vec[2] + this.py;
            Res[2] = this.uz * Vec[0] + this.vz * Vec[1] + this.wz * Vec[2] + this.pz;

            return Res;
        }


        /// <summary>
        /// Multiplies the rotation part of the matrix with the vector Vec
        /// </summary>
        /// <param name="Vec"></param>
        /// <returns></returns>
        public double[] MultiplyDirectionVector(double[] Vec)
        {
            // Same as MultiplyVector without the translation, so it fits directions and offsets;
            // the translation-only matrix above leaves (1, 2, 3) unchanged here.
            double[] Res = new double[3] { 0, 0, 0 };

            Res[0] = this.ux * Vec[0] + this.vx * Vec[1] + this.wx * Vec[2];
            Res[1] = this.uy * Vec[0] + this.vy * Vec[1] + this.wy * Vec[2];
            Res[2] = this.uz * Vec[0] + this.vz * Vec[1] + this.wz * Vec[2];

            return Res;
        }


        /// <summary>
        /// Method caahnging the twist angle of a matrix
        /// </summary>
        /// <param name="TwistAngle"></param>
        /// <returns></returns>
        public rTMatrix XAxisRotate(double TwistAngle)
        {
            // Gives the same result as this * BuildFromXRotation(TwistAngle): the frame turns
            // about its own u axis, u and the position stay as they are, and v and w rotate within
            // their common plane. Example: 90 degrees makes the new v the old w and the new w the
            // old −v.
            rTMatrix Res = new rTMatrix();
            double cost = 0, sint = 0;

            sint = Math.Sin(TwistAngle * c_Deg2Rad);
            cost = Math.Cos(TwistAngle * c_Deg2Rad);

            Res.ux = this.ux;
            Res.uy = this.uy;
            Res.uz = this.uz;
            Res.vx = this.vx * cost + this.wx * sint;
            Res.vy = this.vy * cost + this.wy * sint;
            Res.vz = this.vz * cost + this.wz * sint;
            Res.wx = -this.vx * sint + this.wx * cost;
            Res.wy = -this.vy * sint + this.wy * cost;
            Res.wz = -this.vz * sint + this.wz * cost;
            Res.px = this.px;
            Res.py = this.py;
            Res.pz = this.pz;

            return Res;
        }


        /// <summary>
        /// Identity frame
        /// </summary>
        public static rTMatrix Identity
        {
            // Built anew on each read, so changing a returned copy never affects later reads.
            get
            {
                return new rTMatrix(1d, 0d, 0d,
                                   0d, 1d, 0d,
                                   0d, 0d, 1d,
                                   0d, 0d, 0d);
            }
        }


        // constructors

        public rTMatrix( double ux, double uy, double uz,
                         double vx, double vy, double vz,
                         double wx, double wy, double wz,
                         double px, double py, double pz)
        {

            // The arguments arrive column by column (u, v, w, then p), not row by row as the
            // matrix is drawn in the summary.
            this.ux = ux;
            this.uy = uy;
            this.uz = uz;
            this.vx = vx;
            this.vy = vy;
            this.vz = vz;
            this.wx = wx;
            this.wy = wy;
            this.wz = wz;
            this.px = px;
            this.py = py;
            this.pz = pz;
        }


        /// <summary>
        /// Matrix from position (X, Y, Z, A, B, C)
        /// </summary>
        /// <param name="pos"></param>
        public rTMatrix(double [] pos)
        {
            // Every field is assigned up front so that setFromPos, an instance method, may be
            // called from this struct constructor.
            this = new rTMatrix();
            setFromPos(pos);
        }

        /// <summary>
        /// Fills all twelve fields from pos, which needs at least six elements: X, Y, Z as
        /// translation and A, B, C in degrees as turns about Z, Y and X, combined as
        /// Rz(A)·Ry(B)·Rx(C).
        /// </summary>
        private void setFromPos(double[] pos)
        {
            double c1, s1, c2, s2, c3, s3;

            c1 = Math.Cos(pos[3] * c_Deg2Rad);
            s1 = Math.Sin(pos[3] * c_Deg2Rad);
            c2 = Math.Cos(pos[4] * c_Deg2Rad);
            s2 = Math.Sin(pos[4] * c_Deg2Rad);
            c3 = Math.Cos(pos[5] * c_Deg2Rad);
            s3 = Math.Sin(pos[5] * c_Deg2Rad);

            // Columns of Rz(A)·Ry(B)·Rx(C). Example A = 90, B = C = 0: u = (0, 1, 0), v = (−1, 0,
            // 0), w = (0, 0, 1), the same as BuildFromZRotation(90).
            ux = c1 * c2;
            uy = s1 * c2;
            uz = -s2;
            vx = c1 * s2 * s3 - s1 * c3;
            vy = s1 * s2 * s3 + c1 * c3;
            vz = c2 * s3;
            wx = c1 * s2 * c3 + s1 * s3;
            wy = s1 * s2 * c3 - c1 * s3;
            wz = c2 * c3;
            px = pos[0];
            py = pos[1];
            pz = pos[2];
        }
        

        /// <summary>
        /// Construct matrix from translation X, Y, Z and rotation A, B, C
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        public rTMatrix(double x, double y, double z, double a, double b, double c)
        {
            // Same pattern as the array constructor: all fields are assigned before setFromPos
            // runs.
            this = new rTMatrix();

            setFromPos(new double[] { x, y, z, a, b, c});
        }

        /// <summary>
        /// constructor from rFrame
        /// </summary>
        public rTMatrix(rFrame frame) : this(frame.GetPos())
        {
        }


        /// <summary>
        /// Construct a transformation from a position, translated by an offset vector in its own axes
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="OffsetVec"></param>
        /// <returns></returns>
        public static rTMatrix BuildFromPosWithOffset(double[] pos, double[] OffsetVec)
        {
            // The offset is given in the frame's own axes, so it is rotated by u, v and w before
            // being added to the position; this equals new rTMatrix(pos) *
            // BuildFromVector(OffsetVec). Example: pos (0, 0, 0, 90, 0, 0) with offset (1, 0, 0)
            // gives u = (0, 1, 0) and the position (0, 1, 0).
            rTMatrix trans = new rTMatrix(pos);
            trans.px = trans.ux * OffsetVec[0] + trans.vx * OffsetVec[1] + trans.wx * OffsetVec[2] + trans.px;
            trans.py = trans.uy * OffsetVec[0] + trans.vy * OffsetVec[1] + trans.wy * OffsetVec[2] + trans.py;
            trans.pz = trans.uz * OffsetVec[0] + trans.vz * OffsetVec[1] + trans.wz * OffsetVec[2] + trans.pz;
            return trans;
        }


        /// <summary>
        /// Construct a transformation from translation vector
        /// </summary>
        /// <param name="Vec"></param>
        /// <returns></returns>
        public static rTMatrix BuildFromVector(double[] Vec)
        {
            // Only the first three elements of Vec are read.
            return BuildFromTranslation(Vec[0], Vec[1], Vec[2]);
        }

        /// <summary>
        /// Construct a transformation from translation X, Y, Z
        /// </summary>
        /// <param name="Tx"></param>
        /// <param name="Ty"></param>
        /// <param name="Tz"></param>
        /// <returns></returns>
        public static rTMatrix BuildFromTranslation(double Tx, double Ty, double Tz)
        {
            // Starting from Identity leaves the rotation untouched, so only p is set.
            rTMatrix trans = rTMatrix.Identity;
            trans.px = Tx;
            trans.py = Ty;
            trans.pz = Tz;
            return trans;
        }


        /// <summary>
        /// Constructs the inverse transformation matrix from ABC
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public static rTMatrix BuildInverseFromPos(double[] pos)
        {
            // Equal to new rTMatrix(pos).Inverse(), so the orthonormal rule of Inverse applies.
            return new rTMatrix(pos).Inverse();
        }


        /// <summary>
        /// Construct a transformation from X-Rotation angle
        /// </summary>
        /// <param name="AngleX"></param>
        /// <returns></returns>
        public static rTMatrix BuildFromXRotation(double AngleX)
        {
            // Rotation about x by AngleX degrees with no translation. Example 90: v = (0, 0, 1)
            // and w = (0, −1, 0); cos 90° comes out near 6e-17 rather than exactly 0, which the
            // tolerance in Equals absorbs.
            rTMatrix Mtx = new rTMatrix();
            double CosAngleX, SinAngleX;

            CosAngleX = Math.Cos(AngleX * c_Deg2Rad);
            SinAngleX = Math.Sin(AngleX * c_Deg2Rad);
            Mtx.ux = 1.0;
            Mtx.uy = 0.0;
            Mtx.uz = 0.0;

            Mtx.vx = 0.0;
            Mtx.vy = CosAngleX;
            Mtx.vz = SinAngleX;

            Mtx.wx = 0.0;
            Mtx.wy = -SinAngleX;
            Mtx.wz = CosAngleX;

            Mtx.px = 0.0;
            Mtx.py = 0.0;
            Mtx.pz = 0.0;
            return Mtx;
        }

        // Construct a transformation from Y-Rotation angle
        public static rTMatrix BuildFromYRotation(double AngleY)
        {
            // Note the sign layout, uz = −sin and wx = +sin, which matches the B rotation used by
            // setFromPos.
            rTMatrix Mtx = new rTMatrix();
            double CosAngleY, SinAngleY;

            CosAngleY = Math.Cos(AngleY * c_Deg2Rad);
            SinAngleY = Math.Sin(AngleY * c_Deg2Rad);
            Mtx.ux = CosAngleY;
            Mtx.uy = 0.0;
            Mtx.uz = -SinAngleY;

            Mtx.vx = 0.0;
            Mtx.vy = 1;
            Mtx.vz = 0.0;

            Mtx.wx = SinAngleY;
            Mtx.wy = 0.0;
            Mtx.wz = CosAngleY;

            Mtx.px = 0.0;
            Mtx.py = 0.0;
            Mtx.pz = 0.0;
            return Mtx;
        }

        // Construct a transformation from Z-Rotation angle
        public static rTMatrix BuildFromZRotation(double AngleZ)
        {
            // This is the A rotation of setFromPos, so BuildFromZRotation(a) matches new
            // rTMatrix(0, 0, 0, a, 0, 0) up to rounding.
            rTMatrix Mtx = new rTMatrix();
            double CosAngleZ, SinAngleZ;

            CosAngleZ = Math.Cos(AngleZ * c_Deg2Rad);
            SinAngleZ = Math.Sin(AngleZ * c_Deg2Rad);

            Mtx.ux = CosAngleZ;
            Mtx.uy = SinAngleZ;
            Mtx.uz = 0.0;

            Mtx.vx = -SinAngleZ;
            Mtx.vy = CosAngleZ;
            Mtx.vz = 0.0;

            Mtx.wx = 0.0;
            Mtx.wy = 0.0;
            Mtx.wz = 1.0;

            Mtx.px = 0.0;
            Mtx.py = 0.0;
            Mtx.pz = 0.0;
            return Mtx;
        }


        // Construct a transformation from rotation around arbitrary axis
        public static rTMatrix BuildFromRotationAxis(double[] rotationAxis, double AngleR)
        {
            // Rotation by AngleR degrees about rotationAxis through the origin, with Verser = 1 −
            // cos. The result is a pure rotation only when the axis has length 1, which
            // NormalizeVector provides. Example: axis (0, 0, 1) and 90 degrees give uy = 1 and vx
            // = −1, as BuildFromZRotation(90) does.
            rTMatrix Mtx = new rTMatrix();
            double CosAngle, SinAngle, Verser;

            CosAngle = Math.Cos(AngleR * c_Deg2Rad);
            SinAngle = Math.Sin(AngleR * c_Deg2Rad);
            Verser = 1.0 - CosAngle;

            Mtx.ux = rotationAxis[0] * rotationAxis[0] * Verser + CosAngle;
            Mtx.vx = rotationAxis[0] * rotationAxis[1] * Verser - rotationAxis[2] * SinAngle;
            Mtx.wx = rotationAxis[0] * rotationAxis[2] * Verser + rotationAxis[1] * SinAngle;
            Mtx.px = 0.0;

            Mtx.uy = rotationAxis[0] * rotationAxis[1] * Verser + rotationAxis[2] * SinAngle;
            Mtx.vy = rotationAxis[1] * rotationAxis[1] * Verser + CosAngle;
            Mtx.wy = rotationAxis[1] * rotationAxis[2] * Verser - rotationAxis[0] * SinAngle;
            Mtx.py = 0.0;

            Mtx.uz = rotationAxis[0] * rotationAxis[2] * Verser - rotationAxis[1] * SinAngle;
            Mtx.vz = rotationAxis[1] * rotationAxis[2] * Verser + rotationAxis[0] * SinAngle;
            Mtx.wz = rotationAxis[2] * rotationAxis[2] * Verser + CosAngle;
            Mtx.pz = 0.0;

            return Mtx;
        }


        // Transformation math methods

        // Compares the frames for translation and orientation equality within thresholds.
        public bool Equals(rTMatrix Mtx2)
        {
            // All twelve elements are compared with the same absolute tolerance c_Epsilon, about
            // 1e-5, and the first difference beyond it ends the check; translations and rotation
            // elements share that tolerance.
            if (Math.Abs(this.px - Mtx2.px) > c_Epsilon)
                return false;
            if (Math.Abs(this.py - Mtx2.py) > c_Epsilon)
                return false;
            if (Math.Abs(this.pz - Mtx2.pz) > c_Epsilon)
                return false;

            if (Math.Abs(this.ux - Mtx2.ux) > c_Epsilon)
                return false;
            if (Math.Abs(this.uy - Mtx2.uy) > c_Epsilon)
                return false;
            if (Math.Abs(this.uz - Mtx2.uz) > c_Epsilon)
                return false;
            if (Math.Abs(this.vx - Mtx2.vx) > c_Epsilon)
                return false;
            if (Math.Abs(this.vy - Mtx2.vy) > c_Epsilon)
                return false;
            if (Math.Abs(this.vz - Mtx2.vz) > c_Epsilon)
                return false;
            if (Math.Abs(this.wx - Mtx2.wx) > c_Epsilon)
                return false;
            if (Math.Abs(this.wy - Mtx2.wy) > c_Epsilon)
                return false;
            if (Math.Abs(this.wz - Mtx2.wz) > c_Epsilon)
                return false;

            return true;
        }

        // Compares the frames for translation and orientation equality within thresholds.
        public bool Equals(rTMatrix Mtx2, double AngleEps, double DistEps)
        {
            // Translations are checked against DistEps and the nine rotation elements against
            // AngleEps; those elements are direction cosines between −1 and 1, so AngleEps is
            // compared with them and not with an angle in degrees.
            if (Math.Abs(this.px - Mtx2.px) > DistEps)
                return false;
            if (Math.Abs(this.py - Mtx2.py) > DistEps)
                return false;
            if (Math.Abs(this.pz - Mtx2.pz) > DistEps)
                return false;

            if (Math.Abs(this.ux - Mtx2.ux) > AngleEps)
                return false;
            if (Math.Abs(this.uy - Mtx2.uy) > AngleEps)
                return false;
            if (Math.Abs(this.uz - Mtx2.uz) > AngleEps)
                return false;
            if (Math.Abs(this.vx - Mtx2.vx) > AngleEps)
                return false;
            if (Math.Abs(this.vy - Mtx2.vy) > AngleEps)
                return false;
            if (Math.Abs(this.vz - Mtx2.vz) > AngleEps)
                return false;
            if (Math.Abs(this.wx - Mtx2.wx) > AngleEps)
                return false;
            if (Math.Abs(this.wy - Mtx2.wy) > AngleEps)
                return false;
            if (Math.Abs(this.wz - Mtx2.wz) > AngleEps)
                return false;

            return true;
        }


        /// <summary>
        /// Special vector operations like normalize, cross product etc.
        /// </summary>
        /// <param name="vector"></param>
        public static void NormalizeVector(ref double[] vector)
        {
            // Works in place on the first three elements. A length below c_Epsilon replaces the
            // vector with (0, 0, 1) instead of dividing by it. Example: (3, 0, 4) has length 5 and
            // becomes (0.6, 0, 0.8).
            double tmpsum = Math.Sqrt(vector[0] * vector[0] + vector[1] * vector[1] + vector[2] * vector[2]);

            if (Math.Abs(tmpsum) < c_Epsilon)
            {
                // no/little motion
                vector[0] = 0;
                vector[1] = 0.0;
                vector[2] = 1.0;
                return;
            }

            vector[0] = vector[0] / tmpsum;
            vector[1] = vector[1] / tmpsum;
            vector[2] = vector[2] / tmpsum;
        }

        /// <summary>
        /// Order matters: (1, 0, 0) × (0, 1, 0) = (0, 0, 1), while the swapped order gives (0, 0,
        /// −1).
        /// </summary>
        public static double[] CrossVector(double[] vector1, double[] vector2)
        {
            double[] a = new double[3] {0, 0, 0};
            a[0] = vector1[1] * vector2[2] - vector1[2] * vector2[1];
            a[1] = vector1[2] * vector2[0] - vector1[0] * vector2[2];
            a[2] = vector1[0] * vector2[1] - vector1[1] * vector2[0];

            return a;
        }

        /// <summary>
        /// For unit vectors this is the cosine of the angle between them.
        /// </summary>
        public static double DotVector(double[] vector1, double[] vector2)
        {
            return vector1[0] * vector2[0] + 
                vector1[1] * vector2[1] + 
                vector1[2] * vector2[2];
        }

        /// <summary>
        /// Scales vector2 by value1 into a new array; vector2 is left unchanged.
        /// </summary>
        public static double[] ScalarVector(double value1, double[] vector2)
        {
            double[] a = new double[3] { 0, 0, 0 };

            a[0] = value1 * vector2[0];
            a[1] = value1 * vector2[1];
            a[2] = value1 * vector2[2];

            return a;
        }

        /// <summary>
        /// Euclidean length; (3, 0, 4) gives 5.
        /// </summary>
        public static double LengthVector(double[] vector1)
        {
            return Math.Sqrt( vector1[0] * vector1[0] +
                              vector1[1] * vector1[1] +
                              vector1[2] * vector1[2] );
        }

        /// <summary>
        /// Element-wise sum into a new array; the inputs are not changed.
        /// </summary>
        public static double[] SumVector(double[] vector1, double[] vector2)
        {
            double[] a = new double[3] { 0, 0, 0 };

            a[0] = vector1[0] + vector2[0];
            a[1] = vector1[1] + vector2[1];
            a[2] = vector1[2] + vector2[2];

            return a;
        }
    }
}
