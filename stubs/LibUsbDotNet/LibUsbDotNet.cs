// Replacement of the LibUsbDotNet package, which NuGet does not serve here: only the members that
// sBus.cs calls, over an in-process USB bus. A device plugs in by deriving from UsbRegistry and
// answers each OUT transfer with the IN packets that it sends back.
using System;
using System.Collections.Generic;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        None = 0,
        DeviceNotOpen = -1,
        Win32Error = -2
    }

    public enum WriteEndpointID { Ep01 = 0x01 }

    public enum ReadEndpointID { Ep01 = 0x81 }

    /// <summary>
    /// A device plugged into the in-process bus, from its construction until Unplug().
    /// </summary>
    public abstract class UsbRegistry
    {
        internal static readonly List<UsbRegistry> Plugged = new List<UsbRegistry>();

        protected UsbRegistry(UInt16 vid, UInt16 pid, String serial)
        {
            Vid = vid;
            Pid = pid;
            SerialString = serial;
            lock (Plugged) Plugged.Add(this);
        }

        public UInt16 Vid { get; }
        public UInt16 Pid { get; }
        public String SerialString { get; }

        /// <summary>
        /// Set while the device's OUT endpoint is halted: transfers fail until the host resets it.
        /// </summary>
        protected internal Boolean Halted { get; set; }

        /// <summary>
        /// The device's side of one OUT transfer: the IN packets that it answers, in order.
        /// Called under a lock on this device.
        /// </summary>
        protected internal abstract IEnumerable<Byte[]> Answer(Byte[] data);

        /// <summary>
        /// Set while a UsbDevice holds the device open: no one else can open it until it is closed.
        /// </summary>
        internal Boolean InUse { get; set; }

        public Boolean Open(out UsbDevice device)
        {
            lock (this)
            {
                device = InUse ? null : new UsbDevice(this);
                return device != null;
            }
        }

        public void Unplug()
        {
            lock (Plugged) Plugged.Remove(this);
        }
    }

    public class UsbDeviceFinder
    {
        private readonly Int32 vid;
        private readonly Int32 pid;
        private readonly String serial;

        public UsbDeviceFinder(Int32 vid, Int32 pid, String serial = null)
        {
            this.vid = vid;
            this.pid = pid;
            this.serial = serial;
        }

        internal Boolean Matches(UsbRegistry reg)
        {
            return reg.Vid == vid && reg.Pid == pid && (serial == null || serial == reg.SerialString);
        }
    }

    public class EndpointDataEventArgs : EventArgs
    {
        internal EndpointDataEventArgs(Byte[] buffer)
        {
            Buffer = buffer;
            Count = buffer.Length;
        }

        public Byte[] Buffer { get; }
        public Int32 Count { get; }
    }
}

namespace LibUsbDotNet
{
    public class UsbError : EventArgs
    {
        internal UsbError(Int32 win32ErrorNumber)
        {
            Win32ErrorNumber = win32ErrorNumber;
        }

        public Int32 Win32ErrorNumber { get; }
    }

    /// <summary>
    /// A "whole" device as libusb opens it. The stand-in devices open as interfaces, as WinUSB
    /// does, so no UsbDevice implements it and sBus.cs skips these calls.
    /// </summary>
    public interface IUsbDevice
    {
        void SetConfiguration(Byte config);
        void ClaimInterface(Int32 interfaceID);
        void ReleaseInterface(Int32 interfaceID);
    }

    public class UsbDevice
    {
        public static event EventHandler<UsbError> UsbErrorEvent;

        private UsbEndpointReader reader;

        internal UsbDevice(UsbRegistry info)
        {
            Info = info;
            Info.InUse = IsOpen = true;
        }

        public static List<UsbRegistry> AllDevices
        {
            get { lock (UsbRegistry.Plugged) return new List<UsbRegistry>(UsbRegistry.Plugged); }
        }

        public UsbRegistry Info { get; }
        public Boolean IsOpen { get; private set; }

        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            foreach (UsbRegistry reg in AllDevices.FindAll(finder.Matches))
            {
                if (reg.Open(out UsbDevice device))
                {
                    return device;
                }
            }
            return null;
        }

        /// <summary>
        /// Nothing to free: the in-process bus holds no handles.
        /// </summary>
        public static void Exit()
        {
        }

        public void Close()
        {
            lock (Info)
            {
                if (IsOpen)
                {
                    Info.InUse = IsOpen = false;
                }
            }
        }

        /// <summary>
        /// The endpoint id is ignored in this stub, unlike LibUsbDotNet, which opens the endpoint
        /// it names.
        /// </summary>
        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID id)
        {
            return new UsbEndpointWriter(this);
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID id)
        {
            reader = new UsbEndpointReader(this);
            return reader;
        }

        internal ErrorCode Transfer(UsbEndpointBase endpoint, Byte[] data)
        {
            lock (Info)
            {
                if (!IsOpen)
                {
                    return ErrorCode.DeviceNotOpen;
                }
                if (!Info.Halted)
                {
                    foreach (Byte[] packet in Info.Answer(data))
                    {
                        reader?.Deliver(packet);
                    }
                    return ErrorCode.None;
                }
            }
            // ERROR_GEN_FAILURE, as Windows reports a halted endpoint
            UsbErrorEvent?.Invoke(endpoint, new UsbError(0x1F));
            return ErrorCode.Win32Error;
        }
    }

    public abstract class UsbEndpointBase
    {
        internal UsbEndpointBase(UsbDevice device)
        {
            Device = device;
        }

        internal UsbDevice Device { get; }

        /// <summary>
        /// Clears a halt of the endpoint.
        /// </summary>
        public void Reset()
        {
            // This stub only clears the halt; LibUsbDotNet's Reset also cancels pending transfers.
            lock (Device.Info) Device.Info.Halted = false;
        }
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(UsbDevice device) : base(device)
        {
        }

        /// <summary>
        /// The timeout is ignored here, unlike LibUsbDotNet, which gives up after it. The device's
        /// IN packets are raised on the caller's thread before Write returns, whereas LibUsbDotNet
        /// raises DataReceived from its own reading thread.
        /// </summary>
        public ErrorCode Write(Byte[] buffer, Int32 timeout, out Int32 transferLength)
        {
            ErrorCode ec = Device.Transfer(this, buffer);
            transferLength = ec == ErrorCode.None ? buffer.Length : 0;
            return ec;
        }
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        internal UsbEndpointReader(UsbDevice device) : base(device)
        {
        }

        public event EventHandler<EndpointDataEventArgs> DataReceived;
        public Boolean DataReceivedEnabled { get; set; }

        internal void Deliver(Byte[] packet)
        {
            if (DataReceivedEnabled)
            {
                DataReceived?.Invoke(this, new EndpointDataEventArgs(packet));
            }
        }
    }
}
