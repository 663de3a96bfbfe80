/*
 * Carries a robot link over Bluetooth LE through a network adapter. Connect opens a TCP connection
 * to the adapter and asks it for one device by name. Once the device is accepted, Connect starts a
 * background thread that copies every received block into the shared incoming ring, while writes
 * go straight to the same stream. Open, Try_open and Update_port_name all work from the stored
 * device name, so that name must be set before they can reach a device. Listing devices uses its
 * own short-lived adapter connection and leaves any open link untouched.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Server
{
    /// <summary>
    /// The robot's Bluetooth LE link. The Bluetooth adapter is reached at Manager.Ble_adapter
    /// (host:port): the device name is sent as "CONNECT name", an "OK" line answers, and then
    /// the bytes go both ways. "LIST" is answered with a line of the device names it serves.
    /// </summary>
    public class BLE : CommunicationType
    {
        /// <summary>
        /// Null whenever there is no link; Is_open tests it.
        /// </summary>
        TcpClient adapter;
        NetworkStream stream;
        string device_name;

        public BLE(AutoResetEvent incoming_byte_auto_reset_event) : base(incoming_byte_auto_reset_event)
        {
        }

        public bool Connect(string device_name)
        {
            // Drops any earlier link first, so each instance keeps at most one adapter connection.
            Disconnect();
            this.device_name = device_name;
            try
            {
                adapter = Open_adapter();
                stream = adapter.GetStream();
                string reply = Adapter_request(stream, "CONNECT " + device_name);
                if (reply != "OK")
                    throw new IOException("BLE device " + device_name + ": " + reply);
                // The reader captures this stream rather than the field, so a later Disconnect or
                // Connect cannot switch the thread to another link; once the connection is closed,
                // its Read fails and the thread ends.
                NetworkStream connected_stream = stream;
                new Thread(() => Read_link(connected_stream)) { IsBackground = true, Name = "BLE reader" }.Start();
                return true;
            }
            catch (Exception e)
            {
                Manager.Catch_exception(e, "BLE.Connect");
                // Closes the half-open connection so Is_open reports false after a refused or
                // failed request.
                Disconnect();
                return false;
            }
        }

        static TcpClient Open_adapter()
        {
            string[] address = Manager.Ble_adapter.Split(':');
            // Ble_adapter must be host:port, for example "localhost:5000" gives host localhost and
            // port 5000; a value without a colon throws here, which Connect and Get_ports_name
            // catch.
            return new TcpClient(address[0], int.Parse(address[1]));
        }

        /// <summary> Sends one request line to the adapter and returns its reply line </summary>
        static string Adapter_request(NetworkStream adapter_stream, string request)
        {
            // The writer is left undisposed, because disposing it would also close the adapter
            // stream.
            StreamWriter writer = new StreamWriter(adapter_stream) { AutoFlush = true, NewLine = "\n" };
            writer.WriteLine(request);
            string reply = string.Empty;
            // Reads one byte at a time and stops at the newline, so bytes the device sends after
            // the reply stay in the stream for Read_link.
            for (int b = adapter_stream.ReadByte(); b >= 0 && b != '\n'; b = adapter_stream.ReadByte())
                reply += (char)b;
            return reply.Trim();
        }

        void Read_link(NetworkStream connected_stream)
        {
            byte[] data = new byte[256];
            try
            {
                int count;
                // Read returns 0 when the adapter closes the connection, which ends the loop; an
                // exception from a closed stream ends it too.
                while ((count = connected_stream.Read(data, 0, data.Length)) > 0)
                    Store_incoming_bytes(data, count);
            }
            catch (Exception)
            {
            }
        }

        public void Disconnect()
        {
            if (adapter != null)
                adapter.Close();
            adapter = null;
            stream = null;
        }

        public override void Open(int retries, bool throw_exception = true)
        {
            // Each try calls Connect, which disconnects first; the loop stops as soon as a link is
            // up.
            for (int i = 0; i < retries && !Is_open(); i++)
                Connect(device_name);
            if (!Is_open() && throw_exception)
                throw new IOException("BLE device " + device_name + " is not connected");
        }

        public override bool Try_open()
        {
            return Is_open() || Connect(device_name);
        }

        public override bool Is_open()
        {
            return adapter != null && adapter.Connected;
        }

        public override void Close()
        {
            Disconnect();
        }

        public override void Write(byte[] data)
        {
            try
            {
                if (Is_open())
                    stream.Write(data, 0, data.Length);
            }
            catch (Exception)
            {
            }
        }

        public override string Get_port_name()
        {
            return device_name;
        }

        /// <summary> Another device name drops the link, so Try_open reaches the new device </summary>
        public override void Update_port_name(string port_name)
        {
            if (device_name != port_name)
                Disconnect();
            device_name = port_name;
        }

        /// <summary> The device names the adapter reports </summary>
        public override string[] Get_ports_name()
        {
            try
            {
                using (TcpClient list_adapter = Open_adapter())
                    return Adapter_request(list_adapter.GetStream(), "LIST").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception e)
            {
                Manager.Catch_exception(e, "BLE.Get_ports_name");
                return new string[0];
            }
        }
    }
}
