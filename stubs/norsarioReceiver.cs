// Stand-in for the device: a wireless mouse or keyboard behind its USB receiver. No such device
// is on these machines, so this class takes the reports norsarioDevice sends and answers them from
// its own state, by command code, whichever delegate a report left through.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace pelbenix
{
    class norsarioReceiver
    {
        public UInt32 pid = 0x00A5B6C7;
        public UInt32 version = 0x01020304;
        public byte flags = 0x01;
        public byte[] mac = new byte[] { 0xC1, 0x22, 0x3A, 0x04, 0x5E };
        public byte battery = 87;
        public byte hostIndex = 1;

        private Queue<byte[]> replies = new Queue<byte[]>();

        // By SYSTEM_USB_CMD_TYPE: the size of each record and the command of its read reply.
        static readonly int[] record_sizes = { 20, 0, 130, 41, 28, 646, 36 };
        static readonly byte[] read_acks = { 69, 0, 70, 71, 72, 73, 74 };
        private Dictionary<(int, int), byte[]> records = new Dictionary<(int, int), byte[]>();

        /// <summary>
        /// Takes one report as either delegate of norsarioDevice sends it and queues the answers.
        /// </summary>
        public bool data_Send(byte[] txData)
        {
            switch (txData[0])
            {
                case 4:
                    reply(new byte[] { 5 }, find_Fields());
                    break;
                case 64:
                    driver_Reply(65, find_Fields());
                    break;
                case 66:
                    // The pipe opens only for this device's MAC; MAC and pipe ID are echoed.
                    if (txData.AsSpan(2, 5).SequenceEqual(mac))
                    {
                        driver_Reply(67, txData[2..8]);
                    }
                    break;
                case 68:
                    // [68, 0x81, type, profile, type index, index]: the whole record is answered.
                    driver_Reply(read_acks[txData[2]], record(txData[2], txData[3]));
                    break;
            }
            return true;
        }

        /// <summary>
        /// The next 64-byte report of the device, or null when none is waiting.
        /// </summary>
        public byte[] rx_Take()
        {
            return replies.Count > 0 ? replies.Dequeue() : null;
        }

        /// <summary>
        /// The record of a type, numbered as SYSTEM_USB_CMD_TYPE, for a profile (one macro record
        /// a profile). It starts with values of its own; the profile leads all but the state.
        /// </summary>
        public byte[] record(int type, int profile)
        {
            if (!records.TryGetValue((type, profile), out byte[] data))
            {
                data = new byte[record_sizes[type]];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = (byte)(type * 40 + profile * 9 + i);
                }
                if (type == 6)
                {
                    // profile, enable, UTF-8 name
                    Array.Clear(data);
                    data[1] = 1;
                    Encoding.UTF8.GetBytes("Profile " + profile).CopyTo(data, 2);
                }
                if (type != 0)
                {
                    data[0] = (byte)profile;
                }
                records[(type, profile)] = data;
            }
            return data;
        }

        // PID LE32, version LE32, flags, MAC 5, battery, host index.
        byte[] find_Fields()
        {
            byte[] fields = new byte[16];
            BinaryPrimitives.WriteUInt32LittleEndian(fields, pid);
            BinaryPrimitives.WriteUInt32LittleEndian(fields.AsSpan(4), version);
            fields[8] = flags;
            mac.CopyTo(fields, 9);
            fields[14] = battery;
            fields[15] = hostIndex;
            return fields;
        }

        // Driver path: [cmd, 0x80|count on the first packet else its index, 62 data bytes].
        void driver_Reply(byte cmd, byte[] data)
        {
            int count = (data.Length + 61) / 62;
            for (int i = 0; i < count; i++)
            {
                reply(new byte[] { cmd, (byte)(i == 0 ? 0x80 | count : i) }, data[(i * 62)..Math.Min(data.Length, i * 62 + 62)]);
            }
        }

        void reply(byte[] head, byte[] data)
        {
            byte[] report = new byte[64];
            head.CopyTo(report, 0);
            data.CopyTo(report, head.Length);
            replies.Enqueue(report);
        }
    }
}
