/*
 * Holds a point made of base and tool numbers, an external TCP flag, an rE6Pos pose, S and T
 * values and six axis values A1 to A6. Enumerating the point yields only the axis values A1 to A6,
 * in order, through rRSLPointEnum. The enumerator stores the struct, which the language copies on
 * assignment, so changes made to the point after GetEnumerator is called do not show in the
 * enumeration.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace NordaVio.Applications.Types
{
    /// <summary>
    /// Value type; GetEnumerator passes a copy of this point to the enumerator.
    /// </summary>
    public struct rRSLPoint : IEnumerable<Double>
    {
        public int BaseNo;
        public int ToolNo;
        public Boolean ExternalTCP;
        public rE6Pos e6pos;//X, Y, Z, A, B, C, E1..E6 extax;
        public int S;
        public int T;
        public double A1;
        public double A2;
        public double A3;
        public double A4;
        public double A5;
        public double A6;

        /// <summary>
        /// Returns a new enumerator on every call, so each foreach starts from A1.
        /// </summary>
        public IEnumerator<double> GetEnumerator()
        {
            return new rRSLPointEnum(this);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public class rRSLPointEnum : IEnumerator<Double>
    {
        /// <summary>
        /// Snapshot of the point taken when the enumerator was created.
        /// </summary>
        readonly rRSLPoint _point;

        /// <summary>
        /// -1 means before the first value. MoveNext must run before Current is read, and Reset
        /// sets the index back here.
        /// </summary>
        int _current = -1;
        public rRSLPointEnum(rRSLPoint point)
        {
            _point = point;
        }

        public bool MoveNext()
        {
            _current++;
            // Exactly six steps, one for each of A1 to A6. After that, MoveNext returns false on
            // every call.
            if (_current < 6)
                return true;
            else
                return false;
        }

        public void Reset()
        {
            _current = -1;
        }

        public double Current
        {
            get
            {
                switch (_current)
                {
                    case 0: return _point.A1;
                    case 1: return _point.A2;
                    case 2: return _point.A3;
                    case 3: return _point.A4;
                    case 4: return _point.A5;
                    case 5: return _point.A6;
                    // Reading Current before MoveNext or after the last value throws.
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        object System.Collections.IEnumerator.Current
        {
            get { return this.Current; }
        }

        public void Dispose()
        {

        }
    }

}
