/*
 * Exercises AcquisitionDevice in demo mode and against the board by polling both data streams
 * until they finish, then checking point counts, decoded volts and error codes. It also drives
 * TemperatureController over pseudo-terminals that socat creates. The acquisition tests share
 * Protocol for the settings and Acquire for the reading loop; each test opens the device before
 * Acquire and closes it after.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DataAcquisitionLibrary;
using Melletor.Common.Domain;
using Xunit;

namespace Melletor.Tests
{
    public class AcquisitionTests
    {
        // 2 sweeps of 10 ms at 10 kHz (200 samples); first pulse 2-5 ms at 5 V.
        private static AcquisitionProtocol Protocol(bool demo, int[] channels, double inputRange) =>
            new AcquisitionProtocol(2, 10, 10000, inputRange, 0, false, channels, demo, false, 2, 3, 5, false, 0, 0, 0, 0,
                100, 100, 100, 0, 1, 2, 2, false, true, true, channels.Length, "0", "", "", 0);

        // Reads the way the app does until both streams are finished; returns the points.
        private static (List<ushort> exc, List<ushort> resp) Acquire(AcquisitionDevice device)
        {
            var exc = new List<ushort>();
            var resp = new List<ushort>();
            var watch = Stopwatch.StartNew();
            // Polls every 2 ms until both finished flags are set. The 5 s check at the top of each
            // pass makes a stuck device fail the test instead of hanging it.
            while (!device.IsExcitationAcquisitionFinished || !device.IsResponseAcquisitionFinished)
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "acquisition did not finish");
                Thread.Sleep(2);
                foreach (var (type, list) in new[] { (DataType.Excitation, exc), (DataType.Response, resp) })
                {
                    // Each pass reads both streams. A null result adds nothing; otherwise each
                    // point's first two bytes are taken as one unsigned 16-bit raw value in
                    // machine byte order.
                    var data = device.Read(type, true);
                    for (var i = 0; data != null && i < data.Length; i += AcquisitionDevice.SizeOfSignalPoint)
                        list.Add(BitConverter.ToUInt16(data, i));
                }
            }
            return (exc, resp);
        }

        [Fact]
        public void DemoAcquisitionDeliversEveryPointAndDecodesToVolts()
        {
            var protocol = Protocol(true, new[] { 4, 1, 7 }, 5);
            var device = new AcquisitionDevice(protocol, 10);
            Assert.Equal(0, device.Open());
            // Volts per count: the output's full count is taken as 5 V and the input's as the
            // protocol's range, so a raw value times its quantum gives volts.
            var excQuantV = 5d / device.GetOutputMaxValue();
            var quantV = protocol.InputRange / device.GetInputMaxValue();

            var (exc, resp) = Acquire(device);
            device.Close();

            // The 200 excitation points are one stream of 2 sweeps × 100 samples, whatever the
            // channel count. The 600 responses are those 200 samples for each of the three
            // channels.
            Assert.Equal(200, exc.Count);
            Assert.Equal(600, resp.Count);
            // After Close, with every point already read, Read gives null rather than an empty
            // array.
            Assert.Null(device.Read(DataType.Response, true));
            // Pulse from sample 20 to 49 in each sweep.
            Assert.Equal(0, exc[19] * excQuantV, 3);
            Assert.Equal(5, exc[20] * excQuantV, 3);
            Assert.Equal(5, exc[149] * excQuantV, 3);
            Assert.Equal(0, exc[150] * excQuantV, 3);
            // Baseline at a fifth of the range before the pulse, above it after, on every channel.
            for (var c = 0; c < 3; c++)
            {
                // Response points are interleaved per sample. resp[c] is channel c's first sample,
                // and 3 * 40 + c is its sample 40, 4 ms into the sweep.
                Assert.Equal(1, resp[c] * quantV, 3);
                Assert.True(resp[3 * 40 + c] * quantV > 1.1);
            }
            Assert.Equal(0, device.ErrorCode);
        }

        [Fact]
        public void BoardAcquisitionReadsTheBoardAndCloses()
        {
            var protocol = Protocol(false, new[] { 2, 3 }, 5);
            var device = new AcquisitionDevice(protocol, 10);
            Assert.Equal(0, device.Open());

            var (exc, resp) = Acquire(device);
            device.Close();

            Assert.Equal(200, exc.Count);
            // Two channels give 400 responses for the same 200 samples. Only counts, the error
            // code and the excitation's upper bound are checked here.
            Assert.Equal(400, resp.Count);
            Assert.Equal(0, device.ErrorCode);
            Assert.True(exc.All(v => v <= device.GetOutputMaxValue()));
        }

        [Fact]
        public void ErrorMessagesCoverTheAppCodesAndBoardFailures()
        {
            var device = new AcquisitionDevice(false);
            // Codes 1 to 3 are the application's own, and each message is recognised by one
            // keyword.
            var messages = new[] { 1, 2, 3 }.Select(device.GetErrorMessage).ToList();
            Assert.Contains("cancelled", messages[0]);
            Assert.Contains("incomplete", messages[1]);
            Assert.Contains("repositioned", messages[2]);

            // The board offers no 2 V range: Open fails with the board's code.
            var failing = new AcquisitionDevice(Protocol(false, new[] { 1 }, 2), 10);
            var code = failing.Open();
            failing.Close();
            Assert.NotEqual(0, code);
            Assert.Equal(code, failing.ErrorCode);
            // For a board code, the test checks only that the message names it as "error" followed
            // by the number.
            Assert.Contains($"error {code}", device.GetErrorMessage(code));
        }

        [Fact]
        public void TemperatureControllerTalksToTheControllerOnASerialPort()
        {
            var root = AppContext.BaseDirectory;
            // Climbs from the test binary's folder to the one holding Melletor.sln, because the
            // controller script path is built from there.
            while (!File.Exists(Path.Combine(root, "Melletor.sln")))
                root = Path.GetDirectoryName(root);
            var port = Path.Combine(Path.GetTempPath(), $"melletor-tc-{Guid.NewGuid():N}");
            var script = Path.Combine(root, "stubs", "TemperatureController", "temperature_controller.py");
            // socat creates a pseudo-terminal linked at port, with the script's standard input and
            // output on its other end. TemperatureController then sees an ordinary serial device.
            // This needs socat and python3 on the path.
            using var socat = Process.Start("socat", $"PTY,link={port},raw,echo=0 \"EXEC:python3 {script}\"");
            // A controller that is switched off: nothing answers on this port.
            using var silent = Process.Start("socat", $"PTY,link={port}-off,raw,echo=0 \"EXEC:sleep 30\"");
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // Waits up to 100 × 20 ms = 2 s for both links to appear before any port is
                // opened.
                for (var i = 0; i < 100 && !(File.Exists(port) && File.Exists(port + "-off")); i++)
                    Thread.Sleep(20);
                // Replies and the setpoint keep a decimal point under a decimal-comma culture.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");

                // Expects the controller to start at 22 degrees (compared to one decimal place),
                // with a setpoint of 37 and disabled.
                using var tc = new TemperatureController(port);
                Assert.Equal(22, tc.GetTemperature(), 1);
                Assert.Equal(37, tc.GetTemperatureSetpoint());
                tc.SetTemperatureSetpoint(30.5);
                Assert.Equal(30.5, tc.GetTemperatureSetpoint());
                Assert.False(tc.GetEnable());
                tc.SetEnable(true);
                Assert.True(tc.GetEnable());
                tc.SetEnable(false);
                Assert.False(tc.GetEnable());

                // Every read times out, and each one leaves the port closed for the next.
                using var off = new TemperatureController(port + "-off");
                // The last GetTemperature repeats the first. It checks that a read made after
                // earlier timeouts still ends in a TimeoutException and not some other error.
                foreach (var read in new Action[] { () => off.GetTemperature(), () => off.GetTemperatureSetpoint(), () => off.GetEnable(), () => off.GetTemperature() })
                    Assert.Throws<TimeoutException>(read);
            }
            finally
            {
                // Whatever the outcome, restores the culture, kills both socat processes together
                // with their children, and removes the links.
                CultureInfo.CurrentCulture = culture;
                socat.Kill(true);
                silent.Kill(true);
                File.Delete(port);
                File.Delete(port + "-off");
            }
        }
    }
}
