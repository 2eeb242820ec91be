using System;

namespace pelbenix
{
    /// <summary>
    /// Wires norsarioDevice to the stand-in of the device as the configuration program would:
    /// a timer calls timer_handler, and every report the device sends back goes to rx_Process.
    /// </summary>
    class Program
    {
        static norsarioDevice device = new norsarioDevice();
        static norsarioReceiver receiver = new norsarioReceiver();

        static void Main()
        {
            device.delegateDevice_SendData += receiver.data_Send;
            device.delegateDevice_DriverSendData += receiver.data_Send;
            device.delegate_cmd_event += (code, type, text) => Console.WriteLine("event {0}: {1}", code, text);

            // Search over the driver path, then open the pipe of the device found.
            device.driver_start_FindDevices();
            run_Ticks(3);
            device.stop_FindDevices();
            device.driver_open_Device(device.Info, 32, 10, 1);
            run_Ticks(3);

            // Read the buttons over the open pipe; the class prints the record.
            device.driver_get_device_buttons();
            run_Ticks(1);

            // Search over the device path, then open the device and read its name, serial number,
            // host config and flash tables into buffers sized for the stand-in's table.
            device.start_FindDevices();
            run_Ticks(3);
            device.stop_FindDevices();
            device.open_deviceinfo.table_Start = 0;
            device.open_deviceinfo.table_Size = (UInt32)receiver.flash.Length;
            device.open_deviceinfo.map_size = 1024;
            device.open_deviceinfo.hostCfg = new byte[receiver.host_config.Length];
            device.open_deviceinfo.tableData = new byte[receiver.flash.Length];
            device.loadingBar_init((1024 + 24576) / 32 + 3);
            device.open_Device(device.Info, 32, 10, 1);
            run_Ticks(400);
        }

        static void run_Ticks(int count)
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
    }
}
