using System.Collections;
using System.Collections.Generic;

namespace NordaVio.Applications.Types
{
    /// <summary>
    /// Position with translation, rotation and external axes
    /// </summary>
    public struct rE6Pos : IEnumerable<double>
    {
        /// <summary>
        /// Translation
        /// </summary>
        public double x;
        public double y;
        public double z;
        /// <summary>
        /// Rotation
        /// </summary>
        public double a;
        public double b;
        public double c;
        /// <summary>
        /// External axis
        /// </summary>
        public double E1;
        public double E2;
        public double E3;
        public double E4;
        public double E5;
        public double E6;


        /// <summary>
        /// Gets the position (X, Y, Z, A, B, C)
        /// </summary>
        /// <returns></returns>
        public double[] GetPos()
        {
            double[] pos = new double[6] { 0, 0, 0, 0, 0, 0 };
            pos[0] = this.x;
            pos[1] = this.y;
            pos[2] = this.z;
            pos[3] = this.a;
            pos[4] = this.b;
            pos[5] = this.c;
            return pos;
        }

        /// <summary>
        /// Sets the position (X, Y, Z, A, B, C)
        /// </summary>
        /// <param name="pos"></param>
        public void SetPos(double[] pos)
        {
            this.x = pos[0];
            this.y = pos[1];
            this.z = pos[2];
            this.a = pos[3];
            this.b = pos[4];
            this.c = pos[5];
        }


        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public IEnumerator<double> GetEnumerator()
        {
            return new rE6PosEnum(this);
        }


        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
