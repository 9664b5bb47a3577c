using System;
using System.Collections.Concurrent;
using System.Threading;
using sBusDriver;
using sBusGateway;
using Xunit;

// sBus is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace sBusDriver.Tests
{
    /// <summary>
    /// A stand-in gateway plugged in and connected through sBus by its serial; disconnected and unplugged after the test.
    /// </summary>
    sealed class Connected : IDisposable
    {
        public const UInt16 VID = 0x1234;
        public const UInt16 PID = 0x0001;
        public readonly Gateway Gateway = new Gateway(VID, PID, "GW-1");

        public Connected(sBus.sDrvSel_En_t drv, sBus.sCANBaudRate_En_t baud = sBus.sCANBaudRate_En_t.CAN_BAUD_500)
        {
            // sBus is static, so a mode left by an earlier test would carry over; every connection
            // here starts in protocol mode.
            sBus.EnableProtocolMode();
            Assert.Equal(sBus.ErrorStatus_En_t.Err_None, sBus.ConnectDevice(baud, VID, PID, "GW-1", drv));
        }

        public void Dispose()
        {
            sBus.DisconnectDevice();
            Gateway.Unplug();
            // Callbacks stay in sBus's static tables otherwise and would still be called in later
            // tests.
            sBus.DictCANDrvDelegates.Clear();
            sBus.DictUSBDrvDelegates.Clear();
        }

        /// <summary>
        /// Registers a callback for the id that keeps each frame it is given.
        /// </summary>
        public static ConcurrentQueue<sBus.CANFrame> Listen(UInt32 id)
        {
            ConcurrentQueue<sBus.CANFrame> frames = new ConcurrentQueue<sBus.CANFrame>();
            sBus.RegisterRxCallBack(id, frames.Enqueue);
            return frames;
        }

        public static void WaitFor(Func<Boolean> done)
        {
            // Fails the test if the condition is not met within 5 seconds.
            Assert.True(SpinWait.SpinUntil(done, 5000));
        }
    }
}
