/*
 * Keeps a running sum over the last windowSize values, so each average costs constant time.
 */
using System;
using System.Collections.Generic;

namespace Melletor.Common.Tools
{
	public class SimpleMovingAverage
	{
		private readonly Queue<double> _window;
		private readonly int _windowSize;
		private double _sum;

		public SimpleMovingAverage(int windowSize)
		{
			if (windowSize <= 0)
			{
				throw new ArgumentException("Window size must be greater than 0.", "windowSize");
			}

			_windowSize = windowSize;
			_window = new Queue<double>(windowSize);
			_sum = 0.0;
		}

		/// <summary>
		/// Until the window fills, the mean covers fewer values: with size 3, the inputs 3, 6, 9,
		/// 12 return 3, 4.5, 6, 9.
		/// </summary>
		public double AddValue(double value)
		{
			_window.Enqueue(value);
			_sum += value;
			if (_window.Count > _windowSize)
			{
				_sum -= _window.Dequeue();
			}
			return _sum / _window.Count;
		}
	}
}
