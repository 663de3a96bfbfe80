/*
 * Wraps a serial port as a device link. Opening the port also starts a background reader that
 * copies each block it reads into the shared incoming ring, and closing the port waits for that
 * reader to stop. Open retries with a 100 ms pause, while Try_open makes a single attempt.
 * Update_port_parameters sets the port name and the baud rate for the device kind. Changing the
 * name first closes the port, because SerialPort does not accept a new name while it is open.
 */
using System;
using System.IO.Ports;
using System.Threading;

using static Server.GlobalVariables;

namespace Server
{
    /// <summary>
    /// A serial port. Mono raises no DataReceived event, so a reader thread copies the bytes into
    /// the incoming ring.
    /// </summary>
    public class ComPort : CommunicationType
    {
        public const int ROBOT_BAUD_RATE = 115200;
        public const int MULTIMETER_BAUD_RATE = 2400;

        /// <summary>
        /// The 100 ms ReadTimeout makes each blocking Read return regularly, so the reader notices
        /// within about that time that IsOpen has turned false.
        /// </summary>
        SerialPort serial_port = new SerialPort() { BaudRate = ROBOT_BAUD_RATE, ReadTimeout = 100 };
        Thread reader_thread;

        public ComPort(AutoResetEvent incoming_byte_auto_reset_event) : base(incoming_byte_auto_reset_event)
        {
        }

        void Open_port()
        {
            // Returns early when the port is already open, so no second reader thread starts for
            // the same port.
            if (serial_port.IsOpen)
                return;
            serial_port.Open();
            reader_thread = new Thread(Read_port) { IsBackground = true, Name = "ComPort reader " + serial_port.PortName };
            reader_thread.Start();
        }

        void Read_port()
        {
            byte[] data = new byte[256];
            while (serial_port.IsOpen)
            {
                try
                {
                    // SerialPort.Read returns at least one byte or throws, so the count handed on
                    // is never zero.
                    Store_incoming_bytes(data, serial_port.Read(data, 0, data.Length));
                }
                catch (TimeoutException)
                {
                }
                catch (Exception)
                {
                    // The port was closed or its device went away
                    return;
                }
            }
        }

        public override void Open(int retries, bool throw_exception = true)
        {
            // i counts attempts from 1, so retries = 3 gives three attempts with two 100 ms
            // pauses; retries of 0 or 1 both mean a single attempt.
            for (int i = 1; ; i++)
            {
                try
                {
                    Open_port();
                    return;
                }
                catch (Exception)
                {
                    if (i >= retries)
                    {
                        if (throw_exception)
                            throw;
                        return;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public override bool Try_open()
        {
            try
            {
                Open_port();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override bool Is_open()
        {
            return serial_port.IsOpen;
        }

        /// <summary> Also waits for the reader thread to end, so it cannot read from a port opened after this one </summary>
        public override void Close()
        {
            try
            {
                if (serial_port.IsOpen)
                    serial_port.Close();
            }
            catch (Exception e)
            {
                Manager.Catch_exception(e, "ComPort.Close " + serial_port.PortName);
            }
            // Skips the join when Close runs on the reader thread itself, which could never see
            // itself end.
            if (reader_thread != null && reader_thread != Thread.CurrentThread)
                reader_thread.Join(1000);
        }

        public override void Write(byte[] data)
        {
            if (!serial_port.IsOpen)
                return;
            try
            {
                serial_port.Write(data, 0, data.Length);
            }
            catch (Exception)
            {
            }
        }

        public override string[] Get_ports_name()
        {
            return SerialPort.GetPortNames();
        }

        public override string Get_port_name()
        {
            return serial_port.PortName;
        }

        public override void Update_port_name(string port_name)
        {
            if (serial_port.PortName == port_name)
                return;
            Close();
            serial_port.PortName = port_name;
        }

        public override void Update_port_parameters(string port_name, DeviceType device_type, RobotType robot_type)
        {
            Update_port_name(port_name);
            // Only the multimeter runs at 2400 baud; every other device uses 115200.
            serial_port.BaudRate = device_type == DeviceType.Mulitimeter ? MULTIMETER_BAUD_RATE : ROBOT_BAUD_RATE;
        }

        public override void Dtr_enable(bool enable)
        {
            serial_port.DtrEnable = enable;
        }

        public override int Bytes_to_read()
        {
            // Returns 0 for a closed port, where BytesToRead would throw.
            return serial_port.IsOpen ? serial_port.BytesToRead : 0;
        }

        public override void Discard_in_buffer()
        {
            if (serial_port.IsOpen)
                serial_port.DiscardInBuffer();
        }
    }
}
