/*
 * Computes a running mean over an odd-sized window sliding along a sequence, using three
 * enumerators over the same input. Shift grows the window two values at a time until it holds n,
 * then slides it, then shrinks it from the trailing side once the input ends.
 */
using System;
using System.Collections.Generic;

namespace Melletor.Common.Tools
{
    internal class LowPassFilter
    {
        double _running;
        int _count;
        int _n;

        IEnumerator<double> _head;
        IEnumerator<double> _tail;
        IEnumerator<double> _current;

        public LowPassFilter(Int32 n, IEnumerable<double> ieVoltage)
        {
            if (n <= 0) return;
            // An odd width keeps the window centred; n=4 becomes 5.
            if (n % 2 == 0) ++n;

            _head = ieVoltage.GetEnumerator();
            _tail = ieVoltage.GetEnumerator();
            _current = ieVoltage.GetEnumerator();
            _running = 0;
            _count = 0;
            _n = n;
        }

        public void Shift()
        {
            if (!_head.MoveNext())
            {
                if (!_tail.MoveNext()) throw new InvalidOperationException("Cannot move to next element");
                _count -= 1;
                if ((_count % 2) == 0)
                {
                    // Undoes the incremental mean: old mean times old count, minus the dropped
                    // value, divided by the new count.
                    _running = (_running * (_count + 1) - _tail.Current) / _count;
                    Shift();
                }
                else
                {
                    _running = (_running * (_count + 1) - _tail.Current) / _count;
                }
                return;
            }
            var v = _head.Current;
            if (_count < _n)
            {
                _count += 1;
                if ((_count % 2) == 0)
                {
                    _running = (_running * (_count - 1) + v) / _count;
                    // An even count adds one more value, so each call leaves an odd window; with
                    // n=3 the second Shift averages three values.
                    Shift();
                }
                else
                {
                    _running = (_running * (_count - 1) + v) / _count;
                }
            }
            else
            {
                _tail.MoveNext();
                var v_ = _tail.Current;
                // Once full, adding the entering value and removing the leaving one updates the
                // mean without resumming.
                _running += ((v - v_) / _n);
            }
        }

        public double Average
        {
            get
            {
                _current.MoveNext();
                return _running;
            }
        }
    }
}
