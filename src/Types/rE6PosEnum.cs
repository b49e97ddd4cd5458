/*
 * Enumerates the six external axis values E1 to E6 of an rE6Pos, in that order. It starts before
 * the first element, so MoveNext must be called before Current is read. Reading Current outside
 * the range 0 to 5 throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using VisualComponents.Create3D;

namespace NordaVio.Applications.Types
{
    public class rE6PosEnum : IEnumerator<double>
    {
        readonly rE6Pos _pos;

        /// <summary>
        /// -1 means the enumerator is positioned before the first value; Reset returns it here.
        /// </summary>
        int _current = -1;
        public rE6PosEnum(rE6Pos point)
        {
            _pos = point;
        }

        public bool MoveNext()
        {
            // The index keeps increasing after the end, so every later call also returns false and
            // Current throws.
            _current++;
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
                    case 0: return _pos.E1;
                    case 1: return _pos.E2;
                    case 2: return _pos.E3;
                    case 3: return _pos.E4;
                    case 4: return _pos.E5;
                    case 5: return _pos.E6;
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
