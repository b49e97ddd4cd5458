using System;

namespace NordaVio.Applications.Types
{
    public struct rAxisPos
    {
        #region Robot axis values

        /// <summary>
        /// Robot axis A1 value [deg]
        /// </summary>
        public Double A1;

        /// <summary>
        /// Robot axis A2 value [deg]
        /// </summary>
        public Double A2;

        /// <summary>
        /// Robot axis A3 value [deg]
        /// </summary>
        public Double A3; 

        /// <summary>
        /// Robot axis A4 value [deg]
        /// </summary>
        public Double A4;

        /// <summary>
        /// Robot axis A5 value [deg]
        /// </summary>
        public Double A5; 

        /// <summary>
        /// Robot axis A6 value [deg]
        /// </summary>
        public Double A6; 

        #endregion

        #region Robot external axis values

        /// <summary>
        /// Robot external axis E1 value [deg]
        /// </summary>
        public Double E1;

        /// <summary>
        /// Robot external axis E2 value [deg]
        /// </summary>
        public Double E2;

        /// <summary>
        /// Robot external axis E3 value [deg]
        /// </summary>
        public Double E3;

        /// <summary>
        /// Robot external axis E4 value [deg]
        /// </summary>
        public Double E4;

        /// <summary>
        /// Robot external axis E5 value [deg]
        /// </summary>
        public Double E5;

        /// <summary>
        /// Robot external axis E6 value [deg]
        /// </summary>
        public Double E6;

        #endregion

        #region constructors

        public rAxisPos(Double[] axisValues)
        {
            this.A1 = axisValues[0];
            this.A2 = axisValues[1];
            this.A3 = axisValues[2];
            this.A4 = axisValues[3];
            this.A5 = axisValues[4];
            this.A6 = axisValues[5];
            this.E1 = axisValues[6];
            this.E2 = axisValues[7];
            this.E3 = axisValues[8];
            this.E4 = axisValues[9];
            this.E5 = axisValues[10];
            this.E6 = axisValues[11];
        }

        #endregion

        #region methods

        public Double[] getAxisValues()
        {
            Double[] values = new Double[12];

            values[0] = this.A1;
            values[1] = this.A2;
            values[2] = this.A3;
            values[3] = this.A4;
            values[4] = this.A5;
            values[5] = this.A6;
            values[6] = this.E1;
            values[7] = this.E2;
            values[8] = this.E3;
            values[9] = this.E4;
            values[10] = this.E5;
            values[11] = this.E6;

            return values;
        }

        public Boolean EqualsAlmost(rAxisPos p2)
        {
            double almostValue = 0.001;
            return   Math.Abs(this.A1 - p2.A1) < almostValue &&
                     Math.Abs(this.A2 - p2.A2) < almostValue &&
                     Math.Abs(this.A3 - p2.A3) < almostValue &&
                     Math.Abs(this.A4 - p2.A4) < almostValue &&
                     Math.Abs(this.A5 - p2.A5) < almostValue &&
                     Math.Abs(this.A6 - p2.A6) < almostValue &&
                     Math.Abs(this.E1 - p2.E1) < almostValue &&
                     Math.Abs(this.E2 - p2.E2) < almostValue &&
                     Math.Abs(this.E3 - p2.E3) < almostValue &&
                     Math.Abs(this.E4 - p2.E4) < almostValue &&
                     Math.Abs(this.E5 - p2.E5) < almostValue &&
                     Math.Abs(this.E6 - p2.E6) < almostValue;

        }

        #endregion
    }
}
