using System;
using System.Runtime.InteropServices;

namespace AcqControlCLR
{
    public class AcqControlWrapper : IDisposable
    {
        public AcqControlWrapper()
        {
        }

        private void ReleaseResources()
        {
        }

        public int SetInputRangeV(double v)
        {
            int num = Module1.vo(v);
            // KeepAlive holds this instance reachable until the call has returned, so collection
            // or finalization cannot overlap it. Every method below repeats it, and it must stay
            // after the call.
            GC.KeepAlive(this);
            return num;
        }
        public double GetInputRangeV()
        {
            double num = Module1.vn();
            GC.KeepAlive(this);
            return num;
        }
        /// <summary>
        /// The pointer must address memory that stays fixed for the whole call, such as a fixed
        /// block or unmanaged memory.
        /// </summary>
        public unsafe int GetSampleSize(int* size)
        {
            int num = Module1.vm(size);
            GC.KeepAlive(this);
            return num;
        }

        public int GetInputBitsPerSample()
        {
            int num = Module1.vl();
            GC.KeepAlive(this);
            return num;
        }

        public int GetOutputBitsPerSample()
        {
            int num = Module1.vk();
            GC.KeepAlive(this);
            return num;
        }

        public int CloseAcquisitionContext()
        {
            int num = Module1.vi();
            GC.KeepAlive(this);
            return num;
        }

        public int CloseAcquisition()
        {
            int num = Module1.vh();
            GC.KeepAlive(this);
            return num;
        }

        public int StopAcq()
        {
            int num = Module1.vg();
            GC.KeepAlive(this);
            return num;
        }

        /// <summary>
        /// buf and bytesWritten must stay pinned until this returns, because only their raw
        /// addresses are passed on.
        /// </summary>
        public unsafe int GetAcqData(byte* buf, int startPos, int bufLength, int* bytesWritten)
        {
            int num = Module1.vf(buf, startPos, bufLength, bytesWritten);
            GC.KeepAlive(this);
            return num;
        }

        public unsafe int GetExcData(byte* buf, int startPos, int bufLength, int* bytesWritten)
        {
            int num = Module1.ve(buf, startPos, bufLength, bytesWritten);
            GC.KeepAlive(this);
            return num;
        }

        /// <summary>
        /// U1 marshals the result as one byte, not a four-byte Win32 BOOL.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsAcqRunning()
        {
            bool flag = Module1.vd();
            GC.KeepAlive(this);
            return flag;
        }

        public int GetAcquiredSamples()
        {
            int num = Module1.vb();
            GC.KeepAlive(this);
            return num;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool IsExcAcqRunning()
        {
            bool flag = Module1.va();
            GC.KeepAlive(this);
            return flag;
        }

        public int Shutdown()
        {
            int num = Module1.uz();
            GC.KeepAlive(this);
            return num;
        }

        public int GetNumberOfExcitationChannels()
        {
            int num = Module1.ux();
            GC.KeepAlive(this);
            return num;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Finalization is suppressed only after Dispose(true) returns, so an exception there
            // leaves it in place.
            GC.SuppressFinalize(this);
        }
    }
}
