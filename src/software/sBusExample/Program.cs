using System;
using System.Collections.Generic;
using System.Threading;
using sBusDriver;
using sBusGateway;

const UInt16 VID = 0x1234;
const UInt16 PID = 0x0001;

// Two gateways plugged into the PC: stand-ins play the part of the real devices.
Gateway first = new Gateway(VID, PID, "SBUS-0001");
Gateway second = new Gateway(VID, PID, "SBUS-0002");

sBus.Get_Device_list(VID, PID, out List<String> serials, out UInt16 size);
Console.WriteLine($"{size} gateways: {String.Join(", ", serials)}");

sBus.EnableProtocolMode();
Console.WriteLine($"Connect {serials[1]}: " +
    sBus.ConnectDevice(sBus.sCANBaudRate_En_t.CAN_BAUD_250, VID, PID, serials[1], sBus.sDrvSel_En_t.DRV_CAN));

// Counts two frames: the echo of the sent 0x100 frame and the 0x200 frame from the bus.
CountdownEvent arrived = new CountdownEvent(2);
sBus.DelegateCANDrvRxCallback print = frame =>
{
    // The gateway stamps time in 25 µs units, so multiplying by 25 gives microseconds.
    Console.WriteLine($"Received id 0x{frame.msg.id:X3} dlc {frame.msg.dlc} data 0x{frame.msg.data:X16} at {frame.msg.timestamp * 25} us");
    arrived.Signal();
};
sBus.RegisterRxCallBack(0x100, print);
sBus.RegisterRxCallBack(0x200, print);

sBus.CanMsg msg = new sBus.CanMsg { id = 0x100, dlc = 8, data = 0x0807060504030201 };
Console.WriteLine("Send id 0x100: " + sBus.SendMsgToUSB(msg));
// another node on the bus sends a frame
second.PutOnBus(0x200, new Byte[] { 0xCA, 0xFE });
arrived.Wait(TimeSpan.FromSeconds(5));

Console.WriteLine($"Bitrate: {sBus.GetBaudrate()} kbit/s");
Byte[] errors = new Byte[2];
sBus.GetErrorCount(ref errors);
Console.WriteLine($"Error counters: rx {errors[0]}, tx {errors[1]}");

Console.WriteLine("Disconnect: " + sBus.DisconnectDevice());
first.Unplug();
second.Unplug();
