// Stand-in for the device: a wireless mouse or keyboard behind its USB receiver. No such device
// is on these machines, so this class takes the reports norsarioDevice sends and answers them from
// its own state, by command code, whichever delegate a report left through.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static pelbenix.norsarioDevice;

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
        public string name = "Wireless Mouse";
        public string sn = "SN0001";
        public byte[] host_config = pattern(100, 3);
        public byte[] flash = pattern(32768, 5);
        public byte[][] macro_keys = Enumerable.Range(0, 16).Select(slot => new byte[128]).ToArray();

        private Queue<byte[]> replies = new Queue<byte[]>();

        // By SYSTEM_USB_CMD_TYPE: the size of each record and the command of its read reply.
        static readonly int[] record_sizes = { 20, 0, 130, 41, 28, 646, 36 };
        static readonly DEVICE_CMD_T[] read_acks = { DEVICE_CMD_T.DEVICE_STATE_NOTIFY, 0, DEVICE_CMD_T.BUTTONS_DATA_ACK, DEVICE_CMD_T.PERFORMANCE_DATA_ACK, DEVICE_CMD_T.LIGHTING_DATA_ACK, DEVICE_CMD_T.MACROS_DATA_ACK, DEVICE_CMD_T.PROFILES_NAME_ACK };
        private Dictionary<(int, int), byte[]> records = new Dictionary<(int, int), byte[]>();
        private byte[] write_data;
        private int write_count;

        /// <summary>
        /// Takes one report as either delegate of norsarioDevice sends it and queues the answers.
        /// </summary>
        public bool data_Send(byte[] txData)
        {
            switch (txData[0])
            {
                case (byte)DEVICE_CMD_T.DEVICE_ERROR_INDEX_ACK:
                    // taken without an answer
                    break;
                case (byte)DEVICE_CMD_T.DEVICE_FIND_CMD:
                    reply(new byte[] { (byte)DEVICE_CMD_T.DEVICE_FIND_CMD_ACK }, find_Fields());
                    break;
                case (byte)DEVICE_CMD_T.DEVICE_INFO_NAME_CMD:
                    device_Reply(txData, counted(name));
                    break;
                case (byte)DEVICE_CMD_T.DEVICE_INFO_NAME_UPDATECMD:
                    // A queued frame [cmd, MAC 5, maxSize, index lo, index hi, len, payload]; the
                    // payload of DEVICE_INFO_NAME_UPDATECMD is [n, n UTF-8 bytes].
                    name = Encoding.UTF8.GetString(txData, 11, txData[10]);
                    reply(new byte[] { (byte)DEVICE_CMD_T.DEVICE_INFO_NAME_UPDATECMD_ACK, txData[7], txData[8] });
                    break;
                case (byte)DEVICE_CMD_T.DEVICE_INFO_SN_CMD:
                    device_Reply(txData, counted(sn));
                    break;
                case (byte)DEVICE_CMD_T.DEVICE_HOST_CONFIG_READ:
                    device_Reply(txData, host_config);
                    break;
                case (byte)DEVICE_CMD_T.DEVICE_FLASH_CONFIG_READ:
                    // [..., table_Start LE32, table_Size LE32]
                    int start = (int)BinaryPrimitives.ReadUInt32LittleEndian(txData.AsSpan(9));
                    device_Reply(txData, flash[start..(start + (int)BinaryPrimitives.ReadUInt32LittleEndian(txData.AsSpan(13)))]);
                    break;
                case (byte)DEVICE_CMD_T.DEVICE_MACROKEY_UPDATE:
                    // [cmd, MAC 5, maxSize, slot, offset, len, data]
                    Array.Copy(txData, 10, macro_keys[txData[7]], txData[8], txData[9]);
                    reply(new byte[] { (byte)DEVICE_CMD_T.DEVICE_MACROKEY_UPDATEE_ACK, txData[7], txData[8] });
                    break;
                case < (byte)DEVICE_CMD_T.FIND_DEVICES_CMD:
                    reply(new byte[] { (byte)(txData[0] + 1), txData[7], txData[8] });
                    break;
                case (byte)DEVICE_CMD_T.FIND_DEVICES_CMD:
                    driver_Reply(DEVICE_CMD_T.FIND_DEVICES_CMD_ACK, find_Fields());
                    break;
                case (byte)DEVICE_CMD_T.OPEN_DEVICE_DRIVER_PIPE:
                    // The pipe opens only for this device's MAC; MAC and pipe ID are echoed.
                    if (txData.AsSpan(2, 5).SequenceEqual(mac))
                    {
                        driver_Reply(DEVICE_CMD_T.OPEN_DEVICE_DRIVER_PIPE_ACK, txData[2..8]);
                    }
                    break;
                case (byte)DEVICE_CMD_T.SYSTEM_USB_CMD:
                    // [cmd, 0x81, type, profile, type index, index]: the whole record is answered.
                    driver_Reply(read_acks[txData[2]], record(txData[2], txData[3]));
                    break;
                case >= (byte)DEVICE_CMD_T.BUTTON_DATA_UPDATE and <= (byte)DEVICE_CMD_T.SURFACE_TUNING_CMD:
                    write_Packet(txData);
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

        // A write packet: [cmd, 0x80|count on the first packet else its index, 62 data bytes],
        // each acked by USB_ACK; the data is applied once the last packet is in.
        void write_Packet(byte[] txData)
        {
            int index = txData[1];
            if ((txData[1] & 0x80) != 0)
            {
                index = 0;
                write_count = txData[1] & 0x7F;
                write_data = new byte[write_count * 62];
            }
            Array.Copy(txData, 2, write_data, index * 62, 62);
            reply(new byte[] { (byte)DEVICE_CMD_T.USB_ACK_CMD, 0x81, txData[0], txData[1], 0 });
            if (index == write_count - 1)
            {
                write_Apply(txData[0], write_data);
            }
        }

        // The zero padding of the last packet falls outside the fields written.
        void write_Apply(byte cmd, byte[] data)
        {
            switch ((DEVICE_CMD_T)cmd)
            {
                case DEVICE_CMD_T.BUTTON_DATA_UPDATE:
                    // profile, button index, 8-byte entry; entries follow two leading bytes
                    Array.Copy(data, 2, record(2, data[0]), 2 + data[1] * 8, 8);
                    break;
                case DEVICE_CMD_T.MACROS_NAME_UPDATE:
                    // profile, macro index, UTF-8 name into the 34-byte name field at byte 3
                    Array.Copy(data, 2, record(5, data[0]), 3, 34);
                    break;
                case DEVICE_CMD_T.DATA_CLEAR_CMD:
                    // clear: type, profile, index
                    records[(data[0], data[1])] = new byte[record_sizes[data[0]]];
                    break;
                case DEVICE_CMD_T.DATA_RESET_CMD:
                    // reset: the record is built again with its first values
                    records.Remove((data[0], data[1]));
                    break;
                case DEVICE_CMD_T.SURFACE_TUNING_CMD:
                    // surface tuning: the result carries the two bytes of the request
                    reply(new byte[] { (byte)DEVICE_CMD_T.SURFACE_TUNING_ACK, 0x81, 0, data[0], data[1] });
                    break;
                default:
                    // BUTTONS_DATA_UPDATE to PROFILES_NAME_UPDATE; MACROS_NAME_UPDATE is served above
                    int type = new int[] { 2, 3, 4, 5, 0, 6 }[cmd - (byte)DEVICE_CMD_T.BUTTONS_DATA_UPDATE];
                    Array.Copy(data, record(type, data[0]), record_sizes[type]);
                    break;
            }
        }

        // Device path: [ack | 0x80 on the last packet, index lo, index hi, len, data]; packet i
        // carries the bytes at i*maxSize of the whole, maxSize as the request names it.
        void device_Reply(byte[] txData, byte[] whole)
        {
            int maxSize = txData[6];
            int offset = (txData[7] | (txData[8] << 8)) * maxSize;
            byte[] data = whole.Skip(offset).Take(maxSize).ToArray();
            byte ack = (byte)((txData[0] + 1) | (offset + maxSize >= whole.Length ? 0x80 : 0));
            reply(new byte[] { ack, txData[7], txData[8], (byte)data.Length }, data);
        }

        // [n, n UTF-8 bytes]
        static byte[] counted(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            return new byte[] { (byte)bytes.Length }.Concat(bytes).ToArray();
        }

        static byte[] pattern(int length, int step)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
            {
                data[i] = (byte)(i * step + (i >> 8));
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
        void driver_Reply(DEVICE_CMD_T cmd, byte[] data)
        {
            int count = (data.Length + 61) / 62;
            for (int i = 0; i < count; i++)
            {
                reply(new byte[] { (byte)cmd, (byte)(i == 0 ? 0x80 | count : i) }, data[(i * 62)..Math.Min(data.Length, i * 62 + 62)]);
            }
        }

        void reply(byte[] head, byte[] data = null)
        {
            byte[] report = new byte[64];
            head.CopyTo(report, 0);
            data?.CopyTo(report, head.Length);
            replies.Enqueue(report);
        }
    }
}
