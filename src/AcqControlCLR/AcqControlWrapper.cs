/*
 * Exposes an acquisition control API as instance methods, each passing its arguments unchanged to
 * a static Module1 member and returning that member's result as is. The class keeps no fields, so
 * every instance reaches the same Module1 members.
 */
using System;

namespace AcqControlCLR
{
    public class AcqControlWrapper : IDisposable
    {
        public int SetInputRangeV(double v)
        {
            return Module1.vo(v);
        }
        public double GetInputRangeV()
        {
            return Module1.vn();
        }
        /// <summary>
        /// The caller needs an unsafe context and a valid int pointer, which is handed to Module1
        /// without checks.
        /// </summary>
        public unsafe int GetSampleSize(int* size)
        {
            return Module1.vm(size);
        }

        public int GetInputBitsPerSample()
        {
            return Module1.vl();
        }

        public int GetOutputBitsPerSample()
        {
            return Module1.vk();
        }

        public int CloseAcquisitionContext()
        {
            return Module1.vi();
        }

        public int CloseAcquisition()
        {
            return Module1.vh();
        }

        public int StopAcq()
        {
            return Module1.vg();
        }

        /// <summary>
        /// The pointer, start position and length pass through unchanged with no bounds checks
        /// here, so the caller must keep buf pinned and large enough.
        /// </summary>
        public unsafe int GetAcqData(byte* buf, int startPos, int bufLength, int* bytesWritten)
        {
            return Module1.vf(buf, startPos, bufLength, bytesWritten);
        }

        public unsafe int GetExcData(byte* buf, int startPos, int bufLength, int* bytesWritten)
        {
            return Module1.ve(buf, startPos, bufLength, bytesWritten);
        }

        public bool IsAcqRunning()
        {
            return Module1.vd();
        }

        public int GetAcquiredSamples()
        {
            return Module1.vb();
        }

        public bool IsExcAcqRunning()
        {
            return Module1.va();
        }

        public int Shutdown()
        {
            return Module1.uz();
        }

        public int GetNumberOfExcitationChannels()
        {
            return Module1.ux();
        }

        /// <summary>
        /// Empty, so disposing releases nothing and calls none of the close or shutdown methods
        /// above.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
