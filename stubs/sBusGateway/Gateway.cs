// Stand-in for the sBus USB-CAN gateway device, which these machines do not have: it plugs into the
// in-process bus of stubs/LibUsbDotNet and speaks the device side of the protocol that sBus.cs defines.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using LibUsbDotNet.Main;

namespace sBusGateway
{
    public class Gateway : UsbRegistry
    {
        private const Int32 FRAME_LEN = 23;
        private const Int32 FRAMES_PER_HEADER = 18;
        private static readonly UInt16[] BitratesKbps = { 125, 250, 500, 1000 };

        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Queue<Byte[]> frames = new Queue<Byte[]>();
        private Byte[] pendingError;
        private Byte busState;
        private Byte rec;
        private Byte tec;

        /// <summary>
        /// Plugs the gateway in.
        /// </summary>
        public Gateway(UInt16 vid, UInt16 pid, String serial) : base(vid, pid, serial)
        {
        }

        public Boolean Started { get; private set; }
        public UInt16 BitrateKbps { get; private set; } = 500;
        public Int32 Polls { get; private set; }

        /// <summary>
        /// Another node on the bus sends this frame.
        /// </summary>
        public void PutOnBus(UInt32 id, Byte[] data, Byte ide = 0, Boolean rtr = false)
        {
            lock (this) Queue(id, ide, (Byte)data.Length, rtr, 0x01, data, 0);
        }

        /// <summary>
        /// The CAN controller reports an error and keeps these counters.
        /// </summary>
        public void BusError(Byte busState, Byte rec, Byte tec)
        {
            lock (this)
            {
                this.busState = busState;
                this.rec = rec;
                this.tec = tec;
                if (Started)
                {
                    pendingError = new Byte[] { 0x22, 0x01, 0x01, 0x80, busState, rec, tec };
                }
            }
        }

        /// <summary>
        /// Halts the OUT endpoint until the host resets it.
        /// </summary>
        public void Stall()
        {
            lock (this) Halted = true;
        }

        protected override IEnumerable<Byte[]> Answer(Byte[] data)
        {
            List<Byte[]> answer = new List<Byte[]>();
            if (data[0] == 0x21 && data[1] == 0x07)
            {
                Started = data[2] == 1;
            }
            else if (data[0] == 0x21 && data[1] == 0x04)
            {
                BitrateKbps = BitratesKbps[data[2]];
            }
            else if (data[0] == 0x21 && data[1] == 0x05)
            {
                answer.Add(new Byte[] { 0x21, 0x05, (Byte)(BitrateKbps >> 8), (Byte)BitrateKbps });
            }
            else if (data[0] == 0x21 && data[1] == 0x06)
            {
                answer.Add(new Byte[] { 0x21, 0x06, rec, tec });
            }
            else if (data[0] == 0x20 && data[1] == 0x02)
            {
                // ide, id big-endian, dlc, flag, data bytes as the host sent them
                Queue(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(3)), data[2], data[7], data[8] == 0x40, 0x02, data, 9);
            }
            else if (data[0] == 0x03 && data[1] == 0x01)
            {
                Polls++;
                if (pendingError != null)
                {
                    answer.Add(pendingError);
                    pendingError = null;
                }
                List<Byte> transfer = new List<Byte>();
                for (Int32 header = 0; header < 2 && (header == 0 || frames.Count > 0); header++)
                {
                    Int32 n = Math.Min(frames.Count, FRAMES_PER_HEADER);
                    transfer.AddRange(new Byte[] { 0x20, 0x01, (Byte)(n >> 8), (Byte)n });
                    for (Int32 i = 0; i < n; i++)
                    {
                        transfer.AddRange(frames.Dequeue());
                    }
                }
                answer.Add(transfer.ToArray());
            }
            else if (data[0] >= 0x70 && data[0] <= 0x7F)
            {
                answer.Add((Byte[])data.Clone());
            }
            return answer;
        }

        /// <summary>
        /// Queues a frame for the host while started; origin 0x01: seen from another node, 0x02: sent by the gateway.
        /// </summary>
        private void Queue(UInt32 id, Byte ide, Byte dlc, Boolean rtr, Byte origin, Byte[] data, Int32 dataStart)
        {
            if (!Started)
            {
                return;
            }
            Byte[] frame = new Byte[FRAME_LEN];
            frame[0] = 0x01;
            frame[1] = busState;
            frame[2] = rec;
            frame[3] = tec;
            // timestamp in 25 us units since the gateway was plugged in
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4), (UInt32)(clock.Elapsed.Ticks / 250));
            frame[8] = dlc;
            frame[9] = ide;
            BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(10), id);
            frame[14] = (Byte)((rtr ? 0x40 : 0x20) | origin);
            Array.Copy(data, dataStart, frame, 15, Math.Min(8, data.Length - dataStart));
            frames.Enqueue(frame);
        }
    }
}
