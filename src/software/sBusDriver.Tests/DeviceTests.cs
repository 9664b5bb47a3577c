using System;
using System.Collections.Generic;
using LibUsbDotNet;
using sBusGateway;
using Xunit;
using static sBusDriver.sBus;

namespace sBusDriver.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void ListsTheSerialsOfOneVidPid()
        {
            Gateway[] gateways = { new Gateway(0x1234, 0x0001, "A"), new Gateway(0x1234, 0x0002, "B"), new Gateway(0x1234, 0x0001, "C") };
            try
            {
                // A and C share VID 0x1234 and PID 0x0001, while B has PID 0x0002. So only A and C
                // are expected, in the order they were plugged in.
                Assert.Equal(ErrorStatus_En_t.Err_None, Get_Device_list(0x1234, 0x0001, out List<String> serials, out UInt16 size));
                Assert.Equal(new[] { "A", "C" }, serials);
                Assert.Equal(2, size);

                Get_Device_list(0x9999, 0x0001, out serials, out size);
                Assert.Empty(serials);
                Assert.Equal(0, size);
            }
            finally
            {
                // Unplugging in finally removes the gateways from the shared plugged list even
                // when an assert fails.
                Array.ForEach(gateways, g => g.Unplug());
            }
        }

        [Fact]
        public void ConnectsBySerialInCanModeAtTheChosenBitrate()
        {
            // another device, plugged in first, that another program holds open
            Gateway unrelated = new Gateway(0x4321, 0x0001, "OTHER");
            // Open marks OTHER in use, so no one else can open it until it is closed. Connecting
            // to GW-1 by serial is expected to succeed anyway.
            unrelated.Open(out UsbDevice held);
            using (Connected c = new Connected(sDrvSel_En_t.DRV_CAN, sCANBaudRate_En_t.CAN_BAUD_250))
            {
                Assert.True(IsDeviceConnected);
                Assert.True(c.Gateway.Started);
                // The gateway looks its bitrate up in 125, 250, 500 and 1000 by the byte it is
                // sent, so 250 means it was sent index 1.
                Assert.Equal(250, c.Gateway.BitrateKbps);
            }
            unrelated.Unplug();
            Gateway other = new Gateway(Connected.VID, Connected.PID, "GW-2");
            // Only GW-2 is plugged with this VID and PID, so asking for GW-3 is expected to give
            // Err_ResourceBusy.
            Assert.Equal(ErrorStatus_En_t.Err_ResourceBusy,
                ConnectDevice(sCANBaudRate_En_t.CAN_BAUD_250, Connected.VID, Connected.PID, "GW-3", sDrvSel_En_t.DRV_CAN));
            other.Unplug();
        }

        [Fact]
        public void ConnectsByVidPid()
        {
            Gateway gateway = new Gateway(Connected.VID, Connected.PID, "GW-1");
            EnableProtocolMode();
            Assert.Equal(ErrorStatus_En_t.Err_None,
                ConnectDevice(sCANBaudRate_En_t.CAN_BAUD_1000, Connected.VID, Connected.PID, sDrvSel_En_t.DRV_CAN));
            Assert.True(gateway.Started);
            Assert.Equal(1000, gateway.BitrateKbps);
            DisconnectDevice();
            gateway.Unplug();
        }

        [Fact]
        public void ReadsBackTheConfiguredBitrate()
        {
            using Connected c = new Connected(sDrvSel_En_t.DRV_CAN);
            Assert.Equal(ErrorStatus_En_t.Err_None, ConfigureBaudrate(sCANBaudRate_En_t.CAN_BAUD_125));
            Assert.Equal(125u, GetBaudrate());
        }

        [Fact]
        public void ReadsTheErrorCountersAfterABusError()
        {
            using Connected c = new Connected(sDrvSel_En_t.DRV_CAN);
            // BusError sets the counters that the gateway returns to a 0x21 0x06 request, rec
            // before tec. So rx 17 and tx 42 are expected in that order.
            c.Gateway.BusError(0x01, 17, 42);
            Byte[] counters = new Byte[2];
            GetErrorCount(ref counters);
            Assert.Equal(new Byte[] { 17, 42 }, counters);
        }

        [Fact]
        public void StopsAndStartsTheGateway()
        {
            using Connected c = new Connected(sDrvSel_En_t.DRV_CAN);
            Assert.Equal(ErrorStatus_En_t.Err_None, SendStop_Command());
            Assert.False(c.Gateway.Started);
            Assert.Equal(ErrorStatus_En_t.Err_None, SendStart_Command());
            Assert.True(c.Gateway.Started);
        }

        [Fact]
        public void DisconnectStopsAndClosesTheGatewayOnce()
        {
            Connected c = new Connected(sDrvSel_En_t.DRV_CAN);
            Assert.Equal(ErrorStatus_En_t.Err_None, DisconnectDevice());
            Assert.False(c.Gateway.Started);
            Assert.False(IsDeviceConnected);
            // After a disconnect, a command is expected to fail with Err_UnknownError and a second
            // disconnect with Err_AccessDenied.
            Assert.Equal(ErrorStatus_En_t.Err_UnknownError, SendStart_Command());
            Assert.Equal(ErrorStatus_En_t.Err_AccessDenied, DisconnectDevice());
            c.Gateway.Unplug();
        }
    }
}
