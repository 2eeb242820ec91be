// Stand-in for the device: a wireless mouse or keyboard behind its USB receiver. No such device
// is on these machines, so this class takes the reports norsarioDevice sends and answers them from
// its own state, by command code, whichever delegate a report left through.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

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
                    reply(new byte[] { 65, 0x81 }, find_Fields());
                    break;
                case 66:
                    // The pipe opens only for this device's MAC; MAC and pipe ID are echoed.
                    if (txData.AsSpan(2, 5).SequenceEqual(mac))
                    {
                        reply(new byte[] { 67, 0x81 }, txData[2..8]);
                    }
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

        void reply(byte[] head, byte[] data)
        {
            byte[] report = new byte[64];
            head.CopyTo(report, 0);
            data.CopyTo(report, head.Length);
            replies.Enqueue(report);
        }
    }
}
