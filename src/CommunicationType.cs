/*
 * Base for every device link. Subclasses move the bytes in and out, and all of them hand received
 * bytes to Store_incoming_bytes. That method fills a shared 1024-byte ring and wakes the reader
 * through the event supplied at construction. The default virtual members let a link without
 * serial lines or a port list do nothing.
 */
using System.Collections.Generic;
using System.Threading;
using Server.Events;

using static Server.GlobalVariables;

namespace Server
{
    /// <summary>
    /// A link to a device. Incoming bytes are copied into the Incomming_buffer ring, the write
    /// index is advanced and the incoming event is set for the device's reader thread.
    /// </summary>
    public abstract class CommunicationType
    {
        public const int INCOMMING_BUFFER_SIZE = 1024;

        public byte[] Incomming_buffer = new byte[INCOMMING_BUFFER_SIZE];
        /// <summary>
        /// Volatile, so a reader on another thread sees the new write index only after the bytes it
        /// covers have been stored.
        /// </summary>
        public volatile int Receive_buffer_cyclic_index = 0;
        public bool Software_programmer_mode = false;
        public int Robot_get_configuration_wait_time = 1500;
        protected AutoResetEvent Incoming_byte_auto_reset_event;

        protected CommunicationType(AutoResetEvent incoming_byte_auto_reset_event)
        {
            Incoming_byte_auto_reset_event = incoming_byte_auto_reset_event;
        }

        protected void Store_incoming_bytes(byte[] data, int count)
        {
            // Works on a local copy and publishes the index once all bytes are in place; for
            // example, index 1022 plus 4 bytes fills 1022, 1023, 0 and 1 and leaves the index at
            // 2.
            int cyclic_index = Receive_buffer_cyclic_index;
            for (int i = 0; i < count; i++)
            {
                Incomming_buffer[cyclic_index] = data[i];
                cyclic_index = (cyclic_index + 1) % INCOMMING_BUFFER_SIZE;
            }
            Receive_buffer_cyclic_index = cyclic_index;
            Incoming_byte_auto_reset_event.Set();
        }

        public abstract void Open(int retries, bool throw_exception = true);
        public abstract bool Try_open();
        public abstract bool Is_open();
        public abstract void Close();
        public abstract void Write(byte[] data);
        public abstract string Get_port_name();
        public abstract void Update_port_name(string port_name);

        public virtual string[] Get_ports_name()
        {
            return new string[0];
        }

        public void Get_available_port_names()
        {
            // Hands the names out as a PortNamesEvent rather than returning them, so clients
            // receive them through Manager.Server_event.
            Manager.Publish(new PortNamesEvent(new List<string>(Get_ports_name())));
        }

        public virtual void Update_port_parameters(string port_name, DeviceType device_type, RobotType robot_type)
        {
            Update_port_name(port_name);
        }

        public virtual void Dtr_enable(bool enable)
        {
        }

        public virtual int Bytes_to_read()
        {
            return 0;
        }

        public virtual void Discard_in_buffer()
        {
        }
    }
}
