using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static pelbenix.norsarioDevice;

// norsarioDevice writes its results to Console, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pelbenix
{
    public class norsarioDeviceTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so each test starts with its
        /// own device, receiver, logs and output.
        /// </summary>
        norsarioDevice device = new norsarioDevice();
        norsarioReceiver receiver = new norsarioReceiver();
        List<byte[]> sent = new List<byte[]>();
        List<(EVENTCODE code, string text)> events = new List<(EVENTCODE, string)>();
        StringWriter output = new StringWriter();

        public norsarioDeviceTests()
        {
            // Console is shared by the whole process, and each instance replaces its writer, so
            // output holds only this test's printed lines.
            Console.SetOut(output);
            device.delegateDevice_SendData += data_Send;
            device.delegateDevice_DriverSendData += data_Send;
            device.delegate_cmd_event += (code, type, text) => events.Add(((EVENTCODE)code, text));
        }

        /// <summary>
        /// Both delegates point here, so sent keeps the reports of both paths in the order they
        /// left.
        /// </summary>
        bool data_Send(byte[] report)
        {
            sent.Add(report);
            return receiver.data_Send(report);
        }

        // Each tick as the timer gives it, every reply handed to rx_Process as the read loop does.
        void run_Ticks(int count)
        {
            for (int i = 0; i < count; i++)
            {
                device.timer_handler();
                deliver();
            }
        }

        /// <summary>
        /// A reply that makes rx_Process send again leads the receiver to queue more answers
        /// synchronously. The loop picks those up too, so it ends only when the exchange goes
        /// quiet.
        /// </summary>
        void deliver()
        {
            byte[] report;
            while ((report = receiver.rx_Take()) != null)
            {
                device.rx_Process(report);
            }
        }

        // The waiting replies are lost on the way back.
        void lose()
        {
            // Drops every waiting reply, so a test can check that the device sends the request
            // again on a later tick.
            while (receiver.rx_Take() != null) { }
        }

        void open_Pipe()
        {
            device.driver_start_FindDevices();
            run_Ticks(1);
            device.stop_FindDevices();
            device.driver_open_Device(device.Info, 32, 10, 1);
            run_Ticks(1);
        }

        // Device-path search, then the open with buffers and geometry for the stand-in's table.
        void open_DevicePath()
        {
            device.start_FindDevices();
            run_Ticks(1);
            device.stop_FindDevices();
            device.open_deviceinfo.table_Size = (UInt32)receiver.flash.Length;
            device.open_deviceinfo.map_size = 1024;
            device.open_deviceinfo.hostCfg = new byte[receiver.host_config.Length];
            device.open_deviceinfo.tableData = new byte[receiver.flash.Length];
            device.loadingBar_init(1000);
            device.open_Device(device.Info, 32, 10, 1);
        }

        /// <summary>
        /// Indexed by record type, like the receiver's tables; type 1 has no read and so no label.
        /// </summary>
        static readonly string[] read_lines = { "DRIVER_GET_DEVICE_STATE_NOTIFY", "", "DRIVER_GET_BUTTONS_DATA", "DRIVER_GET_PERFORMANCE_DATA", "DRIVER_GET_LIGHTING_DATA", "DRIVER_GET_MACROS_DATA", "DRIVER_GET_PROFILE_NAME" };

        // Reads a record of profile 0 over the driver path; the printed line is the stand-in's record.
        void read_Matches(int type)
        {
            // Any other type, 6 in practice, reads the profile name.
            Action read = type switch
            {
                0 => device.driver_get_device_state,
                2 => device.driver_get_device_buttons,
                3 => device.driver_get_device_performace,
                4 => device.driver_get_device_lighting,
                5 => device.driver_get_device_macros,
                _ => device.driver_get_device_profilename,
            };
            read();
            run_Ticks(1);
            // The printed line is the label, a colon, the record in upper-case hex and a newline;
            // a 130-byte buttons record gives 260 hex digits.
            Assert.Contains(read_lines[type] + ":" + Convert.ToHexString(receiver.record(type, 0)) + Environment.NewLine, output.ToString());
        }

        static byte[] report(params byte[] head)
        {
            byte[] data = new byte[64];
            head.CopyTo(data, 0);
            return data;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void search_reports_the_device(bool driverPath)
        {
            if (driverPath)
                device.driver_start_FindDevices();
            else
                device.start_FindDevices();
            run_Ticks(1);
            device.stop_FindDevices();

            UInt32 v = receiver.version;
            string mac = Convert.ToHexString(receiver.mac);
            Assert.Contains((EVENTCODE.DEVICE_GET_FIND_EVENT, $"2#5#{receiver.pid:X8}#{mac}#{v >> 24}.{(v >> 16) & 0xFF}.{(v >> 8) & 0xFF}.{v & 0xFF}#{receiver.battery}"), events);
            // The + binds only to the second branch, so the driver path checks the bare label and
            // the device path checks "MAC:" followed by the hex.
            Assert.Contains(driverPath ? "FIND_DEVICES_CMD_ACK:" : "MAC:" + mac, output.ToString());
        }

        [Fact]
        public void pipe_opens_once_mac_and_pipe_id_are_echoed()
        {
            device.driver_start_FindDevices();
            run_Ticks(1);
            device.stop_FindDevices();
            device.driver_open_Device(device.Info, 32, 10, 1);
            device.timer_handler();
            lose();
            byte[] request = sent[^1];
            int count = sent.Count;
            // A wrong pipe ID keeps the request going out; the stand-in's echo ends it.
            device.rx_Process(report((byte)DEVICE_CMD_T.OPEN_DEVICE_DRIVER_PIPE_ACK, 0x81, request[2], request[3], request[4], request[5], request[6], (byte)(request[7] + 1)));
            run_Ticks(1);
            Assert.Equal(count + 1, sent.Count);
            Assert.Equal(request, sent[^1]);
            run_Ticks(2);
            Assert.Equal(count + 1, sent.Count);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        [InlineData(6)]
        public void driver_read_prints_the_record(int type)
        {
            // Type 1 is left out, since it has neither a record nor a read.
            open_Pipe();
            read_Matches(type);
        }

        [Fact]
        public void read_reply_of_another_profile_is_ignored()
        {
            open_Pipe();
            device.driver_get_device_buttons();
            device.rx_Process(report((byte)DEVICE_CMD_T.BUTTONS_DATA_ACK, 0x81, 1));
            Assert.DoesNotContain("DRIVER_GET_BUTTONS_DATA", output.ToString());
            run_Ticks(1);
            Assert.Contains("DRIVER_GET_BUTTONS_DATA:" + Convert.ToHexString(receiver.record(2, 0)), output.ToString());
        }

        static byte[] counting(int length)
        {
            byte[] data = new byte[length];
            for (int i = 1; i < length; i++)
            {
                data[i] = (byte)(200 - i);
            }
            return data;
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        public void record_write_is_read_back(int type)
        {
            open_Pipe();
            byte[] data = counting(receiver.record(type, 0).Length);
            string hex = Convert.ToHexString(data);
            Action write = type switch
            {
                2 => () => device.driver_update_device_buttons(0, hex),
                3 => () => device.driver_update_device_performance(0, hex),
                4 => () => device.driver_update_device_lighting(0, hex),
                _ => () => device.driver_update_device_macro(0, 0, hex),
            };
            write();
            run_Ticks(12);
            Assert.Equal(data, receiver.record(type, 0));
            read_Matches(type);
        }

        [Fact]
        public void button_write_sets_one_entry()
        {
            open_Pipe();
            device.driver_update_device_button(0, 3, "00030102030405060708");
            run_Ticks(2);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, receiver.record(2, 0)[26..34]);
            read_Matches(2);
        }

        [Fact]
        public void macro_name_write_sets_the_name_field()
        {
            open_Pipe();
            device.driver_update_device_macroname(0, 2, "Fire");
            run_Ticks(2);
            byte[] field = new byte[34];
            "Fire"u8.ToArray().CopyTo(field, 0);
            Assert.Equal(field, receiver.record(5, 0)[3..37]);
            read_Matches(5);
        }

        [Fact]
        public void profile_name_write_is_read_back()
        {
            open_Pipe();
            device.driver_update_device_profilename(0, 1, "Work");
            run_Ticks(2);
            byte[] record = new byte[36];
            // Byte 0 is profile 0, byte 1 is 1, and the name follows; the rest of the 36 bytes
            // stay zero.
            new byte[] { 0, 1, (byte)'W', (byte)'o', (byte)'r', (byte)'k' }.CopyTo(record, 0);
            Assert.Equal(record, receiver.record(6, 0));
            read_Matches(6);
        }

        [Fact]
        public void empty_data_sends_the_built_in_payload()
        {
            open_Pipe();
            device.driver_update_device_lighting(0, "");
            run_Ticks(2);
            // The expected value is 28 bytes, exactly the size of a lighting record.
            Assert.Equal(Convert.FromHexString("000206FF0200FFFF0000FF8000FFFF0000FF0000FFFF0000FFFF00FF"), receiver.record(4, 0));
        }

        [Fact]
        public void clear_zeroes_and_reset_restores_a_record()
        {
            open_Pipe();
            device.driver_clear_data(2, 0, 0);
            run_Ticks(2);
            // Clear leaves all 130 bytes zero. Reset then removes the record, so it is built again
            // and matches a fresh receiver's.
            Assert.Equal(new byte[130], receiver.record(2, 0));
            read_Matches(2);
            device.driver_reset_data(2, 0, 0);
            run_Ticks(2);
            Assert.Equal(new norsarioReceiver().record(2, 0), receiver.record(2, 0));
        }

        [Fact]
        public void surface_tuning_prints_its_result()
        {
            open_Pipe();
            device.driver_turning_surface(true);
            run_Ticks(2);
            Assert.Contains("@界面匹配成功，数据为：1，0", output.ToString());
        }

        [Fact]
        public void failed_usb_ack_restarts_the_write()
        {
            open_Pipe();
            byte[] data = counting(130);
            device.driver_update_device_buttons(0, Convert.ToHexString(data));
            run_Ticks(1);
            int count = sent.Count;
            device.rx_Process(report((byte)DEVICE_CMD_T.USB_ACK_CMD, 0x81, (byte)DEVICE_CMD_T.BUTTONS_DATA_UPDATE, 1, 1));
            run_Ticks(1);
            // 130 bytes make (130 + 61) / 62 = 3 packets, so a restart sends the first packet
            // again, with header 0x80 | 3 = 0x83.
            Assert.Equal(0x83, sent[count][1]);
            run_Ticks(3);
            Assert.Equal(data, receiver.record(2, 0));
        }

        [Fact]
        public void open_reads_name_sn_host_config_and_tables()
        {
            open_DevicePath();
            run_Ticks(400);
            // Find and bar-step events are filtered out, which leaves the read steps in the order
            // the device raises them.
            Assert.Equal(new[] { EVENTCODE.DEVICE_GET_NAME_EVENT, EVENTCODE.DEVICE_GET_SN_EVENT, EVENTCODE.DEVICE_GET_HOSTCONFIG_EVENT, EVENTCODE.DEVICE_GET_FLASHCONFIG_EVENT, EVENTCODE.DEVICE_READ_INFO_FINISH },
                events.Select(e => e.code).Where(code => code > EVENTCODE.DEVICE_GET_FIND_EVENT && code != EVENTCODE.DEVICE_BAR_STEP_EVENT));
            Assert.Contains((EVENTCODE.DEVICE_GET_NAME_EVENT, receiver.name), events);
            Assert.Contains((EVENTCODE.DEVICE_GET_SN_EVENT, receiver.sn), events);
            Assert.Equal(receiver.host_config, device.open_deviceinfo.hostCfg);
            foreach (var (start, end) in new[] { (0, 8192 + 1024), (16384, 16384 + 1024), (24576, 24576 + 1024) })
            {
                Assert.Equal(receiver.flash[start..end], device.open_deviceinfo.tableData[start..end]);
            }
            var progress = events.Where(e => e.code == EVENTCODE.DEVICE_BAR_STEP_EVENT).Select(e => int.Parse(e.text)).ToList();
            // The progress values must not go down, and there must be more than 300 of them.
            Assert.True(progress.Count > 300);
            Assert.Equal(progress.OrderBy(value => value), progress);
            Assert.True(device.open_deviceinfo.openFlag);
        }

        [Theory]
        [InlineData("")]
        [InlineData("SN-0123456789ABCD")]
        public void sn_length_outside_1_to_16_raises_no_event(string sn)
        {
            receiver.sn = sn;
            open_DevicePath();
            run_Ticks(400);
            Assert.DoesNotContain(events, e => e.code == EVENTCODE.DEVICE_GET_SN_EVENT);
            Assert.Contains(events, e => e.code == EVENTCODE.DEVICE_READ_INFO_FINISH);
        }

        [Fact]
        public void name_reply_out_of_order_sends_index_error()
        {
            open_DevicePath();
            // Bytes 1 and 2 give index 5 with length 1, while index 0 is the one awaited.
            device.rx_Process(report((byte)DEVICE_CMD_T.DEVICE_INFO_NAME_CMD_ACK, 5, 0, 1, 0));
            run_Ticks(1);
            // The error frame names the MAC, 32, an index of zero and the reply command it
            // rejects.
            Assert.Equal(new byte[] { (byte)DEVICE_CMD_T.DEVICE_ERROR_INDEX_ACK }.Concat(receiver.mac).Concat(new byte[] { 32, 0, 0, (byte)DEVICE_CMD_T.DEVICE_INFO_NAME_CMD_ACK }), sent[^1]);
        }

        [Fact]
        public void macro_key_update_fills_the_slot()
        {
            open_Pipe();
            byte[] data = counting(128);
            device.start_MacroKeyUpdate(2, data);
            run_Ticks(5);
            // Byte 9 is the length of a macro-key frame; the last frame carries the final 4 bytes.
            Assert.Equal(4, sent[^1][9]);
            Assert.Equal(data, receiver.macro_keys[2]);
            int count = sent.Count;
            // A further tick sends nothing, so the update has ended.
            run_Ticks(1);
            Assert.Equal(count, sent.Count);
        }

        [Fact]
        public void queued_frames_are_confirmed_in_order()
        {
            open_Pipe();
            device.add_TxData(DEVICE_CMD_T.DEVICE_INFO_NAME_UPDATECMD, 1, new byte[] { 4, (byte)'D', (byte)'e', (byte)'s', (byte)'k' });
            device.add_TxData(DEVICE_CMD_T.DEVICE_HOSTINDEX_CHANGE, 2, new byte[] { 2 });
            deliver();
            int count = sent.Count;
            run_Ticks(2);
            // After both acks, two ticks send nothing, so both frames count as confirmed.
            Assert.Equal(count, sent.Count);

            open_DevicePath();
            run_Ticks(400);
            Assert.Contains((EVENTCODE.DEVICE_GET_NAME_EVENT, "Desk"), events);
        }

        [Fact]
        public void queued_frame_whose_answer_is_lost_is_sent_again()
        {
            open_Pipe();
            device.add_TxData(DEVICE_CMD_T.DEVICE_HOSTINDEX_CHANGE, 7, new byte[] { 1 });
            byte[] frame = sent[^1];
            lose();
            int count = sent.Count;
            // With the answer lost, two ticks send the same frame exactly once more.
            run_Ticks(2);
            Assert.Equal(count + 1, sent.Count);
            Assert.Equal(frame, sent[^1]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void init_drops_queued_frames_close_keeps_them(bool init)
        {
            open_Pipe();
            device.add_TxData(DEVICE_CMD_T.DEVICE_HOSTINDEX_CHANGE, 7, new byte[] { 1 });
            byte[] first = sent[^1];
            lose();
            if (init)
                device.Device_Init(1);
            else
                device.Device_Close();
            device.add_TxData(DEVICE_CMD_T.DEVICE_HOSTINDEX_CHANGE, 8, new byte[] { 2 });
            deliver();
            int count = sent.Count;
            run_Ticks(1);
            // After Device_Init(1) the lost first frame is gone, and the second one is already
            // acked, so the tick sends nothing. After Device_Close the first frame is still
            // waiting and goes out again.
            if (init)
                Assert.Equal(count, sent.Count);
            else
                Assert.Equal(first, sent[count]);
        }
    }
}
