using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;
using static sBusDriver.sBus;
using static sBusDriver.Tests.Connected;

namespace sBusDriver.Tests
{
    public class TrafficTests
    {
        // The poll that sBus's receive thread sends in CAN mode, sent by hand in USB mode.
        private static readonly Byte[] Poll = { 0x03, 0x01 };

        [Fact]
        public void TransmittedMessageComesBackThroughTheCallbackOfItsId()
        {
            using Connected c = new Connected(sDrvSel_En_t.DRV_CAN);
            ConcurrentQueue<CANFrame> frames = Listen(0x18DAF110);
            // ide 1 marks the id as extended. The gateway queues each frame the host sends, so the
            // next poll brings it back to this id's listener.
            CanMsg msg = new CanMsg { id = 0x18DAF110, ide = 1, dlc = 8, data = 0x1122334455667788 };
            Assert.Equal(ErrorStatus_En_t.Err_None, SendMsgToUSB(msg));
            WaitFor(() => frames.Count == 1);
            CanMsg back = frames.Single().msg;
            Assert.Equal((msg.id, msg.ide, msg.dlc, msg.data), (back.id, back.ide, back.dlc, back.data));
        }

        [Fact]
        public void FramesOnTheBusReachTheCallbacksOfTheirOwnId()
        {
            using Connected c = new Connected(sDrvSel_En_t.DRV_CAN);
            ConcurrentQueue<CANFrame> first = Listen(0x100), second = Listen(0x100), other = Listen(0x200), remote = Listen(0x300);
            c.Gateway.PutOnBus(0x100, new Byte[] { 1, 2, 3 });
            c.Gateway.PutOnBus(0x300, new Byte[0], rtr: true);
            WaitFor(() => first.Count == 1 && second.Count == 1 && remote.Count == 1);
            Assert.Empty(other);
            // Bytes 1, 2 and 3 are expected as 0x030201: the first byte on the bus lands in the
            // least significant byte of data.
            Assert.Equal((0x030201UL, 3, 0), (first.Single().msg.data, first.Single().msg.dlc, first.Single().msg.rtr));
            Assert.Equal(1, remote.Single().msg.rtr);

            // Unregistering is expected to remove both listeners of 0x100. The 0x200 frame is
            // queued after the 0x100 one, so once it arrives, the 0x100 frame has had its chance
            // to be delivered.
            UnRegisterRxCallBack(0x100, CAN_CHANNEL1);
            c.Gateway.PutOnBus(0x100, new Byte[] { 4 });
            c.Gateway.PutOnBus(0x200, new Byte[] { 5 });
            WaitFor(() => other.Count == 1);
            Assert.Single(first);
            Assert.Single(second);
        }

        [Fact]
        public void ABurstOfTwentyFramesArrivesInOrderFromOnePoll()
        {
            using Connected c = new Connected(sDrvSel_En_t.DRV_USB);
            // The gateway drops frames while it is not started, so it is started before the burst
            // is put on the bus.
            SendStart_Command();
            ConcurrentQueue<CANFrame> frames = Listen(0x123);
            for (Byte i = 0; i < 20; i++)
            {
                c.Gateway.PutOnBus(0x123, new[] { i });
            }
            // answered with two headers, of 18 frames and of 2
            SendMsgToUSB(Poll);
            WaitFor(() => frames.Count == 20);
            Assert.Equal(Enumerable.Range(0, 20).Select(i => (UInt64)i), frames.Select(f => f.msg.data));
        }

        [Fact]
        public void AnErrorFrameArrivesWithTheChipStateOnIdZero()
        {
            using Connected c = new Connected(sDrvSel_En_t.DRV_USB);
            SendStart_Command();
            // take sBus's ring of 1000 rows round once, so that the error frame's row held a data frame before
            ConcurrentQueue<CANFrame> data = Listen(0x155);
            // One poll carries at most 2 headers of 18 frames, which is 36. Over 28 rounds, sent
            // runs 36, 72 and on to 1008, which passes 1000 rows. Each round waits until every
            // frame so far has arrived.
            for (Int32 sent = 36; sent <= 1008; sent += 36)
            {
                for (Int32 i = 0; i < 36; i++)
                {
                    c.Gateway.PutOnBus(0x155, new Byte[] { 0xAA });
                }
                SendMsgToUSB(Poll);
                WaitFor(() => data.Count == sent);
            }
            ConcurrentQueue<CANFrame> errors = Listen(0);
            // While the gateway is started, BusError also stores an error packet, which the next
            // poll sends before the frames.
            c.Gateway.BusError(0x02, 130, 255);
            SendMsgToUSB(Poll);
            WaitFor(() => errors.Count == 1);
            CanChipState state = errors.Single().chipState;
            Assert.Equal((0x02, 130, 255), (state.busStatus_u8, state.rxErrorCounter_u8, state.txErrorCounter_u8));
        }

        [Fact]
        public void RawFramesReachTheCallbackOfTheirFirstByte()
        {
            using Connected c = new Connected(sDrvSel_En_t.DRV_USB);
            ConcurrentQueue<Byte[]> positive = new ConcurrentQueue<Byte[]>(), pending = new ConcurrentQueue<Byte[]>();
            // The gateway echoes each packet whose first byte is 0x70 to 0x7F. Only three bytes
            // are kept, the length the test compares.
            RegisterUSBRxCallBack(0x71, msg => positive.Enqueue(msg.Take(3).ToArray()));
            RegisterUSBRxCallBack(0x7F, msg => pending.Enqueue(msg.Take(3).ToArray()));
            Assert.Equal(ErrorStatus_En_t.Err_None, SendMsgToUSB(new Byte[] { 0x71, 0x01, 0x02 }));
            WaitFor(() => positive.Count == 1);
            SendMsgToUSB(new Byte[] { 0x7F, 0x31, 0x78 });
            WaitFor(() => pending.Count == 1);
            Assert.Equal(new Byte[] { 0x71, 0x01, 0x02 }, positive.Single());
            Assert.Equal(new Byte[] { 0x7F, 0x31, 0x78 }, pending.Single());

            UnRegisterUSBRxCallBack(0x71);
            UnRegisterUSBRxCallBack(0x7F);
            // The gateway still echoes this packet. With no listener left, nothing is expected to
            // arrive within 100 ms.
            SendMsgToUSB(new Byte[] { 0x71, 0x03 });
            Thread.Sleep(100);
            Assert.Single(positive);
        }

        [Fact]
        public void AStalledEndpointFailsOneSendAndIsReset()
        {
            using Connected c = new Connected(sDrvSel_En_t.DRV_USB);
            c.Gateway.Stall();
            // While the endpoint is halted, the stub fails the write and raises UsbErrorEvent. The
            // second send can succeed only once Reset has cleared the halt.
            Assert.Equal(ErrorStatus_En_t.Err_UnknownError, SendMsgToUSB(new Byte[] { 0x71 }));
            Assert.Equal(ErrorStatus_En_t.Err_None, SendMsgToUSB(new Byte[] { 0x71 }));
        }

        [Fact]
        public void MonitoringModePollsLessOftenThanProtocolMode()
        {
            using Connected c = new Connected(sDrvSel_En_t.DRV_CAN);
            Int32 protocol = c.Gateway.Polls;
            Thread.Sleep(300);
            protocol = c.Gateway.Polls - protocol;
            EnableMonitoringMode();
            Int32 monitoring = c.Gateway.Polls;
            Thread.Sleep(300);
            monitoring = c.Gateway.Polls - monitoring;
            // The gateway counts each poll request, so this compares the polls made in two 300 ms
            // windows.
            Assert.True(monitoring < protocol, $"{monitoring} polls in monitoring mode, {protocol} in protocol mode");
        }
    }
}
