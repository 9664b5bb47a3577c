/*
 * Drives a USB gateway to a CAN bus through LibUsbDotNet, keeping all state in static fields, so
 * one device is handled at a time. ConnectDevice opens the device, claims interface 0, attaches
 * OnRxEndPointData to read endpoint 1 and starts RXThread; in CAN mode it first sends the start
 * and baud-rate commands. The endpoint callback sorts each packet by its first byte: CAN data and
 * error frames go as 23-byte rows into a 1000-row ring, configuration replies into a 4-byte buffer
 * and raw responses into a 4096-byte buffer, each marked by a flag. RXThread polls the gateway in
 * CAN mode, drains the ring under the shared lock, decodes rows into CANFrame values and
 * dispatches them by CAN ID to registered delegates, and passes raw responses to delegates keyed
 * by their first byte. DisconnectDevice sends the stop command, closes the device and ends the
 * thread.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace sBusDriver
{
    /// <summary>
    /// Container that holds static method for sBus Host Driver.
    /// </summary>
    public static class sBus
    {
        #region Enums

        /// <summary>
        /// Command IDs for USB interface
        /// </summary>
        private const Byte DEVICE_ID = 0x01;
        /// <summary>
        /// PC_ID is sent as the second byte of every outgoing CAN message that SendMsgToUSB builds.
        /// </summary>
        private const Byte PC_ID = 0x02;

        /// <summary>
        /// Command IDs for USB interface
        /// </summary>
        private const Byte READ_CMD = 0x03;
        /// <summary>
        /// These command bytes go in the second byte of a packet whose first byte is CONFIG_FRAME,
        /// except READ_CMD, which RXThread sends bare as its own first byte. Replies to the two GET
        /// commands are matched by this byte echoed at index 1 of UsbRespBuffer.
        /// </summary>
        private const Byte SET_BAUD_RATE_CMD = 0x04;
        private const Byte GET_BAUD_RATE_CMD = 0x05;
        private const Byte GET_ERROR_COUNT = 0x06;
        private const Byte START_STOP_COMMUNICATION_CMD = 0x07;

        /// <summary>
        /// Response/data frames from USB device
        /// </summary>
        private const Byte DATA_FRAME = 0x20;
        /// <summary>
        /// The first byte of each packet from the device selects the branch in OnRxEndPointData.
        /// CONFIG_FRAME also starts outgoing configuration commands, and DATA_FRAME starts outgoing
        /// CAN messages.
        /// </summary>
        private const Byte CONFIG_FRAME = 0x21;
        private const Byte ERROR_FRAME = 0x22;
        private const Byte UDS_FRAME = 0x71;

        /// <summary>
        /// Bitmask on first byte to check the flag
        /// </summary>
        private const byte CAN_MSG_FLAG_ERROR_FRAME = 0x80;  // 1 -> Error Frame else Standard Frame
        /// <summary>
        /// Only the remote flag is used. RXThread sets rtr when the upper nibble of the flag byte
        /// is exactly 0x40, and SendMsgToUSB writes either 0x40 or 0 into that byte.
        /// </summary>
        private const byte CAN_MSG_FLAG_REMOTE_FRAME = 0x40;  // 1 -> Remote Frame, 0 -> Data Frame, will be considered only for standard frame
        private const byte CAN_MSG_FLAG_DATA_FRAME = 0x20;  // if 1 -> data frame else reserved
        private const byte CAN_MSG_FLAG_RX = 0x01;
        private const byte CAN_MSG_FLAG_TX = 0x02;

        /// <summary>
        /// Communication flag
        /// </summary>
        private const Byte STOP_FLAG = 0;
        /// <summary>
        /// Third byte of the START_STOP_COMMUNICATION_CMD packet built by SendStart_Command and
        /// SendStop_Command.
        /// </summary>
        private const Byte START_FLAG = 1;

        /// <summary>
        /// USB frame index
        /// </summary>
        private const Byte USB_FRAME_HEADER_LEN = 0x04;
        /// <summary>
        /// Each data-frame packet starts with a 4-byte header whose bytes 2 and 3 hold the number
        /// of 23-byte rows that follow, high byte first. GetBaudrate and GetErrorCount reuse
        /// indexes 2 and 3 to read their reply values.
        /// </summary>
        private const Byte USB_FRAME_TYPE = 0x00;
        private const Byte USB_FRAME_LEN_HB = 0x02;
        private const Byte USB_FRAME_LEN_LB = 0x03;

        /// <summary>
        /// CAN data frame index
        /// </summary>
        private const Byte CAN_CHANNEL_INDEX = 0x00;
        /// <summary>
        /// Layout of one 23-byte ring row: channel, bus state, the two error counters, a 4-byte
        /// timestamp, DLC, IDE, a 4-byte ID, the flag byte, and then 8 data bytes from index 15.
        /// That gives 15 + 8 = 23, matching USB_DATA_FRAME_LEN, and multi-byte fields store their
        /// highest byte first.
        /// </summary>
        private const Byte CAN_BUS_STATE_INDEX = 0x01;
        private const Byte CAN_RX_ERR_INDEX = 0x02;
        private const Byte CAN_TX_ERR_INDEX = 0x03;
        private const Byte CAN_TIMESTAMP_INDEX_B3 = 0x04;
        private const Byte CAN_TIMESTAMP_INDEX_B2 = 0x05;
        private const Byte CAN_TIMESTAMP_INDEX_B1 = 0x06;
        private const Byte CAN_TIMESTAMP_INDEX_B0 = 0x07;
        private const Byte CAN_DLC_INDEX = 0x08;
        private const Byte CAN_IDE_INDEX = 0x09;
        private const Byte CAN_ID_INDEX_HBHN = 0x0A; // can ID higher byte higher nibble(LSB)
        private const Byte CAN_ID_INDEX_HBLN = 0x0B; // can ID higher byte lower nibble
        private const Byte CAN_ID_INDEX_LBHN = 0x0C; // can ID lower byte higher nibble
        private const Byte CAN_ID_INDEX_LBLN = 0x0D; // can ID lower byte lower nibble
        private const Byte CAN_FLAG_INDEX = 0x0E;
        private const Byte CAN_DATA_START_INDEX = 0x0F;

        #endregion

        #region Constants & Variables

        /// <summary>
        /// Default channel argument of RegisterRxCallBack.
        /// </summary>
        public const int CAN_CHANNEL1 = 1;

        /// <summary>
        /// Set by ConnectDevice and cleared by DisconnectDevice. Every send method writes through
        /// writer, so a send made before any successful connect throws inside its try and returns
        /// Err_UnknownError.
        /// </summary>
        private static UsbDevice MyUsbDevice;
        private static UsbEndpointWriter writer;
        public static bool IsDeviceConnected = false;
        /// <summary>
        /// These flags are set by OnRxEndPointData. RXThread clears IsFrameRecieved under _LockObj
        /// and clears the two raw flags when it dispatches. GetBaudrate and GetErrorCount read
        /// IsUsbRespRecieved.
        /// </summary>
        private static bool IsFrameRecieved = false;
        private static bool IsUsbRespRecieved = false;
        private static bool IsUsbRawPosRespRecieved = false;
        private static bool IsUsbRawPenRespRecieved = false;
        /// <summary>
        /// Guards the ring rows, RowNum, rxHead and IsFrameRecieved shared between the USB reader
        /// callback and RXThread, so neither side sees a half-copied row.
        /// </summary>
        private readonly static object _LockObj = new object();

        /// <summary>
        /// Holds the first 4 bytes of the latest CONFIG_FRAME reply: byte 1 echoes the command, and
        /// bytes 2 and 3 carry the value.
        /// </summary>
        private static byte[] UsbRespBuffer = new byte[4];
        /// <summary>
        /// Shared by both raw-response kinds. Each new response overwrites it, and this same array
        /// is handed to USB callbacks.
        /// </summary>
        private static byte[] UsbRawRespBuffer = new byte[MAX_USB_BUF_LEN];
        /// <summary>
        /// Sent on every RXThread pass in CAN mode to ask the gateway for its buffered frames.
        /// </summary>
        private static byte[] GetFrameCmd = new byte[] { sBus.READ_CMD, 0x01 };

        /// <summary>
        /// USB driver assumes that gateway buffers 36 number of frames, and each frame is 23 bytes of CAN data.
        /// For safer side, We have created buffer of 1000 rows.
        /// </summary>
        private const Int32 TOTAL_NUM_OF_FRAMES = 1000;
        /// <summary>
        /// With a 4096-byte staging buffer, one data-frame packet can deliver at most 4096 / 23 =
        /// 178 whole rows.
        /// </summary>
        private const Int32 USB_DATA_FRAME_LEN = 23;
        private const Int32 MAX_USB_BUF_LEN = 4096;
        /// <summary>
        /// rxHead is the next row RXThread reads, and RowNum the next row the callback writes. Both
        /// wrap modulo 1000, and the ring counts as empty when they are equal.
        /// </summary>
        private static Byte[,] UsbRawBuffer = new Byte[TOTAL_NUM_OF_FRAMES, USB_DATA_FRAME_LEN];
        private static Int32 rxHead = 0;
        /// <summary>
        /// Replaced on each successful ConnectDevice and joined by DisconnectDevice.
        /// </summary>
        private static Thread rxThread;
        private static Int32 RowNum = 0;
        /// <summary>
        /// Sleep before each RXThread pass. It stays 0 until EnableMonitoringMode or
        /// EnableProtocolMode is called, and Thread.Sleep(0) only yields, so polling runs back to
        /// back until then.
        /// </summary>
        private static Int32 ModeDelayMs_s32 = 0;
        /// <summary>
        /// Checked at the top of each RXThread pass. A pass already under way finishes, including
        /// its callbacks, before the thread exits.
        /// </summary>
        private static Boolean NeedToExitThread = false;
        public struct CanMsg
        {
            /// <summary>
            /// Time-stamp of CAN message, 25us resolution, it took care of roll over
            /// </summary>
            public UInt64 timestamp;

            /// <summary>
            /// Actual 8byte of CAN data. Either set by user or read from CAN interface
            /// </summary>
            public UInt64 data;

            /// <summary>
            /// Extended ID indicator 
            /// 0 - Standard ID 
            /// 1 - Extended ID
            /// </summary>
            public Byte ide;

            /// <summary>
            /// CAN ID, 11bit for standard frame, 29bit for extended frame
            /// </summary>
            public UInt32 id;

            /// <summary>
            /// Data length of CAN data.
            /// 0-8
            /// </summary>
            public Byte dlc;

            /// <summary>
            /// Remote transmission flag
            /// 0 - Data frame 
            /// 1 - Remote frame
            /// Only valid for Standard ID, always Data (0) for Extended ID
            /// </summary>
            public Byte rtr;

            /// <summary>
            /// CAN bus channel number
            /// </summary>
            public Byte chNum;
        }
        /// <summary>
        /// A received frame together with the chip state from the same ring row. Rows built from
        /// error packets decode with zero ID, DLC and data.
        /// </summary>
        public struct CANFrame
        {
            public CanMsg msg;
            public CanChipState chipState;
        }
        /// <summary>
        /// The counters are filled from single bytes, so they stay within 0 to 255 despite their
        /// UInt16 type.
        /// </summary>
        public struct CanChipState
        {
            public Byte busStatus_u8;
            public UInt16 txErrorCounter_u8;
            public UInt16 rxErrorCounter_u8;
        }

        /// <summary>
        /// Both callback kinds are invoked on RXThread, outside _LockObj.
        /// </summary>
        public delegate void DelegateCANDrvRxCallback(CANFrame msg);
        public delegate void DelegateUSBDrvRxCallback(Byte[] msg);

        /// <summary>
        /// Keyed by CAN ID for CAN callbacks and by a raw response's first byte for USB callbacks.
        /// Several registrations under one key are combined into one multicast delegate.
        /// </summary>
        public static Dictionary<UInt32, DelegateCANDrvRxCallback> DictCANDrvDelegates = new Dictionary<uint, DelegateCANDrvRxCallback>();
        public static Dictionary<UInt32, DelegateUSBDrvRxCallback> DictUSBDrvDelegates = new Dictionary<uint, DelegateUSBDrvRxCallback>();

        /// <summary>
        /// The numeric value is sent as the payload byte of SET_BAUD_RATE_CMD. GetBaudrate returns
        /// the device's reply value as it is, without mapping it back to this enum.
        /// </summary>
        public enum sCANBaudRate_En_t
        {
            CAN_BAUD_125 = 0,
            CAN_BAUD_250 = 1,
            CAN_BAUD_500 = 2,
            CAN_BAUD_1000 = 3
        }
        /// <summary>
        /// Err_ResourceBusy comes from ConnectDevice when no device could be opened,
        /// Err_AccessDenied from a failed DisconnectDevice, and Err_UnknownError from the send
        /// methods.
        /// </summary>
        public enum ErrorStatus_En_t
        {
            Err_None = 0,
            Err_DeviceNotFound = -1,
            Err_ResourceBusy = -2,
            Err_AccessDenied = -3,
            Err_UnknownError = -4
        }
        /// <summary>
        /// DRV_CAN makes ConnectDevice send the start and baud commands and makes RXThread poll
        /// with READ_CMD. DRV_USB opens the device and dispatches received data without those
        /// commands or polling.
        /// </summary>
        public enum sDrvSel_En_t
        {
            DRV_NONE = 0,
            DRV_USB = 1,
            DRV_CAN = 2,
        }
        /// <summary>
        /// Set at the start of each ConnectDevice call, even when that connect then fails.
        /// </summary>
        public static sDrvSel_En_t drvSel = sDrvSel_En_t.DRV_NONE;


        #endregion Constants & Variables

        #region Functions

        #region Device Identifiation

        /// <summary>
        /// Get the list of serial number of connected device
        /// </summary>
        /// <param name="vid">Vendor id of the device</param>
        /// <param name="pid">Product id of the device</param>
        /// <param name="serial_num">Serial numbers of the device list</param>
        /// <param name="size">size of the list</param>
        public static ErrorStatus_En_t Get_Device_list(UInt16 vid, UInt16 pid, out List<string> serial_num, out UInt16 size)
        {
            // Each matching registry is opened only long enough to read its serial string. Devices
            // that fail to open or throw are skipped, so size always equals serial_num.Count, and
            // the result is Err_None even when nothing is found.
            serial_num = new List<string>();
            size = 0;

            foreach (LibUsbDotNet.Main.UsbRegistry regFound in UsbDevice.AllDevices)
            {
                if (regFound.Vid == vid && regFound.Pid == pid)
                {
                    UsbDevice tempDevice;
                    try
                    {
                        regFound.Open(out tempDevice);
                        serial_num.Add(tempDevice.Info.SerialString);
                        tempDevice.Close();
                        size++;
                    }
                    catch { }
                }
            }
            // Frees LibUsbDotNet resources after the scan; ConnectDevice enumerates the devices
            // again from scratch.
            UsbDevice.Exit();
            return (ErrorStatus_En_t.Err_None);
        }

        /// <summary>
        /// Connect/open device to USB bus, which was identified with Get_Device_list().
        /// </summary>
        /// <param name="Buadrate">CAN baudrate</param>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        /// <param name="serial_num">Device ID</param>
        /// <param name="drv">Driver selection</param>
        public static ErrorStatus_En_t ConnectDevice(sCANBaudRate_En_t Buadrate, UInt16 vid, UInt16 pid, String serial_num, sDrvSel_En_t drv)
        {
            drvSel = drv;
            UsbDeviceFinder MyUsbFinder = new UsbDeviceFinder(vid, pid, serial_num);
            if (MyUsbFinder == null)
            {
                return (ErrorStatus_En_t.Err_DeviceNotFound);
            }
            try
            {
                // Every device with matching IDs is opened to compare its serial. A match stays
                // open as MyUsbDevice and ends the loop; the others are closed again, and devices
                // that fail to open are skipped.
                foreach (LibUsbDotNet.Main.UsbRegistry regFound in UsbDevice.AllDevices)
                {
                    UsbDevice tempDevice;
                    if (regFound.Vid != vid || regFound.Pid != pid || !regFound.Open(out tempDevice))
                    {
                        continue;
                    }
                    if (serial_num.Equals(tempDevice.Info.SerialString))
                    {
                        MyUsbDevice = tempDevice;
                        break;
                    }
                    tempDevice.Close();
                }

                // Library-wide error hook; UsbDevice_UsbErrorEvent resets the endpoint that
                // reported the error.
                UsbDevice.UsbErrorEvent += new EventHandler<UsbError>(UsbDevice_UsbErrorEvent);
                // MyUsbDevice is null here when no device matched the serial or none could be
                // opened.
                if (MyUsbDevice == null)
                {
                    return (ErrorStatus_En_t.Err_ResourceBusy);
                }
                // If this is a "whole" usb device (libusb-win32, linux libusb)
                // it will have an IUsbDevice interface. If not (WinUsb) the 
                // variable will be null indicating this is an interface of a 
                // device.
                IUsbDevice wholeUsbDevice = MyUsbDevice as IUsbDevice;
                if (wholeUsbDevice != null)
                {
                    // Configuration 1 and interface 0 are selected before the endpoints are
                    // opened. DisconnectDevice releases the interface again.
                    wholeUsbDevice.SetConfiguration(1);
                    wholeUsbDevice.ClaimInterface(0);
                }

                // Both directions use endpoint 1. The writer must exist before the start and baud
                // commands below, and the reader's DataReceived handler is enabled first so
                // replies to those commands are caught.
                writer = MyUsbDevice.OpenEndpointWriter(WriteEndpointID.Ep01);
                UsbEndpointReader reader = MyUsbDevice.OpenEndpointReader(ReadEndpointID.Ep01);

                reader.DataReceived += (OnRxEndPointData);
                reader.DataReceivedEnabled = true;

                // Set before the commands are sent; any exception from here on clears it again in
                // the catch.
                IsDeviceConnected = true;

                if (drvSel == sDrvSel_En_t.DRV_CAN)
                {
                    // Start is sent before the baud rate. Their statuses do not change the value
                    // ConnectDevice returns.
                    SendStart_Command();
                    ConfigureBaudrate(Buadrate);
                }

                // Cleared before the new thread starts; a true value left by DisconnectDevice
                // would otherwise end the new loop at once.
                NeedToExitThread = false;
                rxThread = new Thread(RXThread);
                rxThread.Start();

                return (ErrorStatus_En_t.Err_None);
            }
            catch (Exception)
            {
                // Any library exception while opening, claiming or starting maps to
                // Err_DeviceNotFound.
                IsDeviceConnected = false;
                return (ErrorStatus_En_t.Err_DeviceNotFound);
            }
        }

        /// <summary>
        /// Follows the same sequence as the serial-number overload, but opens the first device the
        /// finder matches by vendor and product ID alone.
        /// </summary>
        public static ErrorStatus_En_t ConnectDevice(sCANBaudRate_En_t Buadrate, UInt16 vid, UInt16 pid, sDrvSel_En_t drv)
        {
            drvSel = drv;
            UsbDeviceFinder MyUsbFinder = new UsbDeviceFinder(vid, pid);
            if (MyUsbFinder == null)
            {
                return (ErrorStatus_En_t.Err_DeviceNotFound);
            }
            try
            {
                // OpenUsbDevice returns null when no matching device can be opened, which leads to
                // Err_ResourceBusy below.
                MyUsbDevice = UsbDevice.OpenUsbDevice(MyUsbFinder);
                UsbDevice.UsbErrorEvent += new EventHandler<UsbError>(UsbDevice_UsbErrorEvent);
                if (MyUsbDevice == null)
                {
                    return (ErrorStatus_En_t.Err_ResourceBusy);
                }
                // If this is a "whole" usb device (libusb-win32, linux libusb)
                // it will have an IUsbDevice interface. If not (WinUsb) the 
                // variable will be null indicating this is an interface of a 
                // device.
                IUsbDevice wholeUsbDevice = MyUsbDevice as IUsbDevice;
                if (wholeUsbDevice != null)
                {
                    wholeUsbDevice.SetConfiguration(1);
                    wholeUsbDevice.ClaimInterface(0);
                }
                writer = MyUsbDevice.OpenEndpointWriter(WriteEndpointID.Ep01);

                UsbEndpointReader reader = MyUsbDevice.OpenEndpointReader(ReadEndpointID.Ep01);
                reader.DataReceived += (OnRxEndPointData);
                reader.DataReceivedEnabled = true;

                IsDeviceConnected = true;

                if (drvSel == sDrvSel_En_t.DRV_CAN)
                {
                    SendStart_Command();
                    ConfigureBaudrate(Buadrate);
                }

                NeedToExitThread = false;
                rxThread = new Thread(RXThread);
                rxThread.Start();

                return (ErrorStatus_En_t.Err_None);
            }
            catch (Exception)
            {
                IsDeviceConnected = false;
                return (ErrorStatus_En_t.Err_DeviceNotFound);
            }
        }

        /// <summary>
        /// Disconnect already connect/open device.
        /// </summary>
        public static ErrorStatus_En_t DisconnectDevice()
        {
            // Stop is sent first, while writer is still open. A failed stop does not prevent the
            // close that follows.
            SendStop_Command();
            try
            {
                // Throws when no device is connected, and the catch then returns Err_AccessDenied.
                // It also throws when rxThread was never started, at the Join below.
                if (MyUsbDevice.IsOpen)
                {
                    IUsbDevice wholeUsbDevice = MyUsbDevice as IUsbDevice;
                    if (wholeUsbDevice != null)
                    {
                        wholeUsbDevice.ReleaseInterface(0);
                    }
                    MyUsbDevice.Close();
                }
                MyUsbDevice = null;
                // Frees library-wide resources, so using the device again needs a new
                // ConnectDevice call.
                UsbDevice.Exit();
                IsDeviceConnected = false;
                // Raised after the device is closed. RXThread sees it at the top of its next pass,
                // and Join waits for that pass to finish.
                NeedToExitThread = true;
                // a receive callback that disconnects must not wait for its own thread
                if (Thread.CurrentThread != rxThread)
                {
                    rxThread.Join();
                }
                return (ErrorStatus_En_t.Err_None);
            }
            catch
            {
                IsDeviceConnected = false;
                return (ErrorStatus_En_t.Err_AccessDenied);
            }
        }

        /// <summary>
        /// Resets the reporting endpoint only for Win32 error number 0x1F and only while a device
        /// is open; all other errors are ignored.
        /// </summary>
        private static void UsbDevice_UsbErrorEvent(object sender, UsbError e)
        {
            if (sender is UsbEndpointBase && e.Win32ErrorNumber == 0x1F && MyUsbDevice.IsOpen)
            {
                ((UsbEndpointBase)sender).Reset();
            }
        }
        #endregion

        #region USB Callback Interface

        /// <summary>
        /// Runs on the library's reader thread for each packet and does all buffering under
        /// _LockObj. Raw responses are recognised first by their first byte. The switch then
        /// handles CONFIG, DATA and ERROR packets, and packets with any other first byte are
        /// dropped.
        /// </summary>
        private static void OnRxEndPointData(object sender, EndpointDataEventArgs e)
        {
            lock (_LockObj)
            {
                // First bytes 0x71 to 0x77 form one raw kind and 0x7F the other. Copies are capped
                // at 4096 bytes, and bytes past e.Count keep their old contents.
                if (e.Buffer[0] > 0x70 && e.Buffer[0] < 0x78)
                {
                    Buffer.BlockCopy(e.Buffer, 0, UsbRawRespBuffer, 0, Math.Min(e.Count, UsbRawRespBuffer.Length));
                    IsUsbRawPosRespRecieved = true;
                }
                else if (e.Buffer[0] == 0x7F)
                {
                    Buffer.BlockCopy(e.Buffer, 0, UsbRawRespBuffer, 0, Math.Min(e.Count, UsbRawRespBuffer.Length));
                    IsUsbRawPenRespRecieved = true;
                }

                switch (e.Buffer[0])
                {
                    case sBus.CONFIG_FRAME:
                        {
                            // Only the first 4 bytes are kept: the echoed command at index 1 and a
                            // 16-bit value at indexes 2 and 3.
                            Buffer.BlockCopy(e.Buffer, 0, UsbRespBuffer, 0, Math.Min(e.Count, UsbRespBuffer.Length));
                            IsUsbRespRecieved = true;
                        }
                        break;
                    case sBus.DATA_FRAME:
                        {
                            if (e.Count >= USB_FRAME_HEADER_LEN)
                            {
                                // Example: header bytes 2 and 3 of 0x00 and 0x02 give 2 rows,
                                // which need 46 payload bytes and at least 50 received bytes.
                                Int32 NumOfFrames_s32 = e.Buffer[USB_FRAME_LEN_HB] << 8 | e.Buffer[USB_FRAME_LEN_LB];
                                Int32 actual_len_s32 = NumOfFrames_s32 * USB_DATA_FRAME_LEN;

                                // Drops the whole packet, including any second block, when the
                                // declared rows overrun the received bytes or the 4096-byte
                                // staging buffer.
                                if (actual_len_s32 + USB_FRAME_HEADER_LEN > e.Count || actual_len_s32 > MAX_USB_BUF_LEN)
                                {
                                    break;
                                }

                                Byte[] tempBuffer = new byte[MAX_USB_BUF_LEN];
                                Buffer.BlockCopy(e.Buffer, USB_FRAME_HEADER_LEN, tempBuffer, 0, actual_len_s32);

                                // A packet may carry a second header-plus-rows block right after
                                // the first. With 2 rows first, the second header starts at 50,
                                // its count sits at 52 and 53, and its rows start at 54; they are
                                // appended after the first 46 bytes.
                                if (e.Count > (actual_len_s32 + USB_FRAME_HEADER_LEN))
                                {
                                    if (actual_len_s32 + USB_FRAME_HEADER_LEN + USB_FRAME_HEADER_LEN <= e.Count)
                                    {
                                        Int32 NumOfFrames2_s32 = e.Buffer[actual_len_s32 + USB_FRAME_HEADER_LEN + USB_FRAME_LEN_HB] << 8 | e.Buffer[actual_len_s32 + USB_FRAME_HEADER_LEN + USB_FRAME_LEN_LB];
                                        Int32 actual_len2_s32 = NumOfFrames2_s32 * USB_DATA_FRAME_LEN;
                                        // The second block is taken only if it fits inside the
                                        // packet and both blocks together fit in 4096 bytes;
                                        // otherwise only the first block is stored.
                                        if (actual_len_s32 + USB_FRAME_HEADER_LEN + USB_FRAME_HEADER_LEN + actual_len2_s32 <= e.Count &&
                                            actual_len_s32 + actual_len2_s32 <= MAX_USB_BUF_LEN)
                                        {
                                            Buffer.BlockCopy(e.Buffer, actual_len_s32 + USB_FRAME_HEADER_LEN + USB_FRAME_HEADER_LEN, tempBuffer, actual_len_s32, actual_len2_s32);
                                            NumOfFrames_s32 = NumOfFrames_s32 + NumOfFrames2_s32;
                                        }
                                    }
                                }

                                // Rows are stored in order at RowNum, which wraps from 999 back to
                                // 0.
                                for (Int32 rows = 0; rows < NumOfFrames_s32; rows++)
                                {
                                    for (Int32 cols = 0; cols < USB_DATA_FRAME_LEN; cols++)
                                    {
                                        UsbRawBuffer[RowNum, cols] = tempBuffer[cols + rows * USB_DATA_FRAME_LEN];
                                    }
                                    RowNum = (RowNum + 1) % TOTAL_NUM_OF_FRAMES;
                                }
                                // Set even for a count of zero; RXThread then finds no new rows
                                // and only clears the flag.
                                IsFrameRecieved = true;
                            }
                        }
                        break;
                    case sBus.ERROR_FRAME:
                        {
                            // An error packet needs 7 bytes: channel in the low nibble of byte 2,
                            // then the flag, bus state, RX and TX error counters in bytes 3 to 6.
                            if (e.Count < 7)
                            {
                                break;
                            }
                            // the row may still hold an earlier data frame: no id, dlc or data of its own
                            Array.Clear(UsbRawBuffer, RowNum * USB_DATA_FRAME_LEN, USB_DATA_FRAME_LEN);

                            // Stored in the same row layout as data frames, so RXThread decodes
                            // both kinds the same way.
                            UsbRawBuffer[RowNum, CAN_CHANNEL_INDEX] = (byte)(e.Buffer[2] & 0x0F);

                            UsbRawBuffer[RowNum, CAN_FLAG_INDEX] = e.Buffer[3];

                            UsbRawBuffer[RowNum, CAN_BUS_STATE_INDEX] = e.Buffer[4];

                            UsbRawBuffer[RowNum, CAN_RX_ERR_INDEX] = e.Buffer[5];

                            UsbRawBuffer[RowNum, CAN_TX_ERR_INDEX] = e.Buffer[6];
                            // full data frame is filled now increment row number
                            RowNum = (RowNum + 1) % TOTAL_NUM_OF_FRAMES;
                            IsFrameRecieved = true;
                        }
                        break;
                }
            }
        }
        #endregion

        #region Background Thread

        /// <summary>
        /// Loops until NeedToExitThread is set. Each pass sleeps, polls the gateway in CAN mode,
        /// and copies new ring rows into a local 200-row array under the lock. It then decodes and
        /// dispatches those rows after releasing the lock, so slow callbacks do not hold up the USB
        /// callback. Raw responses are dispatched last, at most one per pass.
        /// </summary>
        private static void RXThread()
        {
            Byte[,] dataRecieved = new byte[200, USB_DATA_FRAME_LEN];
            while (!NeedToExitThread)
            {
                Thread.Sleep(ModeDelayMs_s32);

                if (drvSel == sDrvSel_En_t.DRV_CAN)
                {
                    // Asks the gateway for buffered frames. The send status is not checked, and
                    // the reply is handled by OnRxEndPointData.
                    SendMsgToUSB(GetFrameCmd);
                }

                if (IsFrameRecieved)
                {
                    Byte[] tempBuffer = new Byte[USB_DATA_FRAME_LEN];
                    Int32 count = 0;
                    // temporary store up to 200 frames in local variable if more arrives they will be lost.
                    lock (_LockObj)
                    {
                        // Counts pending rows across the wrap: rxHead 998 and RowNum 3 give 1000 -
                        // 998 + 3 = 5, and equal indexes give 0.
                        Int32 temp = RowNum - rxHead < 0 ? TOTAL_NUM_OF_FRAMES - rxHead + RowNum : RowNum - rxHead;
                        if (temp > 0)
                        {
                            // At most 200 rows are taken per pass, and rxHead advances only past
                            // the rows actually copied.
                            count = temp < 200 ? temp : 200;
                            for (Int32 rows = 0; rows < count; rows++)
                            {
                                for (Int32 cols = 0; cols < USB_DATA_FRAME_LEN; cols++)
                                {
                                    dataRecieved[rows, cols] = UsbRawBuffer[rxHead, cols];
                                }
                                rxHead = (rxHead + 1) % TOTAL_NUM_OF_FRAMES;
                            }
                        }
                        // Cleared even when rows remain beyond the 200 taken; those rows stay in
                        // the ring until the callback sets the flag again.
                        IsFrameRecieved = false;
                    }
                    for (Int32 rows = 0; rows < count; rows++)
                    {
                        for (Int32 cols = 0; cols < USB_DATA_FRAME_LEN; cols++)
                        {
                            tempBuffer[cols] = dataRecieved[rows, cols];
                        }

                        sBus.CANFrame recvFrame = new sBus.CANFrame();

                        // Multi-byte fields are read big-endian: the timestamp from bytes 4 to 7
                        // and the ID from bytes 10 to 13, so bytes 00 00 01 23 give ID 0x123.
                        recvFrame.msg.chNum = (Byte)(tempBuffer[CAN_CHANNEL_INDEX] & 0x0F);
                        recvFrame.chipState.busStatus_u8 = tempBuffer[CAN_BUS_STATE_INDEX];
                        recvFrame.chipState.rxErrorCounter_u8 = tempBuffer[CAN_RX_ERR_INDEX];
                        recvFrame.chipState.txErrorCounter_u8 = tempBuffer[CAN_TX_ERR_INDEX];
                        // The cast to UInt32 keeps the bit pattern when byte 4 is 0x80 or more,
                        // and the upper 32 bits of timestamp stay zero.
                        recvFrame.msg.timestamp = (UInt32)((tempBuffer[CAN_TIMESTAMP_INDEX_B3] << 24) +
                                                        (tempBuffer[CAN_TIMESTAMP_INDEX_B2] << 16) +
                                                        (tempBuffer[CAN_TIMESTAMP_INDEX_B1] << 8) +
                                                        tempBuffer[CAN_TIMESTAMP_INDEX_B0]);
                        recvFrame.msg.dlc = tempBuffer[CAN_DLC_INDEX];
                        recvFrame.msg.ide = tempBuffer[CAN_IDE_INDEX];
                        recvFrame.msg.id = (UInt32)(tempBuffer[CAN_ID_INDEX_HBHN] << 24 | tempBuffer[CAN_ID_INDEX_HBLN] << 16 | tempBuffer[CAN_ID_INDEX_LBHN] << 8 | tempBuffer[CAN_ID_INDEX_LBLN]);
                        // rtr is 1 only when the flag byte's upper nibble is exactly 0x40; flag
                        // bytes 0x60 or 0xC0 give 0.
                        recvFrame.msg.rtr = (tempBuffer[CAN_FLAG_INDEX] & 0xF0) == CAN_MSG_FLAG_REMOTE_FRAME ? (byte)0x01 : (byte)0x00;
                        Byte[] data = new byte[sizeof(UInt64)];
                        Array.Clear(data, 0, sizeof(UInt64));
                        // Only DLC bytes, capped at 8, are copied, so unused bytes stay zero.
                        // BitConverter then reads them in host byte order: on a little-endian
                        // host, bytes 11 22 with DLC 2 give 0x2211.
                        Buffer.BlockCopy(tempBuffer, CAN_DATA_START_INDEX, data, 0, Math.Min((Int32)recvFrame.msg.dlc, sizeof(UInt64)));

                        recvFrame.msg.data = BitConverter.ToUInt64(data, 0);

                        // Runs the registered callbacks synchronously on this thread, outside the
                        // lock.
                        ReceiveCallBack(recvFrame);
                    }
                }

                // Only one raw kind is dispatched per pass. The array passed on is the shared
                // buffer itself, which holds the most recent raw response.
                if (IsUsbRawPosRespRecieved)
                {
                    IsUsbRawPosRespRecieved = false;
                    USBReceiveCallBack(UsbRawRespBuffer);
                }
                else if (IsUsbRawPenRespRecieved)
                {
                    IsUsbRawPenRespRecieved = false;
                    USBReceiveCallBack(UsbRawRespBuffer);
                }
            }
        }

        #endregion

        #region CAN Receive Callback Interface
        /// <summary>
        /// A second registration for the same ID is chained onto the existing delegate, so both run
        /// for each frame. Dispatch looks only at the CAN ID, not the channel.
        /// </summary>
        public static void RegisterRxCallBack(uint ID, sBus.DelegateCANDrvRxCallback RxCallbackFptr, uint can_channel = CAN_CHANNEL1)
        {
            if (DictCANDrvDelegates.ContainsKey(ID))
            {
                DictCANDrvDelegates[ID] = DictCANDrvDelegates[ID] + new DelegateCANDrvRxCallback(RxCallbackFptr);
            }
            else
            {
                DictCANDrvDelegates.Add(ID, new DelegateCANDrvRxCallback(RxCallbackFptr));
            }
        }

        /// <summary>
        /// Keyed by the first byte of a raw response, with the same chaining as RegisterRxCallBack.
        /// </summary>
        public static void RegisterUSBRxCallBack(uint StartOfFrame, sBus.DelegateUSBDrvRxCallback RxCallbackFptr) {
            if (DictUSBDrvDelegates.ContainsKey(StartOfFrame))
            {
                DictUSBDrvDelegates[StartOfFrame] = DictUSBDrvDelegates[StartOfFrame] + new DelegateUSBDrvRxCallback(RxCallbackFptr);
            }
            else
            {
                DictUSBDrvDelegates.Add(StartOfFrame, new DelegateUSBDrvRxCallback(RxCallbackFptr));
            }
        }

        /// <summary>
        /// Removes every callback registered for the ID at once; an unknown ID is ignored.
        /// </summary>
        public static void UnRegisterRxCallBack(uint ID, uint chNum)
        {
            if (DictCANDrvDelegates.ContainsKey(ID))
            {
                DictCANDrvDelegates.Remove(ID);
            }
        }

        /// <summary>
        /// Removes every callback for that first byte; an unknown key is ignored.
        /// </summary>
        public static void UnRegisterUSBRxCallBack(uint startByte)
        {
            if (DictUSBDrvDelegates.ContainsKey(startByte))
            {
                DictUSBDrvDelegates.Remove(startByte);
            }
        }

        /// <summary>
        /// Looks up by the decoded ID alone. Frames with no registered ID are dropped, and rows
        /// from error packets arrive under ID 0.
        /// </summary>
        public static void ReceiveCallBack(sBus.CANFrame rxMsg)
        {
            UInt32 lookupKey = rxMsg.msg.id;
            DelegateCANDrvRxCallback ReceiveFunction;

            if (DictCANDrvDelegates.TryGetValue(lookupKey, out ReceiveFunction))
            {
                if (ReceiveFunction != null)
                {
                    ReceiveFunction(rxMsg);
                }
            }
        }

        /// <summary>
        /// Handlers receive the whole 4096-byte shared buffer, not only the bytes received.
        /// </summary>
        public static void USBReceiveCallBack(Byte[] rxMsg)
        {
            DelegateUSBDrvRxCallback ReceiveFunction;

            // All have different start of frame 0x70-0x7F
            UInt32 lookupKey = rxMsg[0];

            if (DictUSBDrvDelegates.TryGetValue(lookupKey, out ReceiveFunction))
            {
                if (ReceiveFunction != null)
                {
                    ReceiveFunction(rxMsg);
                }
            }
        }
        #endregion

        #region Sending Command to Device

        /// <summary>
        /// Start Communication with USB device
        /// </summary>
        public static ErrorStatus_En_t SendStart_Command()
        {
            // Sends CONFIG_FRAME, START_STOP_COMMUNICATION_CMD and START_FLAG with a 5-second
            // write timeout. Any error code other than None, or any exception, gives
            // Err_UnknownError.
            Int32 bytesWritten;
            Byte[] cmd = new byte[3];
            cmd[0] = CONFIG_FRAME;
            cmd[1] = START_STOP_COMMUNICATION_CMD;
            cmd[2] = START_FLAG;
            try
            {
                ErrorCode ec = writer.Write(cmd, 5000, out bytesWritten);
                if (ec != ErrorCode.None)
                {
                    return (ErrorStatus_En_t.Err_UnknownError);
                }
                return ErrorStatus_En_t.Err_None;
            }
            catch (Exception)
            {
                return (ErrorStatus_En_t.Err_UnknownError);
            }
        }

        /// <summary>
        /// End Communication with USB device
        /// </summary>
        public static ErrorStatus_En_t SendStop_Command()
        {
            // Same packet as SendStart_Command with STOP_FLAG as the third byte.
            Int32 bytesWritten;
            Byte[] cmd = new byte[3];
            cmd[0] = CONFIG_FRAME;
            cmd[1] = START_STOP_COMMUNICATION_CMD;
            cmd[2] = STOP_FLAG;

            try
            {
                ErrorCode ec = writer.Write(cmd, 5000, out bytesWritten);
                if (ec != ErrorCode.None)
                {
                    return (ErrorStatus_En_t.Err_UnknownError);
                }
                return ErrorStatus_En_t.Err_None;
            }
            catch (Exception)
            {
                return (ErrorStatus_En_t.Err_UnknownError);
            }
        }

        /// <summary>
        /// Send command to configure CAN baudrate
        /// </summary>
        /// <param name="baud">Baudrate 0: 125Kbps, 1: 250Kbps, 2: 500Kbps, 3: 1Mbps</param>
        public static ErrorStatus_En_t ConfigureBaudrate(sCANBaudRate_En_t baud)
        {
            // The payload is the enum value, 0 to 3, and no reply from the device is awaited.
            Int32 bytesWritten;
            Byte[] cmd = new byte[3];
            cmd[0] = CONFIG_FRAME;
            cmd[1] = SET_BAUD_RATE_CMD;
            cmd[2] = (byte)baud;
            try
            {
                ErrorCode ec = writer.Write(cmd, 5000, out bytesWritten);
                if (ec != ErrorCode.None)
                {
                    return (ErrorStatus_En_t.Err_UnknownError);
                }
                return ErrorStatus_En_t.Err_None;
            }
            catch (Exception)
            {
                return (ErrorStatus_En_t.Err_UnknownError);
            }
        }

        public static UInt32 GetBaudrate()
        {
            // Waits a fixed 10 ms for OnRxEndPointData to store the reply, then reads bytes 2 and
            // 3 big-endian, so 0x01 and 0xF4 give 500. Returns 0 when the write fails or throws,
            // or when the stored reply echoes a different command.
            Int32 bytesWritten;
            UInt32 CANBaudrate_u32 = 0;
            Byte[] cmd = new byte[2];
            cmd[0] = CONFIG_FRAME;
            cmd[1] = GET_BAUD_RATE_CMD;

            try
            {
                ErrorCode ec = writer.Write(cmd, 5000, out bytesWritten);
                if (ec == ErrorCode.None)
                {
                    Thread.Sleep(10);

                    if (IsUsbRespRecieved && (UsbRespBuffer[1] == GET_BAUD_RATE_CMD))
                    {
                        CANBaudrate_u32 = (UInt32)(UsbRespBuffer[USB_FRAME_LEN_HB] << 8 | UsbRespBuffer[USB_FRAME_LEN_LB]);
                    }
                }

                return CANBaudrate_u32;
            }
            catch (Exception)
            {
                return CANBaudrate_u32;
            }
        }

        /// <summary>
        /// ErrCnt must hold at least 2 bytes. They receive reply bytes 2 and 3 as they are, and
        /// stay unchanged when the write fails or the stored reply belongs to another command.
        /// </summary>
        public static void GetErrorCount(ref Byte[] ErrCnt)
        {
            Int32 bytesWritten;
            Byte[] cmd = new byte[2];
            cmd[0] = CONFIG_FRAME;
            cmd[1] = GET_ERROR_COUNT;
            try
            {
                ErrorCode ec = writer.Write(cmd, 5000, out bytesWritten);
                if (ec == ErrorCode.None)
                {
                    Thread.Sleep(10);

                    if (IsUsbRespRecieved && UsbRespBuffer[1] == GET_ERROR_COUNT)
                    {
                        ErrCnt[0] = UsbRespBuffer[USB_FRAME_LEN_HB];
                        ErrCnt[1] = UsbRespBuffer[USB_FRAME_LEN_LB];
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        public static ErrorStatus_En_t SendMsgToUSB(CanMsg CAN_message)
        {
            Int32 bytesWritten;
            List<Byte> UsbData = new List<byte>(16);

            // BitConverter yields host byte order, and the reversal makes the ID big-endian on a
            // little-endian host: 0x123 becomes 00 00 01 23, the order RXThread decodes.
            Byte[] IdNew = BitConverter.GetBytes(CAN_message.id);
            Array.Reverse(IdNew);

            // The packet is 17 bytes: DATA_FRAME, PC_ID, IDE, 4 ID bytes, DLC, flag and 8 data
            // bytes. All 8 data bytes are sent whatever the DLC.
            UsbData.Add(DATA_FRAME);
            UsbData.Add(PC_ID);
            UsbData.Add(CAN_message.ide);
            UsbData.AddRange(IdNew);
            UsbData.Add(CAN_message.dlc);
            UsbData.Add(Convert.ToByte(CAN_message.rtr == 1 ? CAN_MSG_FLAG_REMOTE_FRAME : 0x00));
            // Data bytes are in host byte order, matching how RXThread rebuilds data with
            // BitConverter.
            UsbData.AddRange(BitConverter.GetBytes(CAN_message.data));

            try
            {
                ErrorCode ec = writer.Write(UsbData.ToArray(), 5000, out bytesWritten);
                if (ec != ErrorCode.None)
                {
                    return (ErrorStatus_En_t.Err_UnknownError);
                }
                return ErrorStatus_En_t.Err_None;
            }
            catch (Exception)
            {
                return (ErrorStatus_En_t.Err_UnknownError);
            }
        }

        /// <summary>
        /// Writes the bytes unchanged with a 5-second timeout; RXThread uses it to send the
        /// READ_CMD poll.
        /// </summary>
        public static ErrorStatus_En_t SendMsgToUSB(Byte[] data)
        {
            try
            {
                Int32 bytesWritten;
                ErrorCode ec = writer.Write(data, 5000, out bytesWritten);
                if (ec != ErrorCode.None)
                {
                    return (ErrorStatus_En_t.Err_UnknownError);
                }
                return ErrorStatus_En_t.Err_None;
            }
            catch (Exception)
            {
                return (ErrorStatus_En_t.Err_UnknownError);
            }
        }
        #endregion
        /// <summary>
        /// Set delay to 100ms in RX thread
        /// </summary>
        public static void EnableMonitoringMode()
        {
            // RXThread reads this value at each sleep, so the new delay applies from its next
            // pass.
            ModeDelayMs_s32 = 100;
        }
        /// <summary>
        /// Set delay to 10ms in RX thread
        /// </summary>
        public static void EnableProtocolMode()
        {
            // A 10 ms gap between passes polls and dispatches ten times as often as monitoring
            // mode's 100 ms.
            ModeDelayMs_s32 = 10;
        }
        #endregion Functions
    }

}
