/*
 * Lets code time sections by name, using stopwatches kept in a shared thread-safe dictionary.
 * Repeated start and stop calls add up time until the elapsed text is read, and reading it resets
 * that watch.
 */
using System.Diagnostics;
using System.Collections.Concurrent;



namespace Melletor.Common
{
	public static class ExecTimeProfiler
	{
		public static ConcurrentDictionary<string, Stopwatch> watches = new ConcurrentDictionary<string, Stopwatch>();

		public static void StartWatch(string method)
		{
			Stopwatch s = null;

			if (!watches.TryGetValue(method, out s))
			{
				s = Stopwatch.StartNew();
				watches.TryAdd(method, s);
			}
			else
			{
				s.Start();
			}
		}

		public static void StopWatch(string method)
		{
			// Throws KeyNotFoundException for a name that was never started.
			watches[method].Stop();
		}

		public static string GetTimeElapsed(string method)
		{
			string t = "";

			Stopwatch w = null;
			if (watches.TryGetValue(method, out w))
			{
				t = method + " (ms) " + w.ElapsedMilliseconds;
				w.Reset();
			}

			return t;
		}
	}
}
