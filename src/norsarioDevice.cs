/*
 * Runs a request-and-reply protocol with a peripheral over two send paths: device packets built in
 * tx_Process go to delegateDevice_SendData, and driver packets built in driver_data_tx_process go
 * to delegateDevice_DriverSendData. A public start method (open_Device, start_FindDevices, a
 * driver_get_ or driver_update_ method, or add_TxData) sets device_step and starts the resend
 * timer. Each later tx_Process call, from timer_handler or the caller, builds and sends the
 * request for the current step, and the tx_pending slot holds at most one packet in flight.
 * rx_Process frees that slot and sends command codes 64 to 95 to the driver reassembler and all
 * other codes to per-step handlers, which store payloads, raise delegate_cmd_event codes and move
 * device_step on; opening a device reads the name, serial number, host config and flash tables in
 * turn. Every return to DEVICE_STEP_NONE goes through set_newDeviceStep, which zeroes the chunk
 * counters and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace pelbenix
{
    /// <summary>
    /// All state lives in instance fields that the send and receive paths share, so rx_Process,
    /// tx_Process and timer_handler all read and change device_step, tx_pending and
    /// open_deviceinfo.
    /// </summary>
    class norsarioDevice
    {
        public enum HOST_CONFIG_RELOAD_T : int
        {
            HOST_CONFIG_RELOAD_NC = 0,
            HOST_CONFIG_RELOAD_KEYMAP = 1,
            HOST_CONFIG_RELOAD_BACKLIGHT = 2,
            HOST_CONFIG_RELOAD_REPORTRATE = 3,
        }

        /// <summary>
        /// Command codes carried in byte 0 of every packet. From DEVICE_CMD_CLEAR on, the values
        /// count up by one, so each request's reply code is the request plus one: DEVICE_FIND_CMD
        /// is 4 and DEVICE_FIND_CMD_ACK is 5. rx_Process relies on this when it matches queued
        /// packets. Replies set bit 7 of byte 0 on their last chunk, so only the low seven bits
        /// form a code.
        /// </summary>
        public enum DEVICE_CMD_T : int
        {
            DEVICE_CMD_CLEAR = 1,
            DEVICE_ERROR_ACK,
            DEVICE_ERROR_INDEX_ACK,
            DEVICE_FIND_CMD,
            DEVICE_FIND_CMD_ACK,
            DEVICE_INFO_NAME_CMD,
            DEVICE_INFO_NAME_CMD_ACK,
            DEVICE_INFO_NAME_UPDATECMD,
            DEVICE_INFO_NAME_UPDATECMD_ACK,
            DEVICE_INFO_SN_CMD,
            DEVICE_INFO_SN_CMD_ACK,
            DEVICE_HOST_CONFIG_READ,
            DEVICE_HOST_CONFIG_READ_ACK,
            DEVICE_HOST_CONFIG_UPDATE,
            DEVICE_HOST_CONFIG_UPDATE_ACK,
            DEVICE_FLASH_CONFIG_READ,
            DEVICE_FLASH_CONFIG_READ_ACK,
            DEVICE_CUSTOMER_TABLEUPATE_HEAD,
            DEVICE_CUSTOMER_TABLEUPATE_HEAD_ACK,
            DEVICE_CUSTOMER_TABLEUPATE_DATA,
            DEVICE_CUSTOMER_TABLEUPATE_DATA_ACK,
            DEVICE_CUSTOMER_TABLEUPATE_CRC,
            DEVICE_CUSTOMER_TABLEUPATE_CRC_ACK,
            DEVICE_CUSTOMER_TABLEUPATE_COPY,
            DEVICE_CUSTOMER_TABLEUPATE_COPY_ACK,
            DEVICE_CUSTOMER_LEDS_INFO,
            DEVICE_CUSTOMER_LEDS_INFO_ACK,
            DEVICE_GAMEMODE_UPDATE,
            DEVICE_GAMEMODE_UPDATE_ACK,
            DEVICE_KEYCONFIG_UPDATE,
            DEVICE_KEYCONFIG_UPDATE_ACK,
            DEVICE_MACROKEY_UPDATE,
            DEVICE_MACROKEY_UPDATEE_ACK,
            DEVICE_ZUHEKEY_UPDATE,
            DEVICE_ZUHEKEY_UPDATEE_ACK,
            DEVICE_NEWCONFIG_UPDATE,
            DEVICE_NEWCONFIG_UPDATE_ACK,
            DEVICE_LEDCONFIG_UPDATE,
            DEVICE_LEDCONFIG_UPDATE_ACK,
            DEVICE_HOSTINDEX_CHANGE,
            DEVICE_HOSTINDEX_CHANGE_ACK,
            /// <summary>
            /// Driver-path codes start at 64. rx_Process hands every code from 64 up to USB_ACK_CMD
            /// (95) to driver_data_rx_process, so new driver codes must stay inside that span and
            /// device codes must stay below it.
            /// </summary>
            FIND_DEVICES_CMD = 64,
            FIND_DEVICES_CMD_ACK,
            OPEN_DEVICE_DRIVER_PIPE,
            OPEN_DEVICE_DRIVER_PIPE_ACK,
            SYSTEM_USB_CMD,
            DEVICE_STATE_NOTIFY,
            BUTTONS_DATA_ACK,
            PERFORMANCE_DATA_ACK,
            LIGHTING_DATA_ACK,
            MACROS_DATA_ACK,
            PROFILES_NAME_ACK,
            BUTTON_DATA_UPDATE,
            BUTTONS_DATA_UPDATE,
            PERFORMANCE_DATA_UPDATE,
            LIGHTING_DATA_UPDATE,
            MACROS_DATA_UPDATE,
            MACROS_NAME_UPDATE,
            PROFILES_NAME_UPDATE,
            DATA_CLEAR_CMD,
            DATA_RESET_CMD,
            SURFACE_TUNING_CMD,
            SURFACE_TUNING_ACK,
            USB_ACK_CMD = 95,
        }
        
        /// <summary>
        /// Subtype placed in byte 2 of a SYSTEM_USB_CMD request; the values run from 0 to 6 in the
        /// order listed.
        /// </summary>
        public enum SYSTEM_USB_CMD_TYPE : int
        {
            READ_DEVICE_STATE_NOTIFY,
            SWITCH_NEW_PROFILE,
            READ_BUTTONS_DATA,
            READ_PERFORMANCE_DATA,
            READ_LIGHTING_DATA,
            READ_MACROS_DATA,
            READ_PROFILES_NAME,
        }

        /// <summary>
        /// Current protocol step, stored in device_step. tx_Process picks the request to build from
        /// it, and rx_Process ignores replies that do not belong to it. The four FLASH_CONFIG_READ
        /// values are tested as a numeric range, so their order must stay. The DRIVER_ values are
        /// handled by driver_data_tx_process and go out on the driver send path.
        /// </summary>
        public enum DEVICE_STEP_T : int
        {
            DEVICE_STEP_NONE = 0,
            DEVICE_STEP_FIND,
            DEVICE_STEP_NAME_READ,
            DEVICE_STEP_SN_READ,
            DEVICE_STEP_HOST_CONFIG_READ,
            DEVICE_STEP_FLASH_CONFIG_READ_MACRO,
            DEVICE_STEP_FLASH_CONFIG_READ_MAP2,
            DEVICE_STEP_FLASH_CONFIG_READ_MAP1,
            DEVICE_STEP_FLASH_CONFIG_READ_MAP0,
            DEVICE_STEP_NAME_UPDATE,
            DEVICE_STEP_SN_UPDATE,
            DEVICE_STEP_HOST_CONFIG_UPDATE,
            DEVICE_STEP_FLASH_CONFIG_UPDATE,
            DEVICE_STEP_FLASH_CONFIG_MACRO_UPDATE,

            DRIVER_FIND_DEVICES,
            DRIVER_OPEN_DEVICE_DRIVER_PIPE,

            DRIVER_GET_DEVICE_STATE_NOTIFY,
            DRIVER_GET_BUTTONS_DATA,
            DRIVER_GET_PERFORMANCE_DATA,
            DRIVER_GET_LIGHTING_DATA,
            DRIVER_GET_MACROS_DATA,
            DRIVER_GET_PROFILES_NAME,

            DRIVER_UPDATE_BUTTON_DATA,
            DRIVER_UPDATE_BUTTONS_DATA,
            DRIVER_UPDATE_PERFORMANCE_DATA,
            DRIVER_UPDATE_LIGHTING_DATA,
            DRIVER_UPDATE_MACRO_DATA,
            DRIVER_UPDATE_MACRO_NAME,
            DRIVER_UPDATE_PROFILES_NAME,
            DRIVER_CLEAR_DATA,
            DRIVER_RESET_DATA,
            DRIVER_SURFACE_TUNING,
        }

        /// <summary>
        /// Reassembly buffer for name and serial number replies. The payload of chunk n lands at n
        /// times maxSize, and byte 0 of the result holds the text length. It is 64 bytes long, so
        /// the whole reply must fit in it.
        /// </summary>
        private byte[] Rx_FIFO = new byte[64];

        /// <summary>
        /// The device seen last. It is filled from find replies and replaced by the device passed
        /// to open_Device or driver_open_Device; its deviceType goes out with every event.
        /// </summary>
        public norsarioSuiyi.wanisharetoall.this_info_t Info;
        /// <summary>
        /// Devices that answered during the current search, one entry per MAC string. It is cleared
        /// when a search starts, and set_openDevice reduces it to the single opened device.
        /// </summary>
        private List<norsarioSuiyi.wanisharetoall.this_info_t> find_list = new List<norsarioSuiyi.wanisharetoall.this_info_t>();

        /// <summary>
        /// Five random bytes sent with every find request of one search; each start_FindDevices or
        /// driver_start_FindDevices call draws new ones.
        /// </summary>
        private byte[] find_rng = new byte[5];
        /// <summary>
        /// Queue of packets from add_TxData, each laid out as command, five MAC bytes, maxSize,
        /// index low, index high, length, then data. Only the head is sent, and it leaves the queue
        /// only when its reply arrives while device_step is DEVICE_STEP_NONE.
        /// </summary>
        private List<byte[]> txPendingDatas = new List<byte[]>();

        /// <summary>
        /// The single packet in flight. While txpendingFlag is set no new packet is accepted; type
        /// 0 sends through the device delegate, any other value through the driver delegate.
        /// </summary>
        public struct tx_pending_t
        {
            public bool txpendingFlag;
            public int length;
            public byte[] txData;
            public int type;
        }
        /// <summary>
        /// rx_Process clears the flag on any reply, and tx_Process clears it once the send delegate
        /// returns true. A false return leaves the packet to go out again on the next tx_Process
        /// call.
        /// </summary>
        private tx_pending_t tx_pending;
        /// <summary>
        /// Changed through set_newDeviceStep, except inside the flash table read, which assigns it
        /// directly so that txIndex is kept.
        /// </summary>
        private DEVICE_STEP_T device_step;
        public delegate bool Device_Send_t(byte[] txData);
        /// <summary>
        /// tx_Process invokes these events directly, so every send path in use needs a handler. A
        /// handler returns true when the packet has left.
        /// </summary>
        public event Device_Send_t delegateDevice_SendData;
        public event Device_Send_t delegateDevice_DriverSendData;

        /// <summary>
        /// Slot number and source bytes for start_MacroKeyUpdate. The data array is held by
        /// reference and read chunk by chunk in tx_Process.
        /// </summary>
        private byte macro_update_index;
        private byte[] macro_update_data;

        /// <summary>
        /// Codes passed as the first argument of delegate_cmd_event. The string argument carries
        /// the find summary, the name, the serial number, a progress percent or "0".
        /// </summary>
        public enum EVENTCODE : int
        {
            DEVICE_ERROR_EVENT = 300,
            DEVICE_GET_FIND_EVENT = 301,
            DEVICE_GET_NAME_EVENT = 302,
            DEVICE_GET_SN_EVENT = 303,
            DEVICE_GET_HOSTCONFIG_EVENT = 304,
            DEVICE_GET_FLASHCONFIG_EVENT = 305,
            DEVICE_UPDATE_FINISH_EVENT = 306,
            DEVICE_BAR_STEP_EVENT = 307,
            DEVICE_READ_INFO_FINISH = 308, //获取键盘信息完成
        }
 
        /// <summary>
        /// In DEVICE_MODE_READ each read step chains into the next one (name, serial number, host
        /// config, flash tables). In any other mode a read step returns to DEVICE_STEP_NONE when it
        /// finishes.
        /// </summary>
        public enum DEVICE_MODE_T : int
        {
            DEVICE_MODE_NONE = 0,
            DEVICE_MODE_READ = 1,
            DEVICE_MODE_READTABLES,
        }
        /// <summary>
        /// Session data of the opened device for device-path reads. maxSize is both the chunk size
        /// sent in each request and the stride at which reply chunks are stored. hostCfg and
        /// tableData must be allocated, and table_Start, table_Size and map_size set, before a read
        /// starts, because the reply handlers write into and compute from them. txIndex is the next
        /// chunk to request, and rxIndex is reset to 65535 by every step change. error_flag
        /// together with error_mode tells tx_Process to send an index error instead of the next
        /// request.
        /// </summary>
        public struct open_device_t
        {
            public int maxSize;
            public byte timeInterval;
            public UInt32 flashPagesize;
            public norsarioSuiyi.wanisharetoall.this_info_t Info;
            public byte[] hostCfg;
            public UInt32 table_Start;
            public UInt32 table_Size;
            public int map_keys_num;
            public int map_bl_leds_num;
            public UInt32 map_size;
            public byte[] tableData;
            public bool openFlag;
            public DEVICE_MODE_T mode;
            public int bar_max;
            public int bar_index;
            public UInt16 txIndex;
            public UInt16 rxIndex;
            public UInt32 txPageStart;
            public DEVICE_CMD_T error_mode;
            public bool error_flag;
        }

        public open_device_t open_deviceinfo;

        /// <summary>
        /// Raised through device_Event with an EVENTCODE, the device type and a text value. It
        /// needs a subscriber before any reply is processed.
        /// </summary>
        public delegate void cmd_event(int event_code, int type,  string objString); //动态委托
        public event cmd_event delegate_cmd_event;

        /// <summary>
        /// Resets for a new connection: it drops the in-flight packet and the whole queue and
        /// returns to DEVICE_STEP_NONE, which also stops the resend timer.
        /// </summary>
        public void Device_Init(int type)
        {
            this.Info.deviceType = type;
            tx_pending.txpendingFlag = false;
            this.txPendingDatas.Clear();
            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
            reTxProcessTimer_flag = false;
        }
        
        /// <summary>
        /// txPendingDatas is left as it is here, so packets queued by add_TxData stay for the next
        /// DEVICE_STEP_NONE tick once the timer runs again.
        /// </summary>
        public void Device_Close()
        {
            tx_pending.txpendingFlag = false;
            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
        }

        /// <summary>
        /// Gates timer_handler. While it is set, each tick calls tx_Process, which sends either the
        /// current step's request or the head of the queue again.
        /// </summary>
        private bool reTxProcessTimer_flag = false;
        
        int reTxProcessTimerCnt = 0;
        private void reTxProcessTimer_Start()
        {
            reTxProcessTimer_flag = true;
            reTxProcessTimerCnt = 0;
        }
        private void reTxProcessTimer_Reset()
        {
            reTxProcessTimerCnt = 0;
        }

        private void reTxProcessTimer_Stop()
        {
            reTxProcessTimerCnt = 0;
            reTxProcessTimer_flag = false;
        }

        /// <summary>
        /// Each call while the flag is set sends a request again. A lost reply is covered this way:
        /// the request carries txIndex, which moves only when a matching reply arrives, so the
        /// repeat asks for the same chunk.
        /// </summary>
        public void timer_handler()
        {
            if (reTxProcessTimer_flag)
            {
                reTxProcessTimerCnt++;
                reTxProcessTimerCnt = 0;
                Console.WriteLine("timeout");
                tx_Process();
            }
        }
        
        /// <summary>
        /// Handles one received packet. rxData[0] is the command, with bit 7 marking the last
        /// chunk. In chunked replies rxData[1..2] is the little-endian chunk index, rxData[3] the
        /// payload length, and the payload starts at rxData[4]. Nothing is sent from here; the next
        /// request goes out on the next tx_Process call. An empty array throws on the read of
        /// rxData[0].
        /// </summary>
        public void rx_Process(byte[] rxData)
        {
            reTxProcessTimerCnt = 0;
            // Any reply, including one that is then ignored, frees the in-flight slot so that the
            // next tx_Process can build a new request.
            tx_pending.txpendingFlag = false;
            DEVICE_CMD_T cmd = (DEVICE_CMD_T)(rxData[0] & 0x7F);

            // Driver replies bypass the step handlers below and the queue matching, whatever
            // device_step holds.
            if (cmd >= DEVICE_CMD_T.FIND_DEVICES_CMD && cmd <= DEVICE_CMD_T.USB_ACK_CMD)
            {
                driver_data_rx_process(rxData);
                return;
            }

            // In DEVICE_STEP_NONE the only reply awaited is the one for the head of the add_TxData
            // queue.
            if (device_step == DEVICE_STEP_T.DEVICE_STEP_NONE)
            {
                if (txPendingDatas.Count > 0)
                {
                    byte[] element = txPendingDatas[0];
                    // The head counts as answered when the reply code equals its command plus one
                    // and reply bytes 1 and 2 echo its index bytes, which are packet bytes 7 and
                    // 8. For a head with command 14 and index 3, a reply of 15, 3, 0 removes it,
                    // and the next tick sends the following packet. Any other reply leaves the
                    // head in place to be sent again.
                    if ((((rxData[0] & 0x7F) == (element[0] + 1)) && (element[7] == rxData[1]) && (element[8] == rxData[2])))
                    {
                        //正確收到命令, 下一筆命令執行
                        txPendingDatas.Remove(txPendingDatas[0]);
                    }
                }
            }
            else
            {
                // A reply whose code does not match the handler for the current step is dropped
                // without any change of state.
                switch (cmd)
                {
                    case DEVICE_CMD_T.DEVICE_FIND_CMD_ACK:
                        // The find reply is a flat record. PID is in bytes 1 to 4 and version in
                        // bytes 5 to 8, both little-endian. Byte 9 holds the flags (bit 0
                        // md5actvie, bit 1 dfumode), bytes 10 to 14 the MAC, byte 15 the battery
                        // and byte 16 the host index. The step stays DEVICE_STEP_FIND, so each
                        // tick asks again and further devices can answer.
                        if (device_step == DEVICE_STEP_T.DEVICE_STEP_FIND)
                        {
                            // The whole reply body is copied into the 64-byte Rx_FIFO, so rxData
                            // can be at most 65 bytes long here.
                            Array.Copy(rxData, 1, Rx_FIFO, 0, rxData.Length - 1);
                            this.Info.pid = rxData[1] | ((UInt32)rxData[2] << 8) | ((UInt32)rxData[3] << 16) | ((UInt32)rxData[4] << 24);
                            var version = rxData[5] | ((UInt32)rxData[6] << 8) | ((UInt32)rxData[7] << 16) | ((UInt32)rxData[8] << 24);
                            this.Info.version = norsarioSuiyi.wanisharetoall.get_versionString(version);
                            this.Info.md5actvie = (rxData[9] & 0x01) != 0;
                            this.Info.dfumode = ((rxData[9] & 0x02) != 0);
                            var mac = new byte[5];
                            Array.Copy(rxData, 10, mac, 0, 5);
                            this.Info.mac = norsarioSuiyi.wanisharetoall.ToHexString(mac);
                            this.Info.batteryValue = rxData[15];
                            this.Info.hostIndex = rxData[16];

                            // A MAC is added to find_list only once, but the find event is raised
                            // for every reply, repeated or not.
                            bool find_flag = false;
                            for (int i = 0; i < find_list.Count; i++)
                            {
                                var entry = find_list[i];
                                if (entry.mac == this.Info.mac)
                                {
                                    find_flag = true;
                                    entry.batteryValue = this.Info.batteryValue;
                                    break;
                                }
                            }
                            if (!find_flag)
                            {
                                find_list.Add(Info);
                            }
                            device_Event((int)EVENTCODE.DEVICE_GET_FIND_EVENT, Info.deviceType, get_device_info(Info));                            
                            Console.WriteLine("MAC:{0}", Info.mac);
                        }
                        break;
                    case DEVICE_CMD_T.DEVICE_INFO_NAME_CMD_ACK:
                        if (device_step == DEVICE_STEP_T.DEVICE_STEP_NAME_READ)
                        {
                            // Chunks are taken strictly in order. Only the chunk whose index
                            // equals txIndex is stored, and txIndex then moves on, so the next
                            // request asks for the following chunk.
                            UInt16 index = (UInt16)(rxData[1] | (rxData[2] << 8));
                            if (open_deviceinfo.txIndex == index)
                            {
                                open_deviceinfo.txIndex++;
                                open_deviceinfo.error_flag = false;
                                // The chunk payload starts at byte 4, its length is in byte 3, and
                                // it is placed at index times maxSize; with maxSize 20, chunk 2
                                // lands at Rx_FIFO offset 40.
                                Array.Copy(rxData, 4, Rx_FIFO, (index * open_deviceinfo.maxSize), rxData[3]);
                                // Bit 7 of the command byte marks the last chunk, and only then is
                                // the name decoded.
                                if ((rxData[0] & 0x80) == 0x80)
                                {
                                    //name get ok
                                    byte[] name_bytes = new byte[Rx_FIFO[0]];
                                    // Rx_FIFO[0] holds the byte count of the UTF-8 name that
                                    // follows it.
                                    Array.Copy(Rx_FIFO, 1, name_bytes, 0, Rx_FIFO[0]);

                                    Info.name = Encoding.UTF8.GetString(name_bytes);
                                    for (int i = 0; i < find_list.Count; i++)
                                    {
                                        var entry = find_list[i];
                                        if (entry.mac == this.open_deviceinfo.Info.mac)
                                        {
                                            entry.name = Info.name;
                                            break;
                                        }
                                    }
                                    // Both Info and open_deviceinfo.Info take the name, because
                                    // events read Info while packets take the MAC from
                                    // open_deviceinfo.Info.
                                    this.open_deviceinfo.Info.name = Info.name;
                                    device_Event((int)EVENTCODE.DEVICE_GET_NAME_EVENT, Info.deviceType, this.Info.name);
                                    // set_newDeviceStep also zeroes txIndex, so the next step asks
                                    // from chunk 0.
                                    if (this.open_deviceinfo.mode == DEVICE_MODE_T.DEVICE_MODE_READ)
                                    {
                                        set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_SN_READ);
                                    }
                                    else
                                    {
                                        set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                                    }
                                    Console.WriteLine(this.Info.name);

                                }
                            }
                            else if (open_deviceinfo.rxIndex != index)
                            {
                                // An out-of-order chunk is not stored. error_mode records which
                                // reply it was, and the next tx_Process sends
                                // DEVICE_ERROR_INDEX_ACK with the expected txIndex instead of a
                                // new request. rxIndex is reset to 65535 at each step change, and
                                // an index equal to it is not flagged.
                                this.open_deviceinfo.error_mode = cmd;
                                this.open_deviceinfo.error_flag = true;
                            }
                        }
                        break;
                    case DEVICE_CMD_T.DEVICE_INFO_SN_CMD_ACK:
                        // Same chunk flow as the name read, except that an out-of-order chunk is
                        // simply dropped with no error report.
                        if (device_step == DEVICE_STEP_T.DEVICE_STEP_SN_READ)
                        {
                            UInt16 index = (UInt16)(rxData[1] | (rxData[2] << 8));
                            if (open_deviceinfo.txIndex == index)
                            {
                                open_deviceinfo.txIndex++;
                                open_deviceinfo.error_flag = false;
                                Array.Copy(rxData, 4, Rx_FIFO, (index * open_deviceinfo.maxSize), rxData[3]);
                                if ((rxData[0] & 0x80) == 0x80)
                                {
                                    // A serial number is accepted only when its length is 1 to 16
                                    // bytes. Otherwise no SN event is raised, yet the read chain
                                    // below still moves on.
                                    if ((Rx_FIFO[0] > 0) && (Rx_FIFO[0] <= 16))
                                    {
                                        byte[] sn_bytes = new byte[Rx_FIFO[0]];
                                        Array.Copy(Rx_FIFO, 1, sn_bytes, 0, Rx_FIFO[0]);
                                        this.Info.sn = Encoding.UTF8.GetString(sn_bytes);
                                        for (int i = 0; i < find_list.Count; i++)
                                        {
                                            var entry = find_list[i];
                                            if (entry.mac == this.open_deviceinfo.Info.mac)
                                            {
                                                entry.sn = Info.sn;
                                                break;
                                            }
                                        }
                                        this.open_deviceinfo.Info.sn = Info.sn;
                                        device_Event((int)EVENTCODE.DEVICE_GET_SN_EVENT, Info.deviceType, this.Info.sn);
                                    }
                                    if (this.open_deviceinfo.mode == DEVICE_MODE_T.DEVICE_MODE_READ)
                                    {
                                        set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_HOST_CONFIG_READ);
                                    }
                                    else
                                    {
                                        set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                                    }
                                }
                            }
                        }
                        break;

                    case DEVICE_CMD_T.DEVICE_HOST_CONFIG_READ_ACK:
                        // Chunks go into the caller's hostCfg at index times maxSize, with one
                        // progress step each; hostCfg must be large enough for every chunk the
                        // device sends.
                        if (device_step == DEVICE_STEP_T.DEVICE_STEP_HOST_CONFIG_READ)
                        {
                            UInt16 index = (UInt16)(rxData[1] | (rxData[2] << 8));
                            if (open_deviceinfo.txIndex == index)
                            {
                                open_deviceinfo.txIndex++;
                                open_deviceinfo.error_flag = false;
                                loadingBar_Step();
                                Array.Copy(rxData, 4, open_deviceinfo.hostCfg, (index * open_deviceinfo.maxSize), rxData[3]);
                                if ((rxData[0] & 0x80) == 0x80)
                                {
                                    // The event text is always "0"; the data stays in hostCfg for
                                    // the caller to read.
                                    device_Event((int)EVENTCODE.DEVICE_GET_HOSTCONFIG_EVENT, Info.deviceType, "0");
                                    if (this.open_deviceinfo.mode == DEVICE_MODE_T.DEVICE_MODE_READ)
                                    {
                                        set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_READ_MACRO);
                                    }
                                    else
                                    {
                                        set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                                    }
                                }
                            }
                        }
                        break;
                    case DEVICE_CMD_T.DEVICE_FLASH_CONFIG_READ_ACK:
                        // The four flash read steps share one handler and are checked as the
                        // numeric range 5 to 8.
                        if (device_step >= DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_READ_MACRO && device_step <= DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_READ_MAP0)
                        {
                            ushort index = (ushort)(rxData[1] | (rxData[2] << 8));
                            if (index == open_deviceinfo.txIndex)
                            {
                                open_deviceinfo.txIndex++;
                                open_deviceinfo.error_flag = false;
                                loadingBar_Step();
                                // Chunks land in tableData at index times maxSize. Skipped index
                                // ranges leave untouched gaps, and later chunks stay at their own
                                // byte offsets.
                                Array.Copy(rxData, 4, open_deviceinfo.tableData, (index * open_deviceinfo.maxSize), rxData[3]);
                                // A chunk with bit 7 set ends the whole table read at once,
                                // whichever of the three regions is being read.
                                if ((rxData[0] & 0x80) == 0x80)
                                {
                                    // set_newDeviceStep runs first, so the timer is already
                                    // stopped when the handlers of the events below run. In read
                                    // mode the mode falls back to DEVICE_MODE_NONE, so later
                                    // single reads do not chain.
                                    set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                                    this.open_deviceinfo.openFlag = true;
                                    device_Event((int)EVENTCODE.DEVICE_GET_FLASHCONFIG_EVENT, Info.deviceType, "0");
                                    if (this.open_deviceinfo.mode == DEVICE_MODE_T.DEVICE_MODE_READ)
                                    {
                                        this.open_deviceinfo.mode = DEVICE_MODE_T.DEVICE_MODE_NONE;
                                        device_Event((int)EVENTCODE.DEVICE_READ_INFO_FINISH, Info.deviceType, "0");
                                    }
                                }
                                else
                                {
                                    // Without bit 7, the read goes from chunk 0 up to map_size
                                    // bytes past byte 8192, then map_size past 16384, then
                                    // map_size past 24576. In this first step chunks are taken
                                    // until the index passes (map_size + 8192) / maxSize + 1, and
                                    // txIndex then jumps to the first chunk of byte 16384. With
                                    // map_size 1000 and maxSize 50 the limit is 9192 / 50 + 1 =
                                    // 184, so after chunk 185 the next request is for chunk 16384
                                    // / 50 = 327.
                                    if (device_step == DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_READ_MACRO)
                                    {
                                        if (index > ((open_deviceinfo.map_size + 8192) / open_deviceinfo.maxSize + 1))
                                        {
                                            // device_step is assigned directly rather than through
                                            // set_newDeviceStep, which would zero txIndex and
                                            // restart from chunk 0.
                                            device_step = DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_READ_MAP1;
                                            ushort start_index = (ushort)(16384 / open_deviceinfo.maxSize);
                                            // The jump only moves forward: if txIndex is already
                                            // at or past the region start, reading just continues.
                                            // The progress bar moves along with the jump.
                                            if (open_deviceinfo.txIndex < start_index)
                                            {
                                                open_deviceinfo.txIndex = start_index;
                                                loadingBar_setStep(open_deviceinfo.txIndex);
                                            }                                        
                                        }                                       
                                    }
                                    else if (device_step == DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_READ_MAP1)
                                    {
                                        // Second region: with the same numbers the limit is 17384
                                        // / 50 + 1 = 348, and the next start is chunk 24576 / 50 =
                                        // 491.
                                        if (index > ((open_deviceinfo.map_size + 16384) / open_deviceinfo.maxSize + 1))
                                        {
                                            device_step = DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_READ_MAP0;
                                            ushort start_index = (ushort)(24576 / open_deviceinfo.maxSize);
                                            if (open_deviceinfo.txIndex < start_index)
                                            {
                                                open_deviceinfo.txIndex = start_index;
                                                loadingBar_setStep(open_deviceinfo.txIndex);
                                            }                                            
                                        }                                        
                                    }
                                    else if (device_step == DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_READ_MAP0)
                                    {
                                        // Last region: the limit is 25576 / 50 + 1 = 512. Passing
                                        // it ends the read the same way bit 7 does: openFlag is
                                        // set, the flash config event is raised, and in read mode
                                        // the read finish event follows.
                                        if (index > ((open_deviceinfo.map_size + 24576) / open_deviceinfo.maxSize + 1))
                                        {
                                            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                                            this.open_deviceinfo.openFlag = true;
                                            device_Event((int)EVENTCODE.DEVICE_GET_FLASHCONFIG_EVENT, Info.deviceType, "0");
                                            if (this.open_deviceinfo.mode == DEVICE_MODE_T.DEVICE_MODE_READ)
                                            {
                                                this.open_deviceinfo.mode = DEVICE_MODE_T.DEVICE_MODE_NONE;
                                                device_Event((int)EVENTCODE.DEVICE_READ_INFO_FINISH, Info.deviceType, "0");
                                            }
                                        }                                        
                                    }
                                }
                            }
                        }
                        break;
                    case DEVICE_CMD_T.DEVICE_MACROKEY_UPDATEE_ACK:
                        // A chunk counts as confirmed when the reply echoes the slot in byte 1 and
                        // the low byte of the chunk's start offset in byte 2. txIndex then moves
                        // on by maxSize - 1 bytes. With maxSize 20 the chunks start at 0, 19, 38,
                        // 57, 76, 95 and 114, and after 114 txIndex reaches 133, which is at least
                        // 128, so the update ends. Any other reply changes nothing, and the same
                        // chunk is sent again.
                        if (device_step == DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_MACRO_UPDATE)
                        {
                            if (rxData[1] == macro_update_index)
                            {
                                if (rxData[2] == (byte)open_deviceinfo.txIndex)
                                {
                                    open_deviceinfo.txIndex += (byte)(open_deviceinfo.maxSize - 1);
                                    if (open_deviceinfo.txIndex >= 128)
                                    {
                                        set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

        }
        /// <summary>
        /// Claims the single in-flight slot for txdata and picks the send path: type 0 for device
        /// packets, 1 for driver packets. When a packet is already waiting it returns false and
        /// drops txdata, and tx_Process builds a new request on a later call.
        /// </summary>
        bool dataSend(byte[] txdata, int type)
        {
            if (tx_pending.txpendingFlag == false)
            {
                tx_pending.type = type;
                tx_pending.txData = txdata;
                tx_pending.length = txdata.Length;
                tx_pending.txpendingFlag = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Like dataSend but leaves tx_pending.type unchanged, so the packet goes through
        /// whichever delegate the previous dataSend chose.
        /// </summary>
        bool dataSendWithOpen(byte[] txdata)
        {
            if (tx_pending.txpendingFlag == false)
            {
                tx_pending.txpendingFlag = true;
                tx_pending.txData = txdata;
                tx_pending.length = txdata.Length;
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Queues a device-path packet for the opened device. The packet holds its MAC (zeros when
        /// no MAC is set), maxSize, and the 16-bit index little-endian in bytes 7 and 8, which
        /// rx_Process later compares. The length byte takes only the low 8 bits of data.Length. For
        /// index 0x0102 the header ends with 0x02, 0x01, followed by the length.
        /// </summary>
        public void add_TxData(DEVICE_CMD_T cmd, UInt16 index, byte[] data)
        {
            byte[] mac_byte = new byte[5];
            if (open_deviceinfo.Info.mac != null)
            {
                mac_byte = norsarioSuiyi.wanisharetoall.hexStringToBytes(open_deviceinfo.Info.mac);
            }
            byte[] baseData = new byte[] { (byte)cmd, mac_byte[0], mac_byte[1], mac_byte[2], mac_byte[3], mac_byte[4], (byte)open_deviceinfo.maxSize, (byte)(index & 0xff), (byte)((index >> 8) & 0xff) };
            byte[] newData = new byte[baseData.Length + 1 + data.Length];
            Array.Copy(baseData, newData, baseData.Length);
            newData[baseData.Length] = (byte)data.Length;
            Array.Copy(data, 0, newData, baseData.Length + 1, data.Length);
            txPendingDatas.Add(newData);
            // The resend timer serves the queue: each tick in DEVICE_STEP_NONE sends its head again.
            reTxProcessTimer_Start();
            // When nothing is in flight the new packet goes out at once. Otherwise it waits, and a
            // later tick sends the queue head through dataSend with type 0.
            if (tx_pending.txpendingFlag == false)
            {
                dataSendWithOpen(newData);
                tx_Process();
            }
        }
         
        /// <summary>
        /// Sends at most one packet per call. If the slot is free it first builds one: an index
        /// error report when rx_Process flagged one, otherwise the request for device_step, after
        /// which driver_data_tx_process gets its turn. Whatever is in the slot then goes to the
        /// delegate its type selects, whether it was built in this call or left over from a failed
        /// send.
        /// </summary>
        public void tx_Process()
        {
            reTxProcessTimerCnt = 0;
            byte[] txData;
            byte[] mac_byte = new byte[5];
            if (open_deviceinfo.Info.mac != null)
            {
                mac_byte = norsarioSuiyi.wanisharetoall.hexStringToBytes(open_deviceinfo.Info.mac);
            }
            if (tx_pending.txpendingFlag == false)
            {
                if (open_deviceinfo.error_flag)
                {
                    // The error report uses the same header layout with the expected txIndex and
                    // appends error_mode, the reply code that arrived out of order. It replaces
                    // the normal request for this call.
                    byte[] error_bytes = new byte[] { (byte)DEVICE_CMD_T.DEVICE_ERROR_INDEX_ACK, mac_byte[0], mac_byte[1], mac_byte[2], mac_byte[3], mac_byte[4], (byte)open_deviceinfo.maxSize, (byte)(open_deviceinfo.txIndex & 0xff), (byte)((open_deviceinfo.txIndex >> 8) & 0xff), (byte)open_deviceinfo.error_mode };

                    dataSendWithOpen(error_bytes);
                    open_deviceinfo.error_flag = false;
                }
                else
                {
                    switch (device_step)
                    {
                        // With no step running, the head of the add_TxData queue is sent again on
                        // each call until its reply removes it.
                        case DEVICE_STEP_T.DEVICE_STEP_NONE:
                            if (txPendingDatas.Count > 0)
                            {
                                dataSend(txPendingDatas[0], 0);
                            }
                            break;
                        case DEVICE_STEP_T.DEVICE_STEP_FIND:
                            // Find requests carry only the search token, and they go out on every
                            // call for as long as the step lasts.
                            txData = new byte[] { (byte)DEVICE_CMD_T.DEVICE_FIND_CMD, find_rng[0], find_rng[1], find_rng[2], find_rng[3], find_rng[4] };
                            dataSend(txData, 0);
                            break;
                        case DEVICE_STEP_T.DEVICE_STEP_NAME_READ:
                            {
                                // Read requests share one header: command, the five MAC bytes,
                                // maxSize, then txIndex little-endian, which names the chunk
                                // wanted.
                                txData = new byte[] { (byte)DEVICE_CMD_T.DEVICE_INFO_NAME_CMD, mac_byte[0], mac_byte[1], mac_byte[2], mac_byte[3], mac_byte[4], (byte)open_deviceinfo.maxSize, (byte)(open_deviceinfo.txIndex & 0xff), (byte)((open_deviceinfo.txIndex >> 8) & 0xff), };
                                dataSendWithOpen(txData);
                            }
                            break;
                        case DEVICE_STEP_T.DEVICE_STEP_SN_READ:
                            {
                                txData = new byte[] { (byte)DEVICE_CMD_T.DEVICE_INFO_SN_CMD, mac_byte[0], mac_byte[1], mac_byte[2], mac_byte[3], mac_byte[4], (byte)open_deviceinfo.maxSize, (byte)(open_deviceinfo.txIndex & 0xff), (byte)((open_deviceinfo.txIndex >> 8) & 0xff) };
                                dataSendWithOpen(txData);
                            }
                            break;
                        case DEVICE_STEP_T.DEVICE_STEP_HOST_CONFIG_READ:
                            {
                                txData = new byte[] { (byte)DEVICE_CMD_T.DEVICE_HOST_CONFIG_READ, mac_byte[0], mac_byte[1], mac_byte[2], mac_byte[3], mac_byte[4], (byte)open_deviceinfo.maxSize, (byte)(open_deviceinfo.txIndex & 0xff), (byte)((open_deviceinfo.txIndex >> 8) & 0xff) };
                                dataSendWithOpen(txData);
                            }
                            break;
                        case DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_READ_MACRO:
                        case DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_READ_MAP2:
                        case DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_READ_MAP1:
                        case DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_READ_MAP0:

                            {
                                // Flash reads append table_Start and table_Size after the header,
                                // four little-endian bytes each; for table_Start 0x00012000 the
                                // bytes are 00, 20, 01, 00.
                                txData = new byte[] { (byte)DEVICE_CMD_T.DEVICE_FLASH_CONFIG_READ, mac_byte[0], mac_byte[1], mac_byte[2], mac_byte[3], mac_byte[4], (byte)open_deviceinfo.maxSize, (byte)(open_deviceinfo.txIndex & 0xff), (byte)((open_deviceinfo.txIndex >> 8) & 0xff), (byte)(((open_deviceinfo.table_Start >> 0) & 0xff)), (byte)(((open_deviceinfo.table_Start >> 8) & 0xff)), (byte)(((open_deviceinfo.table_Start >> 16) & 0xff)), (byte)(((open_deviceinfo.table_Start >> 24) & 0xff)), (byte)(((open_deviceinfo.table_Size >> 0) & 0xff)), (byte)(((open_deviceinfo.table_Size >> 8) & 0xff)), (byte)(((open_deviceinfo.table_Size >> 16) & 0xff)), (byte)(((open_deviceinfo.table_Size >> 24) & 0xff)) };
                                dataSendWithOpen(txData);
                            }
                            break;
                        case DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_MACRO_UPDATE:
                            {
                                mac_byte = new byte[5];
                                if (open_deviceinfo.Info.mac != null)
                                {
                                    mac_byte = norsarioSuiyi.wanisharetoall.hexStringToBytes(open_deviceinfo.Info.mac);
                                }
                                // Sends the part of macro_update_data that starts at byte txIndex.
                                // The header carries the slot and the low byte of txIndex. Byte 9
                                // is the chunk length: maxSize - 1, or what is left of the 128
                                // bytes if that is less. With maxSize 20 and txIndex 114, 128 -
                                // 114 = 14 is less than 19, so 14 bytes go out. The packet is 9 +
                                // maxSize bytes long, and the unused tail stays zero.
                                // macro_update_data needs at least 128 bytes, or Array.Copy throws
                                // on the last chunk.
                                byte[] baseData = new byte[] { (byte)DEVICE_CMD_T.DEVICE_MACROKEY_UPDATE, mac_byte[0], mac_byte[1], mac_byte[2], mac_byte[3], mac_byte[4], (byte)open_deviceinfo.maxSize, macro_update_index, (byte)(open_deviceinfo.txIndex) };
                                txData = new byte[baseData.Length + open_deviceinfo.maxSize];
                                Array.Copy(baseData, txData, baseData.Length);
                                txData[baseData.Length] = (byte)(open_deviceinfo.maxSize - 1);
                                if ((128 - open_deviceinfo.txIndex) < (open_deviceinfo.maxSize - 1))
                                {
                                    txData[baseData.Length] = (byte)(128 - open_deviceinfo.txIndex);
                                }
                                Array.Copy(macro_update_data, open_deviceinfo.txIndex, txData, baseData.Length + 1, txData[baseData.Length]);
                                dataSendWithOpen(txData);
                            }
                            break;
                        default:
                            break;
                    }
                    // Device steps and DEVICE_STEP_NONE fall through to its default branch, so
                    // this call builds a packet only when device_step is a DRIVER_ value.
                    driver_data_tx_process();
                }
            }

            // A false return from the delegate keeps the packet pending. It goes out again
            // unchanged on the next call, and no new request is built until it leaves or a reply
            // arrives.
            if (tx_pending.txpendingFlag)
            {
                if (tx_pending.type == 0)
                {
                    if (this.delegateDevice_SendData(tx_pending.txData))
                    {
                        tx_pending.txpendingFlag = false;
                    }
                }
                else
                {
                    if (this.delegateDevice_DriverSendData(tx_pending.txData))
                    {
                        tx_pending.txpendingFlag = false;
                    }

                }                
            }
        }
        
        void device_Event(int event_code, int type, string objstring)
        {
            // Event handlers run synchronously here, inside rx_Process or the progress bar
            // methods.
            delegate_cmd_event(event_code, type, objstring);
        }

        /// <summary>
        /// Every step change restarts chunk counting: txIndex 0, rxIndex 65535, txPageStart 0.
        /// Entering DEVICE_STEP_NONE also stops the resend timer, so code that needs the timer must
        /// start it after any call that ends in DEVICE_STEP_NONE, as the driver_ methods do after
        /// stop_FindDevices.
        /// </summary>
        void set_newDeviceStep(DEVICE_STEP_T newStep)
        {
            this.device_step = newStep;
            open_deviceinfo.txIndex = 0;
            open_deviceinfo.rxIndex = 65535;
            open_deviceinfo.txPageStart = 0;
            if (device_step == DEVICE_STEP_T.DEVICE_STEP_NONE)
            {
                
                reTxProcessTimer_Stop();
            }
        }
        public void start_FindDevices()
        {
            // Starts a device-path search with a new five-byte token, each byte 0 to 254 because
            // the upper bound of Random.Next is exclusive, and with an empty find_list.
            Random rng = new Random();
            for (int i = 0; i < 5; i++)
            {
                find_rng[i] = (byte)(rng.Next(0, 255) & 0xff);
            }
            find_list.Clear();
            // The timer is started only when a search is not already running; a repeated call
            // keeps it going, and the step change still zeroes the counters.
            if (device_step != DEVICE_STEP_T.DEVICE_STEP_FIND)
            {
                reTxProcessTimer_Start();
            }
            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_FIND);
        }

        /// <summary>
        /// Ends any step, not only a search, because it sets DEVICE_STEP_NONE; set_openDevice and
        /// the driver_ methods call it to stop whatever was running.
        /// </summary>
        public void stop_FindDevices()
        {
            reTxProcessTimer_Stop();
            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
        }

        /// <summary>
        /// Opens usbinfo over the device path like driver_open_Device and reads its name, serial
        /// number, host config and flash tables in turn (DEVICE_MODE_READ). The table geometry,
        /// hostCfg, tableData and the progress bar are set by the caller beforehand.
        /// </summary>
        public void open_Device(norsarioSuiyi.wanisharetoall.this_info_t usbinfo, byte maxpacketSize, byte timeInterval, int type)
        {
            set_openDevice(usbinfo, maxpacketSize, timeInterval, type);
            open_deviceinfo.mode = DEVICE_MODE_T.DEVICE_MODE_READ;
            // The timer has to start after set_openDevice, because its stop_FindDevices call stops
            // the timer.
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NAME_READ);
        }

        /// <summary>
        /// Writes the 128 bytes of data into macro key slot index of the opened device, in chunks
        /// of maxSize-1 bytes, each acked before the next goes out.
        /// </summary>
        public void start_MacroKeyUpdate(byte index, byte[] data)
        {
            // The step change zeroes txIndex, so the write starts at byte 0 of data, and the timer
            // sends each chunk again until its ack arrives.
            macro_update_index = index;
            macro_update_data = data;
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_FLASH_CONFIG_MACRO_UPDATE);
        }

        string get_device_info(norsarioSuiyi.wanisharetoall.this_info_t deviceinfo)
        {
            // Builds the find event text by joining fields with '#': two fixed fields, the PID as
            // eight upper-case hex digits, the MAC, the version and the battery value. A PID of
            // 0x1A2B is written as 00001A2B.
            string set_info = "2#5#" + deviceinfo.pid.ToString("X8") + "#";
            set_info += deviceinfo.mac + "#";
            set_info += deviceinfo.version + "#";
            set_info += deviceinfo.batteryValue.ToString();
            return set_info;
        }

        /// <summary>
        /// bar_max must be nonzero before any chunked read, because loadingBar_Step and
        /// loadingBar_setStep divide by it.
        /// </summary>
        public void loadingBar_init(int maxValue)
        {
            open_deviceinfo.bar_max = maxValue;
            open_deviceinfo.bar_index = 0;
        }

        /// <summary>
        /// Widens the range during a read; the next step reports against the new maximum.
        /// </summary>
        public void loadingBar_maxAdd(int offsetValue)
        {
            open_deviceinfo.bar_max += offsetValue;
        }
        /// <summary>
        /// Reports progress as a whole-number percent using integer division: step 3 of 40 gives
        /// 300 / 40 = 7. It is called once per stored host config or flash chunk.
        /// </summary>
        public void loadingBar_Step()
        {
            open_deviceinfo.bar_index++;
            var value = open_deviceinfo.bar_index * 100 / open_deviceinfo.bar_max;
            device_Event((int)EVENTCODE.DEVICE_BAR_STEP_EVENT, Info.deviceType, value.ToString());
        }
        /// <summary>
        /// Used when the flash read jumps to a new region, and the bar position becomes the chunk
        /// index: index 327 with bar_max 520 sends 62.
        /// </summary>
        public void loadingBar_setStep(int step)
        {
            open_deviceinfo.bar_index = step;
            var value = open_deviceinfo.bar_index * 100 / open_deviceinfo.bar_max;
            device_Event((int)EVENTCODE.DEVICE_BAR_STEP_EVENT, Info.deviceType, value.ToString());
        }

        #region driver部分

        /// <summary>
        /// State of one driver-path transfer. tx_index counts packets acknowledged so far,
        /// tx_index_max is the total for an update, and tx_cmd_ack is the reply code that
        /// acknowledges a read request. rx_cmd, rx_index and rx_max_packetNum track the message
        /// being reassembled into rx_data.
        /// </summary>
        struct driver_data_t
        {
            public byte wireless_driverID;
            public byte max_packet_size;
            public byte tx_index;
            public byte tx_index_max;
            public byte tx_cmd;
            public byte tx_cmd_ack;
            public byte tx_profile;
            public byte tx_type_index;
            public byte[] tx_data;
            public DEVICE_STEP_T tx_last_step;
            public byte rx_cmd;
            public byte rx_index;
            public byte rx_max_packetNum;
            public byte[] rx_data;
        }

        private driver_data_t driver_data;
        /// <summary>
        /// Resets the driver transfer counters and picks the payload size per packet: 62 for type
        /// 2, 25 otherwise. Every call in this class passes 2, so driver packets carry 62 data
        /// bytes after their two-byte header.
        /// </summary>
        public void driver_open(int type,byte profile)
        {
            driver_data.max_packet_size = 25;
            if (type == 2)
            {
                driver_data.max_packet_size = 62;
            }
            else
            if (type == 3)
            {
                driver_data.max_packet_size = 25;
            }
            driver_data.tx_profile = profile;
            driver_data.rx_max_packetNum = 0;
            driver_data.rx_cmd = 0;
            driver_data.rx_index = 0;
            driver_data.tx_cmd = 0;
            driver_data.tx_type_index = 0;
            driver_data.tx_index = 0;
            driver_data.tx_cmd_ack = 0;
        }
        /// <summary>
        /// Driver-path version of start_FindDevices. The find request also carries max_packet_size,
        /// and replies arrive through driver_data_rx_process.
        /// </summary>
        public void driver_start_FindDevices()
        {
            driver_open(2,0);
            Random rng = new Random();
            for (int i = 0; i < 5; i++)
            {
                find_rng[i] = (byte)(rng.Next(0, 255) & 0xff);
            }
            find_list.Clear();
            if (device_step != DEVICE_STEP_T.DRIVER_FIND_DEVICES)
            {
                reTxProcessTimer_Start();
            }
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_FIND_DEVICES);
        }

        /// <summary>
        /// Setup shared by both open paths. It ends any running step, makes usbinfo the current
        /// device for events and packets, and reduces find_list to that device. maxSize set here is
        /// the chunk size in every later device-path request.
        /// </summary>
        void set_openDevice(norsarioSuiyi.wanisharetoall.this_info_t usbinfo, byte maxpacketSize, byte timeInterval, int type)
        {
            stop_FindDevices();
            this.Info = usbinfo;
            this.Info.deviceType = type;
            this.open_deviceinfo.Info = this.Info;
            find_list.Clear();
            find_list.Add(usbinfo);
            open_deviceinfo.maxSize = maxpacketSize;
            open_deviceinfo.timeInterval = timeInterval;
        }

        public void driver_open_Device(norsarioSuiyi.wanisharetoall.this_info_t usbinfo,byte maxpacketSize,byte timeInterval, int type)
        {
            driver_open(2,0);
            set_openDevice(usbinfo, maxpacketSize, timeInterval, type);
            reTxProcessTimer_Start();
            // wireless_driverID is a byte, so it wraps from 255 to 0. Each open uses a new value,
            // and only an OPEN_DEVICE_DRIVER_PIPE_ACK that echoes it together with the same MAC
            // ends the step.
            driver_data.wireless_driverID ++;
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_OPEN_DEVICE_DRIVER_PIPE);
        }

        /// <summary>
        /// Each driver_get_ method follows the same order: reset the driver counters, end any
        /// running step (which stops the timer), start the timer again, then set the read step. The
        /// request goes out on the next tx_Process call.
        /// </summary>
        public void driver_get_device_state()
        {
            driver_open(2,0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_GET_DEVICE_STATE_NOTIFY);
        }

        public void driver_get_device_buttons()
        {
            driver_open(2,0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_GET_BUTTONS_DATA);
        }

        public void driver_get_device_performace()
        {
            driver_open(2,0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_GET_PERFORMANCE_DATA);
        }

        public void driver_get_device_lighting()
        {
            driver_open(2,0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_GET_LIGHTING_DATA);
        }
        public void driver_get_device_macros()
        {
            driver_open(2,0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_GET_MACROS_DATA);
        }
        public void driver_get_device_profilename()
        {
            driver_open(2,0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_GET_PROFILES_NAME);
        }

        /// <summary>
        /// flag picks one of two fixed two-byte payloads. tx_last_step is set after
        /// set_newDeviceStep, so it records the new step.
        /// </summary>
        public void driver_turning_surface(bool flag)
        {
            driver_open(2, 0);
            stop_FindDevices();
            reTxProcessTimer_Start();
            string strData = "";
            if (flag)
            {
                strData = "0100";
            }
            else
            {
                strData = "0200";
            }
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.SURFACE_TUNING_CMD;
            driver_data.tx_data = norsarioSuiyi.wanisharetoall.hexStringToBytes(strData);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_SURFACE_TUNING);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Update methods only stage tx_cmd and tx_data, with strData turned from hex text into
        /// bytes. driver_data_tx_process splits the data into packets, and USB_ACK_CMD replies move
        /// the transfer on.
        /// </summary>
        public void driver_update_device_button(byte profile,byte but_index,string strData)
        {
            driver_open(2,profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            // A built-in payload replaces strData when it is empty.
            if (strData == "")
            {
                strData = "00010100040000000000";
            }

            driver_data.tx_cmd = (byte)DEVICE_CMD_T.BUTTON_DATA_UPDATE;
            driver_data.tx_data = norsarioSuiyi.wanisharetoall.hexStringToBytes(strData);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_BUTTON_DATA);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Same flow as driver_update_device_button, under BUTTONS_DATA_UPDATE and with its own
        /// built-in payload.
        /// </summary>
        public void driver_update_device_buttons(byte profile, string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            if (strData == "")
            { 
                strData = "0001060000000000000002020000000000000204000000000000020800000000000002100000000000000A08000000000000060000000000000003FF000000000000020100000000000002020000000000000204000000000000020800000000000002100000000000000A08000000000000030100000000000003FF000000000000";
            }

            driver_data.tx_cmd = (byte)DEVICE_CMD_T.BUTTONS_DATA_UPDATE;
            driver_data.tx_data = norsarioSuiyi.wanisharetoall.hexStringToBytes(strData);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_BUTTONS_DATA);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Same flow under PERFORMANCE_DATA_UPDATE.
        /// </summary>
        public void driver_update_device_performance(byte profile,string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            if (strData == "")
            {
                strData = "0002FFFF9001900120032003B004B00440064006800C800C401F401F384A384A000606010400000000";
            }

            driver_data.tx_cmd = (byte)DEVICE_CMD_T.PERFORMANCE_DATA_UPDATE;
            driver_data.tx_data = norsarioSuiyi.wanisharetoall.hexStringToBytes(strData);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_PERFORMANCE_DATA);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Same flow under LIGHTING_DATA_UPDATE.
        /// </summary>
        public void driver_update_device_lighting(byte profile,string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            if (strData == "")
            {
                strData = "000206FF0200FFFF0000FF8000FFFF0000FF0000FFFF0000FFFF00FF";
            }

            driver_data.tx_cmd = (byte)DEVICE_CMD_T.LIGHTING_DATA_UPDATE;
            driver_data.tx_data = norsarioSuiyi.wanisharetoall.hexStringToBytes(strData);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_LIGHTING_DATA);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Same flow under MACROS_DATA_UPDATE; a payload longer than 62 bytes is sent as several
        /// packets.
        /// </summary>
        public void driver_update_device_macro(byte profile,byte macro_index,string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            if (strData == "")
            {
                strData = "000000646162000000000000000000000000000000000000000000000000000000000000000884040A0004040A0002FE0A0005CE0A0084050A0004050A0087020A0007020A00000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000";
            }

            driver_data.tx_cmd = (byte)DEVICE_CMD_T.MACROS_DATA_UPDATE;
            driver_data.tx_data = norsarioSuiyi.wanisharetoall.hexStringToBytes(strData);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_MACRO_DATA);
            driver_data.tx_last_step = device_step;
        }

        /// <summary>
        /// The payload is profile, index, then the name in UTF-8 with no length byte or terminator.
        /// A built-in name is used when strData is empty.
        /// </summary>
        public void driver_update_device_macroname(byte profile,byte index,string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            if (strData == "")
            {
                strData = "宏定义1";
            }
            byte[] name_data = Encoding.UTF8.GetBytes(strData);
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.MACROS_NAME_UPDATE;
            driver_data.tx_data = new byte[name_data.Length + 2];
            driver_data.tx_data[0] = profile;
            driver_data.tx_data[1] = index;
            Array.Copy(name_data, 0, driver_data.tx_data, 2, name_data.Length);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_MACRO_NAME);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Same layout as the macro name payload, with enable in place of the macro index.
        /// </summary>
        public void driver_update_device_profilename(byte profile,byte enable,string strData)
        {
            driver_open(2, profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            if (strData == "")
            {
                strData = "配置1";
            }
            byte[] name_data = Encoding.UTF8.GetBytes(strData);
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.PROFILES_NAME_UPDATE;
            driver_data.tx_data = new byte[name_data.Length + 2];
            driver_data.tx_data[0] = profile;
            driver_data.tx_data[1] = enable;
            Array.Copy(name_data, 0, driver_data.tx_data, 2, name_data.Length);
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_UPDATE_PROFILES_NAME);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Three-byte payload of type, profile and index. It fits one packet, (3 + 61) / 62 = 1, so
        /// the transfer ends after one acknowledged packet.
        /// </summary>
        public void driver_clear_data(byte type,byte profile,byte index)
        {
            driver_open(2,profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.DATA_CLEAR_CMD;
            driver_data.tx_data = new byte[3];
            driver_data.tx_data[0] = type;
            driver_data.tx_data[1] = profile;
            driver_data.tx_data[2] = index;
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_CLEAR_DATA);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Same three-byte layout and single packet as driver_clear_data, under DATA_RESET_CMD.
        /// </summary>
        public void driver_reset_data(byte type,byte profile,byte index)
        {
            driver_open(2,profile);
            stop_FindDevices();
            reTxProcessTimer_Start();
            driver_data.tx_cmd = (byte)DEVICE_CMD_T.DATA_RESET_CMD;
            driver_data.tx_data = new byte[3];
            driver_data.tx_data[0] = type;
            driver_data.tx_data[1] = profile;
            driver_data.tx_data[2] = index;
            set_newDeviceStep(DEVICE_STEP_T.DRIVER_RESET_DATA);
            driver_data.tx_last_step = device_step;
        }
        /// <summary>
        /// Builds the driver request for device_step and claims the slot with type 1. For a read it
        /// also records the reply code that will acknowledge it; any non-driver step returns
        /// without building anything.
        /// </summary>
        private void driver_data_tx_process()
        {
            byte[] txData;

            switch (device_step)
            {
                case DEVICE_STEP_T.DRIVER_FIND_DEVICES:
                    txData = new byte[] { (byte)DEVICE_CMD_T.FIND_DEVICES_CMD, find_rng[0], find_rng[1], find_rng[2], find_rng[3], find_rng[4], driver_data.max_packet_size };
                    dataSend(txData, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.FIND_DEVICES_CMD_ACK;
                    break;
                case DEVICE_STEP_T.DRIVER_OPEN_DEVICE_DRIVER_PIPE:
                    var mac = norsarioSuiyi.wanisharetoall.hexStringToBytes(this.open_deviceinfo.Info.mac);
                    // driver_open_Device must have set the MAC first. The ID byte ties this open
                    // request to its ack.
                    txData = new byte[] { (byte)DEVICE_CMD_T.OPEN_DEVICE_DRIVER_PIPE, 0x81, mac[0], mac[1], mac[2], mac[3], mac[4], driver_data.wireless_driverID, driver_data.max_packet_size };
                    dataSend(txData, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.OPEN_DEVICE_DRIVER_PIPE_ACK;
                    break;
                case DEVICE_STEP_T.DRIVER_GET_DEVICE_STATE_NOTIFY:
                    // Read requests are SYSTEM_USB_CMD packets carrying a subtype from
                    // SYSTEM_USB_CMD_TYPE, the profile, tx_type_index and tx_index. A reply with
                    // tx_cmd_ack and a matching index moves tx_index on.
                    txData = new byte[] { (byte)DEVICE_CMD_T.SYSTEM_USB_CMD, 0x81, (byte)SYSTEM_USB_CMD_TYPE.READ_DEVICE_STATE_NOTIFY, driver_data.tx_profile, driver_data.tx_type_index, driver_data.tx_index };
                    dataSend(txData, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.DEVICE_STATE_NOTIFY;
                    break;
                case DEVICE_STEP_T.DRIVER_GET_BUTTONS_DATA:
                    txData = new byte[] { (byte)DEVICE_CMD_T.SYSTEM_USB_CMD, 0x81, (byte)SYSTEM_USB_CMD_TYPE.READ_BUTTONS_DATA, driver_data.tx_profile, driver_data.tx_type_index, driver_data.tx_index };
                    dataSend(txData, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.BUTTONS_DATA_ACK;
                    break;
                case DEVICE_STEP_T.DRIVER_GET_PERFORMANCE_DATA:
                    txData = new byte[] { (byte)DEVICE_CMD_T.SYSTEM_USB_CMD, 0x81, (byte)SYSTEM_USB_CMD_TYPE.READ_PERFORMANCE_DATA, driver_data.tx_profile, driver_data.tx_type_index, driver_data.tx_index };
                    dataSend(txData, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.PERFORMANCE_DATA_ACK;
                    break;
                case DEVICE_STEP_T.DRIVER_GET_LIGHTING_DATA:
                    txData = new byte[] { (byte)DEVICE_CMD_T.SYSTEM_USB_CMD, 0x81, (byte)SYSTEM_USB_CMD_TYPE.READ_LIGHTING_DATA, driver_data.tx_profile, driver_data.tx_type_index, driver_data.tx_index };
                    dataSend(txData, 1);
                    break;
                case DEVICE_STEP_T.DRIVER_GET_MACROS_DATA:
                    txData = new byte[] { (byte)DEVICE_CMD_T.SYSTEM_USB_CMD, 0x81, (byte)SYSTEM_USB_CMD_TYPE.READ_MACROS_DATA, driver_data.tx_profile, driver_data.tx_type_index, driver_data.tx_index };
                    dataSend(txData, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.MACROS_DATA_ACK;
                    break;
                case DEVICE_STEP_T.DRIVER_GET_PROFILES_NAME:
                    txData = new byte[] { (byte)DEVICE_CMD_T.SYSTEM_USB_CMD, 0x81, (byte)SYSTEM_USB_CMD_TYPE.READ_PROFILES_NAME, 0, 0, 0 };
                    dataSend(txData, 1);
                    driver_data.tx_cmd_ack = (byte)DEVICE_CMD_T.PROFILES_NAME_UPDATE;
                    break;
                case DEVICE_STEP_T.DRIVER_UPDATE_BUTTON_DATA:
                case DEVICE_STEP_T.DRIVER_UPDATE_BUTTONS_DATA:
                case DEVICE_STEP_T.DRIVER_UPDATE_PERFORMANCE_DATA:
                case DEVICE_STEP_T.DRIVER_UPDATE_LIGHTING_DATA:
                case DEVICE_STEP_T.DRIVER_UPDATE_MACRO_DATA:
                case DEVICE_STEP_T.DRIVER_UPDATE_MACRO_NAME:
                case DEVICE_STEP_T.DRIVER_UPDATE_PROFILES_NAME:
                case DEVICE_STEP_T.DRIVER_CLEAR_DATA:
                case DEVICE_STEP_T.DRIVER_RESET_DATA:
                case DEVICE_STEP_T.DRIVER_SURFACE_TUNING:
                    // Each update packet is max_packet_size + 2 bytes: the command, a header byte,
                    // then up to max_packet_size bytes of tx_data taken from tx_index times
                    // max_packet_size. With 130 bytes and 62 per packet there are three packets
                    // with headers 0x83, 1 and 2, and the last one carries 6 bytes followed by
                    // zeros.
                    txData = new byte[driver_data.max_packet_size + 2];
                    txData[0] = driver_data.tx_cmd;
                    // (Length + size - 1) / size rounds up: (130 + 61) / 62 = 3. The count shares
                    // the first header byte with bit 7, so it must stay at or below 127.
                    driver_data.tx_index_max = (byte)((driver_data.tx_data.Length + driver_data.max_packet_size - 1) / driver_data.max_packet_size);
                    if (driver_data.tx_index == 0)
                        txData[1] = (byte)(0x80 | driver_data.tx_index_max);
                    else
                        txData[1] = driver_data.tx_index;
                    {
                        int offset = driver_data.tx_index * driver_data.max_packet_size;
                        int count = driver_data.tx_data.Length - offset;
                        if (count > driver_data.max_packet_size)
                        {
                            count = driver_data.max_packet_size;
                        }

                        // Once tx_index has passed the last packet there is nothing left to send,
                        // and the step ends here if the final ack has not already ended it.
                        if (count > 0)
                        {
                            Array.Copy(driver_data.tx_data, offset, txData, 2, count);
                            dataSend(txData, 1);
                        }
                        else
                        {
                            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                        }
                    }
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Reassembles multi-packet driver replies and acts once a message is complete. In each
        /// packet byte 0 is the command and byte 1 the header: bit 7 plus the packet count on the
        /// first packet, the packet number on the rest. The payload starts at byte 2.
        /// </summary>
        private void driver_data_rx_process(byte[] data)
        {
            // A reply carrying tx_cmd_ack for the packet just requested moves tx_index on, so the
            // next read request asks for the following packet.
            if (data[0] == driver_data.tx_cmd_ack)
            {
                if ((data[1] == driver_data.tx_index) || ((data[1] & 0x80) > 0 && driver_data.tx_index == 0))
                {
                    driver_data.tx_index ++;
                }
            }

            // A packet starts a new message when its header has bit 7 set. Otherwise it is taken
            // only if it carries the command of the message in progress and the next packet
            // number; anything else is dropped.
            if (((data[1] & 0x80) > 0) || ((data[0] == driver_data.rx_cmd) && (data[1] == (driver_data.rx_index + 1))))
            {
                if ((data[1] & 0x80) > 0)
                {
                    driver_data.rx_index = 0;
                    driver_data.rx_max_packetNum = (byte)(data[1] & 0x7F);
                    // The buffer holds count times 62 bytes, while packets are placed at rx_index
                    // times max_packet_size; both sizes are 62 after driver_open(2, ...). A header
                    // of 0x83 means three packets and a 186-byte buffer, filled at offsets 0, 62
                    // and 124.
                    driver_data.rx_data = new byte[driver_data.rx_max_packetNum * 62];
                    driver_data.rx_cmd = data[0];
                }
                else
                {
                    driver_data.rx_index = data[1];
                }

                // Everything after the two header bytes is copied, so each packet can carry at
                // most 62 payload bytes and still stay inside its slot.
                Array.Copy(data, 2, driver_data.rx_data, driver_data.rx_index * driver_data.max_packet_size, data.Length - 2);

                // A one-packet message, with header 0x81, completes at once because rx_index 0
                // equals 1 - 1.
                if (driver_data.rx_index == driver_data.rx_max_packetNum - 1)
                {
                    byte[] find_data;
                    switch ((DEVICE_CMD_T)driver_data.rx_cmd)
                    {
                        case DEVICE_CMD_T.FIND_DEVICES_CMD_ACK:
                            if (DEVICE_STEP_T.DRIVER_FIND_DEVICES == device_step)
                            {
                                // The fields are in the same order as in the device-path find
                                // reply, but read from rx_data offset 0 because reassembly has
                                // already removed the command and header bytes.
                                Info.pid = driver_data.rx_data[0] | ((UInt32)driver_data.rx_data[1] << 8) | ((UInt32)driver_data.rx_data[2] << 16) | ((UInt32)driver_data.rx_data[3] << 24);
                                var version = driver_data.rx_data[4] | ((UInt32)driver_data.rx_data[5] << 8) | ((UInt32)driver_data.rx_data[6] << 16) | ((UInt32)driver_data.rx_data[7] << 24);
                                this.Info.version = norsarioSuiyi.wanisharetoall.get_versionString(version);
                                this.Info.md5actvie = (driver_data.rx_data[8] & 0x01) != 0;
                                this.Info.dfumode = ((driver_data.rx_data[8] & 0x02) != 0);
                                var mac = new byte[5];
                                Array.Copy(driver_data.rx_data, 9, mac, 0, 5);
                                this.Info.mac = norsarioSuiyi.wanisharetoall.ToHexString(mac);
                                this.Info.batteryValue = driver_data.rx_data[14];
                                this.Info.hostIndex = driver_data.rx_data[15];

                                bool find_flag = false;
                                for (int i = 0; i < find_list.Count; i++)
                                {
                                    var entry = find_list[i];
                                    if (entry.mac == this.Info.mac)
                                    {
                                        find_flag = true;
                                        entry.batteryValue = this.Info.batteryValue;
                                        break;
                                    }
                                }
                                if (!find_flag)
                                {
                                    find_list.Add(Info);
                                }
                                find_data = new byte[16];
                                Array.Copy(driver_data.rx_data, find_data, find_data.Length);
                                device_Event((int)EVENTCODE.DEVICE_GET_FIND_EVENT, Info.deviceType, get_device_info(Info));
                                Console.WriteLine("FIND_DEVICES_CMD_ACK:{0}", norsarioSuiyi.wanisharetoall.ToHexString(find_data));
                            }
                            break;
                        case DEVICE_CMD_T.OPEN_DEVICE_DRIVER_PIPE_ACK:
                            if (DEVICE_STEP_T.DRIVER_OPEN_DEVICE_DRIVER_PIPE == device_step)
                            {
                                var mac = new byte[5];
                                Array.Copy(driver_data.rx_data, 0, mac, 0, 5);
                                // Only an ack that echoes the opened MAC and the current
                                // wireless_driverID ends the step; any other ack leaves the open
                                // request to be sent again.
                                if (((norsarioSuiyi.wanisharetoall.ToHexString(mac) == this.open_deviceinfo.Info.mac)) &&
                                     (driver_data.wireless_driverID == driver_data.rx_data[5]))
                                {
                                    set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                                }
                            }
                            find_data = new byte[6];
                            Array.Copy(driver_data.rx_data, find_data, find_data.Length);
                            Console.WriteLine("OPEN_DEVICE_DRIVER_PIPE:{0}", norsarioSuiyi.wanisharetoall.ToHexString(find_data));
                            break;
                        case DEVICE_CMD_T.SYSTEM_USB_CMD:
                            // An echoed SYSTEM_USB_CMD ends whatever driver step is running.
                            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            break;
                        case DEVICE_CMD_T.DEVICE_STATE_NOTIFY:
                            if (DEVICE_STEP_T.DRIVER_GET_DEVICE_STATE_NOTIFY == device_step)
                            {
                                // Copies the first 20 bytes, so rx_data must hold at least that
                                // many or Array.Copy throws.
                                Array.Copy(driver_data.rx_data, 0, driver_device_state_data, 0, driver_device_state_data.Length);
                                Console.WriteLine("DRIVER_GET_DEVICE_STATE_NOTIFY:{0}", norsarioSuiyi.wanisharetoall.ToHexString(driver_device_state_data));                                
                                set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            }
                            break;
                        case DEVICE_CMD_T.BUTTONS_DATA_ACK:
                            // Profile reads are accepted only when payload byte 0 is the profile
                            // that was asked for, so a late reply for another profile is ignored
                            // and the request is sent again.
                            if (DEVICE_STEP_T.DRIVER_GET_BUTTONS_DATA == device_step && driver_data.tx_profile == driver_data.rx_data[0])
                            {
                                Array.Copy(driver_data.rx_data, 0, driver_buttons_data, 0, driver_buttons_data.Length);
                                Console.WriteLine("DRIVER_GET_BUTTONS_DATA:{0}", norsarioSuiyi.wanisharetoall.ToHexString(driver_buttons_data));
                                set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            }
                            break;
                        case DEVICE_CMD_T.PERFORMANCE_DATA_ACK:
                            if (DEVICE_STEP_T.DRIVER_GET_PERFORMANCE_DATA == device_step && driver_data.tx_profile == driver_data.rx_data[0])
                            {
                                Array.Copy(driver_data.rx_data, 0, driver_performance_data, 0, driver_performance_data.Length);
                                Console.WriteLine("DRIVER_GET_PERFORMANCE_DATA:{0}", norsarioSuiyi.wanisharetoall.ToHexString(driver_performance_data));
                                set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            }
                            break;
                        case DEVICE_CMD_T.LIGHTING_DATA_ACK:
                            if (DEVICE_STEP_T.DRIVER_GET_LIGHTING_DATA == device_step && driver_data.tx_profile == driver_data.rx_data[0])
                            {
                                Array.Copy(driver_data.rx_data, 0, driver_lighting_data, 0, driver_lighting_data.Length);
                                Console.WriteLine("DRIVER_GET_LIGHTING_DATA:{0}", norsarioSuiyi.wanisharetoall.ToHexString(driver_lighting_data));
                                set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            }
                            break;
                        case DEVICE_CMD_T.MACROS_DATA_ACK:
                            if (DEVICE_STEP_T.DRIVER_GET_MACROS_DATA == device_step && driver_data.tx_profile == driver_data.rx_data[0])
                            {
                                Array.Copy(driver_data.rx_data, 0, driver_macros_data, 0, driver_macros_data.Length);
                                Console.WriteLine("DRIVER_GET_MACROS_DATA:{0}", norsarioSuiyi.wanisharetoall.ToHexString(driver_macros_data));
                                set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            }
                            break;
                        case DEVICE_CMD_T.PROFILES_NAME_ACK:
                            if (DEVICE_STEP_T.DRIVER_GET_PROFILES_NAME == device_step)
                            {
                                Array.Copy(driver_data.rx_data, 0, driver_profile_name, 0, driver_profile_name.Length);
                                Console.WriteLine("DRIVER_GET_PROFILE_NAME:{0}", norsarioSuiyi.wanisharetoall.ToHexString(driver_profile_name));
                                set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            }
                            break;
                        case DEVICE_CMD_T.SURFACE_TUNING_ACK:
                            // Only logs, and only when status byte 0 is zero; this case does not
                            // end the step.
                            if (driver_data.rx_data[0] == 0)
                            {
                                Console.WriteLine("@界面匹配成功，数据为：" + driver_data.rx_data[1].ToString() + "，" + driver_data.rx_data[2].ToString());
                            }
                            break;
                        default:
                            // USB_ACK_CMD acknowledges update packets: data[2] is the command,
                            // data[3] the packet number (a first-packet header counts as 0) and
                            // data[4] a status. With status 0 and a match, tx_index moves on, and
                            // the transfer ends after its last packet. A nonzero status sets
                            // tx_index back to 0, so the whole payload is sent again from the
                            // first packet.
                            if (driver_data.rx_cmd == (byte)DEVICE_CMD_T.USB_ACK_CMD)
                            {
                                if (data[4] == 0x00)
                                {
                                    if ((data[3] & 0x80) > 0)
                                        data[3] = 0;
                                    if ((data[2] == driver_data.tx_cmd) && (data[3] == driver_data.tx_index))
                                    {
                                        driver_data.tx_index++;
                                        if (driver_data.tx_index_max == driver_data.tx_index)
                                        {
                                            set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                                        }
                                    }
                                }
                                else
                                {
                                    driver_data.tx_index = 0;
                                }
                            }
                            else
                            {
                                // Any other completed message ends the current step.
                                set_newDeviceStep(DEVICE_STEP_T.DEVICE_STEP_NONE);
                            }
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Fixed-size copies of the last successful driver reads. Each copy takes this many bytes
        /// from the start of rx_data, including the profile byte for the four profile reads.
        /// </summary>
        byte[] driver_device_state_data = new byte[20];
        byte[] driver_buttons_data = new byte[131 - 1];
        byte[] driver_performance_data = new byte[42 - 1];
        byte[] driver_lighting_data = new byte[29 - 1];
        byte[] driver_macros_data = new byte[647 - 1];
        byte[] driver_profile_name = new byte[36];
        #endregion
    }
}
