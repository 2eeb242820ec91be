using System;

namespace norsarioSuiyi
{
    /// <summary>
    /// Shared helpers of the configuration program: the device record and the conversions the
    /// protocol engine uses for versions, MAC strings and hex payloads.
    /// </summary>
    class wanisharetoall
    {
        /// <summary>
        /// One device as found by a search; a value type, so the device list keeps copies.
        /// </summary>
        public struct this_info_t
        {
            public int deviceType;
            public UInt32 pid;
            public string version;
            public string mac;
            public string name;
            public string sn;
            public bool md5actvie;
            public bool dfumode;
            public byte batteryValue;
            public byte hostIndex;
        }

        /// <summary>
        /// The four bytes, most significant first, as decimal numbers: 0x01020304 gives "1.2.3.4".
        /// </summary>
        public static string get_versionString(UInt32 version)
        {
            return (version >> 24) + "." + ((version >> 16) & 0xff) + "." + ((version >> 8) & 0xff) + "." + (version & 0xff);
        }

        /// <summary>
        /// Two upper-case hex digits a byte, no separator: {0xA1, 0x0B} gives "A10B".
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// The reverse of ToHexString, either case; a trailing odd digit is ignored.
        /// </summary>
        public static byte[] hexStringToBytes(string hexString)
        {
            byte[] bytes = new byte[hexString.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
