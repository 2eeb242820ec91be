using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// norsarioDevice writes its results to Console, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pelbenix
{
    public class norsarioDeviceTests
    {
        norsarioDevice device = new norsarioDevice();
        norsarioReceiver receiver = new norsarioReceiver();
        List<byte[]> sent = new List<byte[]>();
        List<(int code, string text)> events = new List<(int, string)>();
        StringWriter output = new StringWriter();

        public norsarioDeviceTests()
        {
            Console.SetOut(output);
            device.delegateDevice_SendData += data_Send;
            device.delegateDevice_DriverSendData += data_Send;
            device.delegate_cmd_event += (code, type, text) => events.Add((code, text));
        }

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
                byte[] report;
                while ((report = receiver.rx_Take()) != null)
                {
                    device.rx_Process(report);
                }
            }
        }

        // A tick whose answers are lost on the way back.
        void tick_Lost()
        {
            device.timer_handler();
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

        static readonly string[] read_lines = { "DRIVER_GET_DEVICE_STATE_NOTIFY", "", "DRIVER_GET_BUTTONS_DATA", "DRIVER_GET_PERFORMANCE_DATA", "DRIVER_GET_LIGHTING_DATA", "DRIVER_GET_MACROS_DATA", "DRIVER_GET_PROFILE_NAME" };

        // Reads a record of profile 0 over the driver path; the printed line is the stand-in's record.
        void read_Matches(int type)
        {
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
            Assert.Contains((301, $"2#5#{receiver.pid:X8}#{mac}#{v >> 24}.{(v >> 16) & 0xFF}.{(v >> 8) & 0xFF}.{v & 0xFF}#{receiver.battery}"), events);
            Assert.Contains(driverPath ? "FIND_DEVICES_CMD_ACK:" : "MAC:" + mac, output.ToString());
        }

        [Fact]
        public void pipe_opens_once_mac_and_pipe_id_are_echoed()
        {
            device.driver_start_FindDevices();
            run_Ticks(1);
            device.stop_FindDevices();
            device.driver_open_Device(device.Info, 32, 10, 1);
            tick_Lost();
            byte[] request = sent[^1];
            int count = sent.Count;
            // A wrong pipe ID keeps the request going out; the stand-in's echo ends it.
            device.rx_Process(report(67, 0x81, request[2], request[3], request[4], request[5], request[6], (byte)(request[7] + 1)));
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
            open_Pipe();
            read_Matches(type);
        }

        [Fact]
        public void read_reply_of_another_profile_is_ignored()
        {
            open_Pipe();
            device.driver_get_device_buttons();
            device.rx_Process(report(70, 0x81, 1));
            Assert.DoesNotContain("DRIVER_GET_BUTTONS_DATA", output.ToString());
            run_Ticks(1);
            Assert.Contains("DRIVER_GET_BUTTONS_DATA:" + Convert.ToHexString(receiver.record(2, 0)), output.ToString());
        }
    }
}
