using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AcqControlCLR;
using Melletor.Common;
using Melletor.Common.Domain;

namespace DataAcquisitionLibrary
{
    /// <summary>
    /// Acquires one protocol from the board (through AcqControlWrapper) or, in demo mode, from
    /// signals it makes itself. Read hands out the bytes that arrived since the last read: one
    /// little-endian 16-bit point per sample for the excitation, and one per channel per sample,
    /// in protocol.Channels order, for the response. After NumberOfSamplesInAllSweeps samples (or
    /// when the board stops early) the matching finished flag is set.
    /// </summary>
    public class AcquisitionDevice
    {
        public const int SizeOfSignalPoint = 2;

        // Demo points are 16-bit at both ends.
        private const int DemoBits = 16;
        private const int DemoExcitationChannels = 3;

        public static bool IsDemoMode { get; set; }

        public static bool BoardInitialized { get; set; }

        /// <summary>
        /// Names of the board's excitation channels, in board order.
        /// </summary>
        public static IList<string> ExcitationChannels
        {
            get
            {
                int count;
                if (IsDemoMode)
                {
                    count = DemoExcitationChannels;
                }
                else
                {
                    using var board = new AcqControlWrapper();
                    count = board.GetNumberOfExcitationChannels();
                }
                return Enumerable.Range(1, count).Select(i => $"Excitation {i}").ToList();
            }
        }

        private readonly AcquisitionProtocol _protocol;
        private readonly int _readTimeMs;
        private readonly bool _isDemo;
        private AcqControlWrapper _board;
        private Stopwatch _clock;
        private int _excitationPointsRead;
        private int _responsePointsRead;

        public bool IsExcitationAcquisitionFinished { get; private set; }

        public bool IsResponseAcquisitionFinished { get; private set; }

        /// <summary>
        /// The last nonzero status the board returned, 0 while there is none.
        /// </summary>
        public int ErrorCode { get; private set; }

        /// <summary>
        /// An instance for the calls that need no protocol (error texts, log path, shutdown).
        /// </summary>
        public AcquisitionDevice(bool isDemo)
        {
            _isDemo = isDemo || IsDemoMode;
        }

        /// <summary>
        /// readTimeMs is the caller's polling period; one read hands out at most
        /// DataAcqReadTimeFactor periods of data, the rest follows on the next reads.
        /// </summary>
        public AcquisitionDevice(AcquisitionProtocol protocol, int readTimeMs)
        {
            _protocol = protocol;
            _readTimeMs = readTimeMs;
            _isDemo = protocol.IsDemo;
        }

        private AcqControlWrapper Board => _board ??= new AcqControlWrapper();

        public int Open()
        {
            Log($"Open: {(_isDemo ? "demo" : "board")}, {_protocol.NumberOfSweeps} sweeps of {_protocol.SweepDurationMs} ms at {_protocol.SamplingRate} Hz, channels {string.Join(",", _protocol.Channels)}, input range {_protocol.InputRange} V");
            _clock = Stopwatch.StartNew();
            if (_isDemo)
                return Constants.ACQ_OK;

            ErrorCode = Board.SetInputRangeV(_protocol.InputRange);
            if (ErrorCode != Constants.ACQ_OK)
                Log($"Setting the input range failed: {ErrorCode}");
            return ErrorCode;
        }

        public void Close()
        {
            if (!_isDemo)
            {
                Board.StopAcq();
                Board.CloseAcquisition();
                _board.Dispose();
                _board = null;
            }
            Log($"Close: {_excitationPointsRead} excitation and {_responsePointsRead} response points read, error code {ErrorCode}");
        }

        public int Shutdown()
        {
            return _isDemo ? Constants.ACQ_OK : Board.Shutdown();
        }

        /// <summary>
        /// Full-scale input count, 2^bits - 1.
        /// </summary>
        public int GetInputMaxValue()
        {
            return (1 << (_isDemo ? DemoBits : Board.GetInputBitsPerSample())) - 1;
        }

        /// <summary>
        /// Full-scale output (excitation) count, 2^bits - 1.
        /// </summary>
        public int GetOutputMaxValue()
        {
            return (1 << (_isDemo ? DemoBits : Board.GetOutputBitsPerSample())) - 1;
        }

        /// <summary>
        /// The bytes of the given stream that arrived since the last consuming read, or null when
        /// there are none. With consume false the same bytes are handed out again next time.
        /// </summary>
        public byte[] Read(DataType dataType, bool consume)
        {
            var excitation = dataType == DataType.Excitation;
            if (excitation ? IsExcitationAcquisitionFinished : IsResponseAcquisitionFinished)
                return null;

            var pointsPerSample = excitation ? 1 : _protocol.Channels.Length;
            var total = _protocol.NumberOfSamplesInAllSweeps * pointsPerSample;
            var read = excitation ? _excitationPointsRead : _responsePointsRead;
            // At most DataAcqReadTimeFactor read periods of data in one read.
            var limit = (int)Math.Max(1, (long)_readTimeMs * _protocol.SamplingRate / 1000 * Constants.DataAcqReadTimeFactor * pointsPerSample);
            var length = Math.Min(total - read, limit);

            byte[] data;
            var ended = false;
            if (_isDemo)
            {
                var due = (int)Math.Min(_protocol.NumberOfSamplesInAllSweeps, _clock.Elapsed.TotalMilliseconds * _protocol.SamplingRate / 1000) * pointsPerSample;
                data = MakeDemoData(excitation, read, Math.Min(length, due - read));
            }
            else
            {
                data = ReadBoard(excitation, read, length, out ended);
            }

            var count = data == null ? 0 : data.Length / SizeOfSignalPoint;
            if (consume)
            {
                if (excitation)
                {
                    _excitationPointsRead += count;
                    IsExcitationAcquisitionFinished = ended || _excitationPointsRead == total;
                }
                else
                {
                    _responsePointsRead += count;
                    IsResponseAcquisitionFinished = ended || _responsePointsRead == total;
                }
            }
            return data;
        }

        /// <summary>
        /// Reads up to length points from the board from point position on; ended tells that the
        /// board has stopped (or failed) and nothing more will come.
        /// </summary>
        private unsafe byte[] ReadBoard(bool excitation, int position, int length, out bool ended)
        {
            var running = excitation ? Board.IsExcAcqRunning() : Board.IsAcqRunning();
            var buffer = new byte[length * SizeOfSignalPoint];
            int written = 0;
            int ret;
            fixed (byte* buf = buffer)
            {
                ret = excitation
                    ? Board.GetExcData(buf, position * SizeOfSignalPoint, buffer.Length, &written)
                    : Board.GetAcqData(buf, position * SizeOfSignalPoint, buffer.Length, &written);
            }

            if (ret != Constants.ACQ_OK)
            {
                ErrorCode = ret;
                Log($"Reading the {(excitation ? "excitation" : "response")} failed: {ret}");
                ended = true;
                return null;
            }
            ended = written == 0 && !running;
            return written == 0 ? null : buffer.Take(written).ToArray();
        }

        /// <summary>
        /// Demo signals. Excitation: the protocol's pulses (the first pulse lengthened and the
        /// second delayed by SecondPulseDOffset per sweep when ExtendFirstPulse is set) on a 5 V
        /// full scale. Response: per channel, a baseline at a fifth of the input range and a
        /// transient after each pulse onset whose size falls with the channel's place.
        /// </summary>
        private byte[] MakeDemoData(bool excitation, int position, int length)
        {
            if (length <= 0)
                return null;

            var max = (1 << DemoBits) - 1;
            var samplesInSweep = (int)(_protocol.SweepDurationMs / _protocol.SamplingPeriodMs);
            var channels = _protocol.Channels.Length;
            var data = new byte[length * SizeOfSignalPoint];
            for (var i = 0; i < length; i++)
            {
                var point = position + i;
                var sample = excitation ? point : point / channels;
                var sweep = sample / samplesInSweep;
                var t = sample % samplesInSweep * _protocol.SamplingPeriodMs;
                var shift = _protocol.ExtendFirstPulse ? sweep * _protocol.SecondPulseDOffset : 0;
                var first = _protocol.FirstPulseStart;
                var second = _protocol.SecondPulseStart + shift;

                double value;
                if (excitation)
                {
                    value = 0;
                    if (t >= first && t < first + _protocol.PulseDuration1[sweep] + shift)
                        value = _protocol.PulseAmplitude1[sweep];
                    else if (_protocol.SecondPulseEnabled && t >= second && t < second + _protocol.PulseDuration2[sweep])
                        value = _protocol.PulseAmplitude2[sweep];
                    value = value / Constants.OutRangeV * max;
                }
                else
                {
                    var range = _protocol.InputRange;
                    value = range / 5 + Transient(range / 2 / (1 + point % channels), t - first);
                    if (_protocol.SecondPulseEnabled)
                        value += Transient(range / 2 / (1 + point % channels), t - second);
                    value = Math.Min(value, range) / range * max;
                }

                var raw = (ushort)Math.Round(Math.Clamp(value, 0, max));
                data[SizeOfSignalPoint * i] = (byte)(raw & 0xFF);
                data[SizeOfSignalPoint * i + 1] = (byte)(raw >> 8);
            }
            return data;
        }

        // The response to a pulse onset sinceOnset ms ago (none before it): a rise over ~2 ms and
        // a decay over ~20 ms.
        private static double Transient(double size, double sinceOnset)
        {
            return sinceOnset < 0 ? 0 : size * (1 - Math.Exp(-sinceOnset / 2)) * Math.Exp(-sinceOnset / 20);
        }

        /// <summary>
        /// Text for a board status or for the app's result codes 1 (cancelled), 2 (incomplete)
        /// and 3 (stage repositioning failed).
        /// </summary>
        public string GetErrorMessage(int errorCode)
        {
            switch (errorCode)
            {
                case 1:
                    return "The acquisition was cancelled by the user.";
                case 2:
                    return "The acquisition is incomplete: fewer samples arrived than the protocol expects.";
                case 3:
                    return "The plate stage could not be repositioned.";
                default:
                    return $"The acquisition device reported error {errorCode}. See the device log: {GetAcqLogPath()}";
            }
        }

        public string GetAcqLogPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melletor", "Acquisition.log");
        }

        private void Log(string message)
        {
            var path = GetAcqLogPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
    }
}
