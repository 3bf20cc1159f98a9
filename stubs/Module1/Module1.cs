// Stand-in for Module1, the acquisition board's native module that AcqControlWrapper calls (the
// board is a device that is not at hand). It behaves as a free-running board: the first data or
// status call after a close starts an acquisition, which digitises PointsPerMs points per
// millisecond into two streams (excitation and response, little-endian 16-bit points) until it is
// stopped or BufferPoints points are held. The excitation is a square pulse train at the output's
// full scale, the response a sawtooth over the input's counts. Status codes: 0 = OK, -1 = input
// range not supported.
using System;
using System.Diagnostics;

namespace AcqControlCLR
{
    internal static unsafe class Module1
    {
        private const int PointsPerMs = 200;
        private const int BufferPoints = 1 << 24;
        private const int InputBits = 16;
        private const int OutputBits = 12;
        private const int ExcitationChannels = 3;
        private const int PulsePoints = 1000;

        private static readonly object Sync = new object();
        private static double _inputRangeV = 10;
        private static Stopwatch _clock;
        private static long _stoppedAt = -1;

        // Points digitised so far; the first call after a close starts the acquisition.
        private static long Acquired()
        {
            lock (Sync)
            {
                _clock ??= Stopwatch.StartNew();
                var ms = _stoppedAt >= 0 ? _stoppedAt : _clock.ElapsedMilliseconds;
                return Math.Min(BufferPoints, ms * PointsPerMs);
            }
        }

        private static bool Running() => Acquired() < BufferPoints && _stoppedAt < 0;

        private static int Copy(byte* buf, int startPos, int bufLength, int* bytesWritten, Func<long, int> point)
        {
            var end = Math.Min(Acquired() * 2, (long)startPos + bufLength);
            var n = 0;
            for (long b = startPos; b < end; b++, n++)
            {
                var value = point(b / 2);
                buf[n] = (byte)(b % 2 == 0 ? value & 0xFF : value >> 8);
            }
            *bytesWritten = n;
            return 0;
        }

        // Set input range (V); the board offers 0.2, 1, 5 and 10 V.
        public static int vo(double v)
        {
            if (v != 0.2 && v != 1 && v != 5 && v != 10)
                return -1;
            _inputRangeV = v;
            return 0;
        }

        // Get input range (V).
        public static double vn() => _inputRangeV;

        // Bytes per sample.
        public static int vm(int* size)
        {
            *size = 2;
            return 0;
        }

        // Input and output bits per sample.
        public static int vl() => InputBits;

        public static int vk() => OutputBits;

        // Close the acquisition context: the same as closing the acquisition here.
        public static int vi() => vh();

        // Close the acquisition: the next call starts a new one.
        public static int vh()
        {
            lock (Sync)
            {
                _clock = null;
                _stoppedAt = -1;
            }
            return 0;
        }

        // Stop digitising; what was acquired stays readable.
        public static int vg()
        {
            lock (Sync)
            {
                _clock ??= Stopwatch.StartNew();
                if (_stoppedAt < 0)
                    _stoppedAt = _clock.ElapsedMilliseconds;
            }
            return 0;
        }

        // Response bytes from byte position startPos on.
        public static int vf(byte* buf, int startPos, int bufLength, int* bytesWritten) =>
            Copy(buf, startPos, bufLength, bytesWritten, i => (int)(i * 64 % (1 << InputBits)));

        // Excitation bytes from byte position startPos on.
        public static int ve(byte* buf, int startPos, int bufLength, int* bytesWritten) =>
            Copy(buf, startPos, bufLength, bytesWritten, i => i / PulsePoints % 2 == 1 ? (1 << OutputBits) - 1 : 0);

        // Response acquisition running.
        public static bool vd() => Running();

        // Samples acquired.
        public static int vb() => (int)Acquired();

        // Excitation acquisition running.
        public static bool va() => Running();

        // Shut the board down.
        public static int uz()
        {
            _inputRangeV = 10;
            return vh();
        }

        public static int ux() => ExcitationChannels;
    }
}
