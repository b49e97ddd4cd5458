using Caliburn.Micro;
using NordaVio.Applications.Helpers;
using System;
using VisualComponents.Create3D;
using Matrix = VisualComponents.Create3D.Matrix;

namespace NordaVio.Applications.Types
{
    /// <summary>
    /// This Type is synonum to Krc::Frame
    /// </summary>
    public class rFrame : PropertyChangedBase
    {

        #region members

        private double m_X;
        private double m_Y;
        private double m_Z;
        private double m_A;
        private double m_B;
        private double m_C;

        #endregion

        #region properties

        /// <summary>
        /// X position [mm]
        /// </summary>
        public double X
        {
            get { return m_X; }
            set
            {
                m_X = value;
                NotifyOfPropertyChange(() => X);
            }
        }

        /// <summary>
        /// Y position [mm]
        /// </summary>
        public double Y
        {
            get { return m_Y; }
            set
            {
                m_Y = value;
                NotifyOfPropertyChange(() => Y);
            }
        }

        /// <summary>
        /// Z position [mm]
        /// </summary>
        public double Z
        {
            get { return m_Z; }
            set
            {
                m_Z = value;
                NotifyOfPropertyChange(() => Z);
            }
        }

        /// <summary>
        /// Angle A [degree]
        /// </summary>
        public double A
        {
            get { return m_A; }
            set
            {
                m_A = value;
                NotifyOfPropertyChange(() => A);
            }
        }

        /// <summary>
        /// Angle B [degree]
        /// </summary>
        public double B
        {
            get { return m_B; }
            set
            {
                m_B = value;
                NotifyOfPropertyChange(() => B);
            }
        }

        /// <summary>
        /// Angle C [degree]
        /// </summary>
        public double C
        {
            get { return m_C; }
            set
            {
                m_C = value;
                NotifyOfPropertyChange(() => C);
            }
        }
        #endregion

        #region constructors

        /// <summary>
        /// Constructotr default
        /// </summary>
        public rFrame()
        {
            this.X = 0.0;
            this.Y = 0.0;
            this.Z = 0.0;
            this.A = 0.0;
            this.B = 0.0;
            this.C = 0.0;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="original"></param>
        public rFrame(rFrame original)
        {

            this.X = original.X;
            this.Y = original.Y;
            this.Z = original.Z;
            this.A = original.A;
            this.B = original.B;
            this.C = original.C;
        }


        /// <summary>
        /// construtor from raw data
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        public rFrame(double x, double y, double z, double a, double b, double c)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.A = a;
            this.B = b;
            this.C = c;

        }

        /// <summary>
        /// construtor from double[6] 
        /// </summary>
        /// <param name="pos"></param>
        public rFrame(double[] pos)
        {
            this.X = pos[0];
            this.Y = pos[1];
            this.Z = pos[2];
            this.A = pos[3];
            this.B = pos[4];
            this.C = pos[5];

        }


        /// <summary>
        /// construtor from E6 Pos Krc datatype  extended with extax 
        /// </summary>
        /// <param name="e6Pos"></param>
        public rFrame(rE6Pos e6Pos)
        {
            this.X = e6Pos.x;
            this.Y = e6Pos.y;
            this.Z = e6Pos.z;
            this.A = e6Pos.a;
            this.B = e6Pos.b;
            this.C = e6Pos.c;

        }

        #endregion

        #region methods



        /// <summary>
        /// GetPos to return pos[6]
        /// </summary>
        /// <returns></returns>
        public double[] GetPos()
        {
            double[] pos = new double[6];

            pos[0] = this.X;
            pos[1] = this.Y;
            pos[2] = this.Z;
            pos[3] = this.A;
            pos[4] = this.B;
            pos[5] = this.C;
            return pos;
        }

        /// <summary>
        /// GetMatrix from X,Y,Z,A,B,C
        /// </summary>
        /// <returns></returns>
        public Matrix GetMatrix()
        {
            rTMatrix tmp = new rTMatrix(this);
            Matrix vcM = new Matrix(tmp.ux, tmp.uy, tmp.uz, 0,
                                    tmp.vx, tmp.vy, tmp.vz, 0,
                                    tmp.wx, tmp.wy, tmp.wz, 0,
                                    tmp.px, tmp.py, tmp.pz, 1);

            return vcM;
        }


        /// <summary>
        /// Fill this Frame from a given Matrix.
        /// </summary>
        /// <param name="M"></param>
        public void SetMatrix(Matrix M)
        {
            double[] pos = M.GetArray();
            m_X = pos[0];
            m_Y = pos[1];
            m_Z = pos[2];
            m_A = pos[3];
            m_B = pos[4];
            m_C = pos[5];
        }



        #endregion

    }
}
