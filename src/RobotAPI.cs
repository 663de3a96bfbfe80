/*
 * Frames requests to a robot, sends them through a serial or BLE device, and parses the robot's
 * replies on a dedicated incoming thread. That thread reads bytes from the device's ring buffer,
 * assembles and verifies frames, and dispatches them by message id to handlers. The handlers store
 * values in Response_info slots, indexed by id and parameter index, and signal wait events.
 * Senders reset the matching event, send, and then wait on it, so a reply counts only if it
 * arrives after the request. Api_params_returned and Requested_eeprom_param_index are static and
 * so are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Server.Events;

using static Server.GlobalVariables;

namespace Server
{
    /// <summary>
    /// Framed API link to a robot (and to the devices that speak the robot's protocol).
    /// Frame: [0] start 170, [1] length of the whole frame with its checksum, [2] message type,
    /// [3] message id, [4],[5] indication bytes, then the payload, last byte Check_sum.
    /// A request from the PC carries a ushort parameter id at [6], a uint parameter value at [8]
    /// and its parameters from [12]. In the robot's replies a parameter message holds
    /// [4] = count, [5] = first index and count int32 values from [6]; a miscellaneous reply holds
    /// its sub-command at [6] and int32 values from [8]; a string holds [4] = string id and its
    /// text from [6].
    /// </summary>
    public class RobotAPI : DeviceTypeAPI
    {
        /// <summary>
        /// Every frame starts with this byte; the reader skips anything that comes before it.
        /// </summary>
        public const byte START_CHAR = 170;
        /// <summary>
        /// Message type written at [2] of every request from the PC.
        /// </summary>
        public const byte PC_MESSAGE_TYPE = 30;
        /// <summary>
        /// Six header bytes plus the checksum; a length byte below this value drops the frame at
        /// once.
        /// </summary>
        const int MINIMUM_FRAME_LENGTH = 7;

        /// <summary>
        /// The values double as indexes into Response_info and as the byte at [3]. Ids without
        /// their own handler are parsed as parameter messages.
        /// </summary>
        public enum ApiMessageId
        {
            Periodic                    = 0x01,
            Eeprom_param_get            = 0x02,
            Eeprom_param_set            = 0x03,
            Acknowledge                 = 0x04,
            Eeprom_param_get_default    = 0x05,
            Eeprom_string_get           = 0x06,
            Eeprom_string_set           = 0x07,
            Telemetry                   = 0x08,
            Robot_configuration         = 0x09,
            A2d                         = 0x0A,
            Factory_default             = 0x0B,
            Bit_start                   = 0x0C,
            Bit_result                  = 0x0D,
            Bit_user_message            = 0x0E,
            Bit_user_response           = 0x0F,
            Production_procedure        = 0x10,
            Fake_button_press           = 0x11,
            Automatic_operation         = 0x12,
            Miscellaneous               = 0x16,
        }

        /// <summary>
        /// Sent as the parameter id of a Miscellaneous request.
        /// </summary>
        public enum MiscellaneousType
        {
            enable_periodic_communication   = 0x01,
            check_connection                = 0x02,
            enable_keep_alive               = 0x03,
            reset_sleep_counter             = 0x04,
            get_user_messages_enable        = 0x05,
            check_calibration_state         = 0x06,
            enable_telemetry                = 0x07,
            enable_get_settings             = 0x08,
            clear_notification              = 0x09,
            get_notifications               = 0x0A,
        }

        /// <summary>
        /// Indexes into the Eeprom_param_get slot of Response_info.
        /// </summary>
        public enum EepromParameterId
        {
            API_EEPROM_PARAM_ID_ENABLE_GSM          = 40,
            API_EEPROM_PARAM_ID_DEBUG_MISC_BITMAP   = 41,
        }

        /// <summary>
        /// Indexes into the Eeprom_string_get slot; a string reply carries its id at [4].
        /// </summary>
        public enum EepromStringId
        {
            Robot_serial_number     = 0,
            Mainboard_serial_number = 1,
            Software_version        = 2,
            Ble_name                = 3,
        }

        /// <summary>
        /// Sent as the parameter id of a Factory_default request.
        /// </summary>
        public enum FactoryDefaultType
        {
            Eeprom_parameters   = 0,
            Eeprom_strings      = 1,
            All                 = 2,
        }

        /// <summary>
        /// Rebuilt by each call to Build_api_messages.
        /// </summary>
        public static List<ApiMessageCommandType> ApiMessages;
        /// <summary>
        /// Static, so every instance shares it. A caller sets it before an eeprom parameter
        /// request, and the parameters handler compares against it.
        /// </summary>
        public static int Requested_eeprom_param_index;
        static readonly AutoResetEvent api_params_returned = new AutoResetEvent(false);
        /// <summary>
        /// One lock for the shared instances of all subclasses.
        /// </summary>
        static readonly object instance_lock = new object();

        public CommunicationType Communication_device;
        public List<ResponseInfoType> Response_info = new List<ResponseInfoType>();
        /// <summary>
        /// Result of the last Wait_for_acknowledge.
        /// </summary>
        public bool Acknowledge_recived = false;
        public AutoResetEvent Eeprom_params_received = new AutoResetEvent(false);
        public AutoResetEvent Eeprom_string_received = new AutoResetEvent(false);
        protected AutoResetEvent Incoming_byte_auto_reset_event = new AutoResetEvent(false);
        /// <summary>
        /// Manual reset, so it stays set until the next send resets it. Both acknowledge and
        /// miscellaneous replies set it.
        /// </summary>
        ManualResetEvent acknowledge_event = new ManualResetEvent(false);
        ManualResetEvent periodic_message_event = new ManualResetEvent(false);
        /// <summary>
        /// Written by the incoming thread from periodic messages and read by Find_robot.
        /// </summary>
        RobotType found_robot_type = RobotType.None;

        /// <summary> One event for every device: a reply may come from another device than the one waited on </summary>
        public AutoResetEvent Api_params_returned
        {
            get { return api_params_returned; }
        }

        public RobotAPI(ConnectionType connection_type, DeviceType device_type, RobotType robot_type, string com_port = null)
            : base(connection_type, device_type, robot_type)
        {
            // Both devices are given Incoming_byte_auto_reset_event, the event the incoming thread
            // waits on.
            if (connection_type == ConnectionType.Ble)
                Communication_device = new BLE(Incoming_byte_auto_reset_event);
            else
                Communication_device = new ComPort(Incoming_byte_auto_reset_event);
            // The docking station makes its own slots
            if (device_type != DeviceType.Docking_station)
            {
                // One slot per id, from 0 to the largest ApiMessageId, so a reply's id indexes
                // Response_info directly. Each slot starts with MAX_API_PARAMETERS null entries.
                // Example: the largest id is 0x16, which gives 23 slots.
                for (int i = 0; i <= Enum.GetValues(typeof(ApiMessageId)).Cast<int>().Max(); i++)
                    Response_info.Add(new ResponseInfoType(i, new List<APIParametersType>(new APIParametersType[MAX_API_PARAMETERS])));
            }
            // When a port is given the link opens at once; otherwise the port is set later, as
            // Find_robot does.
            if (com_port != null)
            {
                Communication_device.Update_port_parameters(com_port, device_type, robot_type);
                Communication_device.Open(5, false);
            }
            // Every instance starts its own incoming thread, which loops for the life of the
            // process as a background thread.
            new Thread(new ThreadStart(Incoming_communication_handler)) { IsBackground = true, Name = GetType().Name + " incoming thread" }.Start();
        }

        /// <summary>
        /// Double-checked creation: the unlocked test skips the lock once the instance exists, and
        /// the locked test keeps two threads from both calling create.
        /// </summary>
        protected static T Shared_instance<T>(ref T instance, Func<T> create) where T : RobotAPI
        {
            if (instance == null)
                lock (instance_lock)
                {
                    if (instance == null)
                        instance = create();
                }
            return instance;
        }

        public override List<ApiMessageCommandType> Build_api_messages()
        {
            // Lists one command per ApiMessageId, with its name and numeric id.
            ApiMessages = Enum.GetValues(typeof(ApiMessageId)).Cast<ApiMessageId>()
                .Select(id => new ApiMessageCommandType(id.ToString(), (int)id)).ToList();
            return ApiMessages;
        }

        //////////////////////////////////////////////////////////////////////////
        /// Incoming frames: cut from the ring, checked for length and checksum, dispatched by id
        public override void Incoming_communication_handler()
        {
            // Bytes of the frame being assembled. They are kept across wakeups, so a frame split
            // over several reads still completes.
            List<byte> frame = new List<byte>();
            // Read position in the ring. It chases the device's write index and wraps at
            // INCOMMING_BUFFER_SIZE.
            int cyclic_index = 0;
            while (true)
            {
                // One signal may cover many bytes, so the inner loop drains everything up to the
                // write index.
                Incoming_byte_auto_reset_event.WaitOne();
                while (Communication_device.Receive_buffer_cyclic_index != cyclic_index)
                {
                    byte incomming_byte = Communication_device.Incomming_buffer[cyclic_index];
                    cyclic_index = (cyclic_index + 1) % CommunicationType.INCOMMING_BUFFER_SIZE;
                    // Outside a frame, bytes are skipped until a start byte arrives.
                    if (frame.Count == 0 && incomming_byte != START_CHAR)
                        continue;
                    frame.Add(incomming_byte);
                    // The second byte is the full length including the checksum. A length below
                    // MINIMUM_FRAME_LENGTH cannot be a frame, so assembly starts over.
                    if (frame.Count == 2 && incomming_byte < MINIMUM_FRAME_LENGTH)
                        frame.Clear();
                    else if (frame.Count > 2 && frame.Count == frame[1])
                    {
                        // The frame is complete when its byte count equals the length byte.
                        // Example: a length of 13 completes on the 13th byte, and [12] is the
                        // checksum.
                        byte[] packet = frame.ToArray();
                        frame.Clear();
                        // A frame whose checksum does not match is dropped without notice.
                        if (GlobalFunctions.Check_sum(packet, packet.Length) == packet[packet.Length - 1])
                            Analyze_incoming_packet(packet);
                    }
                }
            }
        }

        void Analyze_incoming_packet(byte[] packet)
        {
            int size = packet.Length, type = packet[2], id = packet[3], ind1 = packet[4], ind2 = packet[5];
            try
            {
                // Ids such as Eeprom_param_get, Telemetry and Robot_configuration have no case of
                // their own and fall through to the parameters handler.
                switch ((ApiMessageId)id)
                {
                    case ApiMessageId.Acknowledge:
                        Analyze_incoming_acknowledge_message(packet, size, type, id, ind1, ind2);
                        break;
                    case ApiMessageId.Miscellaneous:
                        Analyze_incoming_miscellaneous_message(packet, size, type, id, ind1, ind2);
                        break;
                    case ApiMessageId.Periodic:
                        Analyze_incoming_periodic_message(packet, size, type, id, ind1, ind2);
                        break;
                    case ApiMessageId.Eeprom_string_get:
                        Analyze_incoming_string_message(packet, size, type, id, ind1, ind2);
                        break;
                    case ApiMessageId.Bit_result:
                        Analyze_incoming_bit_result_message(packet, size, type, id, ind1, ind2);
                        break;
                    case ApiMessageId.Bit_user_message:
                        Analyze_incoming_bit_user_message(packet, size, type, id, ind1, ind2);
                        break;
                    case ApiMessageId.Production_procedure:
                        Analyze_incoming_production_procedure_message(packet, size, type, id, ind1, ind2);
                        break;
                    default:
                        Analyze_incoming_parameters_message(packet, size, type, id, ind1, ind2);
                        break;
                }
            }
            catch (Exception e)
            {
                // Errors from a malformed frame, such as an index past the end of a slot, are
                // reported here so the incoming thread keeps running.
                Manager.Catch_exception(e, GetType().Name + ".Analyze_incoming_packet");
            }
        }

        static List<long> Get_int32_values(byte[] packet, int offset, int count)
        {
            List<long> values = new List<long>();
            // Stops early when a value would reach the checksum byte, so a short frame yields
            // fewer than count values. Example: a 15-byte frame read from offset 6 gives values at
            // 6 and 10; a third value would overlap the checksum at [14].
            for (int i = 0; i < count && offset + 4 * i + 4 < packet.Length; i++)
                values.Add(BitConverter.ToInt32(packet, offset + 4 * i));
            return values;
        }

        static string Get_text(byte[] packet, int offset)
        {
            // Decodes everything from offset up to, but not including, the checksum byte as ASCII.
            return Encoding.ASCII.GetString(packet, offset, packet.Length - 1 - offset);
        }

        public virtual void Analyze_incoming_acknowledge_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2)
        {
            // Releases a Wait_for_acknowledge; the event stays set until the next send resets it.
            acknowledge_event.Set();
        }

        public virtual void Analyze_incoming_periodic_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2)
        {
            // The robot type is taken from [4] of the periodic message.
            found_robot_type = (RobotType)indication_byte_1;
            periodic_message_event.Set();
        }

        public virtual void Analyze_incoming_parameters_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2)
        {
            // Only the slots the reply covers are written. Example: a count of 2 at first index 40
            // fills slots 40 and 41 and leaves every other slot as it was.
            List<long> values = Get_int32_values(incoming_packet, 6, indication_byte_1);
            for (int i = 0; i < values.Count; i++)
                Response_info[message_id].api_parameters[indication_byte_2 + i] = new APIParametersType() { parameter = values[i] };
            // Api_params_returned is set first: a caller woken by the eeprom event may reset it for its next request
            Api_params_returned.Set();
            // Only the reply that holds the requested index ends the wait for it
            if (message_id == (int)ApiMessageId.Eeprom_param_get
                && Requested_eeprom_param_index >= indication_byte_2 && Requested_eeprom_param_index < indication_byte_2 + values.Count)
                Eeprom_params_received.Set();
        }

        /// <summary> The reply's values replace the slot's list, so a value it does not hold reads null </summary>
        public virtual void Analyze_incoming_miscellaneous_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2)
        {
            // Reads up to MAX_API_PARAMETERS values starting at [8]; the sub-command at [6] is not
            // stored.
            List<long> values = Get_int32_values(incoming_packet, 8, MAX_API_PARAMETERS);
            List<APIParametersType> parameters = Response_info[message_id].api_parameters;
            for (int i = 0; i < parameters.Count; i++)
                parameters[i] = i < values.Count ? new APIParametersType() { parameter = values[i] } : null;
            Api_params_returned.Set();
            // Also ends an acknowledge wait, so a miscellaneous request that waits for an ack
            // returns when its reply arrives.
            acknowledge_event.Set();
        }

        public virtual void Analyze_incoming_string_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2)
        {
            // The string id at [4] picks the slot, and a later reply for the same id replaces it.
            Response_info[message_id].api_parameters[indication_byte_1] = new APIParametersType() { parameter_string = Get_text(incoming_packet, 6) };
            Api_params_returned.Set();
            Eeprom_string_received.Set();
        }

        public virtual void Analyze_incoming_bit_result_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2)
        {
            // [4] is the test id, and [5] equal to 1 means the test passed. Each byte between [6]
            // and the checksum is one error code.
            BIT bit = new BIT() { Bit_id = indication_byte_1, Robot_type = Robot_type, Bit_test_pass = indication_byte_2 == 1 };
            for (int i = 6; i < message_size - 1; i++)
                bit.Bit_errors.Add(incoming_packet[i]);
            Manager.Test_result_handler(bit);
        }

        public virtual void Analyze_incoming_bit_user_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2)
        {
            // The text runs from [6] up to just before the checksum.
            Manager.Run_bit_internal_command(new BITUserMessage() { Bit_id = indication_byte_1, Message = Get_text(incoming_packet, 6) });
        }

        public virtual void Analyze_incoming_production_procedure_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2)
        {
            // Passes [4] as the first value and [5] equal to 1 as the pass flag, followed by the
            // int32 values from [6].
            Manager.Production_procedure_end(new ProductionProcedureTestEvent(indication_byte_1, indication_byte_2 == 1, Get_int32_values(incoming_packet, 6, MAX_API_PARAMETERS)));
        }

        //////////////////////////////////////////////////////////////////////////
        /// Outgoing messages
        public byte[] Robot_prepare_packet_to_send(int message_id, int indication_byte_1, int indication_byte_2, List<byte> parameters, int parameter_id, uint parameter_value, int message_type)
        {
            // The length at [1] is a placeholder until the rest of the frame is known.
            List<byte> packet = new List<byte>() { START_CHAR, 0, (byte)message_type, (byte)message_id, (byte)indication_byte_1, (byte)indication_byte_2 };
            // BitConverter writes in the machine's byte order; the id takes two bytes and the
            // value four.
            packet.AddRange(BitConverter.GetBytes((ushort)parameter_id));
            packet.AddRange(BitConverter.GetBytes(parameter_value));
            if (parameters != null)
                packet.AddRange(parameters);
            // Counts the checksum byte still to be added. Example: with no parameters there are 12
            // bytes, so [1] is 13 and the finished frame is 13 bytes long.
            packet[1] = (byte)(packet.Count + 1);
            packet.Add(GlobalFunctions.Check_sum(packet.ToArray(), packet[1]));
            return packet.ToArray();
        }

        public virtual void Robot_packet_send(byte[] packet)
        {
            Communication_device.Write(packet);
        }

        public virtual bool Wait_for_acknowledge(int max_waiting_time = 500)
        {
            Acknowledge_recived = acknowledge_event.WaitOne(max_waiting_time);
            return Acknowledge_recived;
        }

        /// <summary> Sends one request; without wait_for_ack the send counts as successful </summary>
        public bool Robot_send_message(ApiMessageId message_id, int parameter_id = 0, uint parameter_value = 0, List<byte> parameters = null, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            // Reset before sending so an acknowledge left over from an earlier request cannot
            // satisfy this wait. The indication bytes are always sent as 0.
            acknowledge_event.Reset();
            Robot_packet_send(Robot_prepare_packet_to_send((int)message_id, 0, 0, parameters, parameter_id, parameter_value, PC_MESSAGE_TYPE));
            if (wait_for_ack)
                return Wait_for_acknowledge(max_waiting_time);
            return true;
        }

        public virtual bool Robot_send_miscellaneous(Int32 parameter_id, List<byte> parameters, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            return Robot_send_message(ApiMessageId.Miscellaneous, parameter_id, 0, parameters, wait_for_ack, max_waiting_time);
        }

        public void Robot_get_eeprom_param(int param_index, int count = 1)
        {
            // The number of values wanted travels as the parameter value; the caller waits on
            // Eeprom_params_received itself.
            Robot_send_message(ApiMessageId.Eeprom_param_get, param_index, (uint)count);
        }

        public bool Robot_set_eeprom_param(int param_id, UInt32 param_value, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            return Robot_send_message(ApiMessageId.Eeprom_param_set, param_id, param_value, null, wait_for_ack, max_waiting_time);
        }

        /// <summary> Waits up to max_waiting_time for the string; without wait_for_ack a missing reply still counts as sent </summary>
        public bool Robot_get_eeprom_string(int string_id, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            Eeprom_string_received.Reset();
            Robot_send_message(ApiMessageId.Eeprom_string_get, string_id);
            // Only the string reply ends this wait; the acknowledge event is not consulted.
            return Eeprom_string_received.WaitOne(max_waiting_time) || !wait_for_ack;
        }

        public bool Robot_set_eeprom_string(int string_id, string value)
        {
            // The ASCII text is sent without a terminator, and the call waits for an acknowledge.
            return Robot_send_message(ApiMessageId.Eeprom_string_set, string_id, 0, Encoding.ASCII.GetBytes(value).ToList(), true, SHORT_TIME_FOR_ROBOT_RESPONSE);
        }

        public bool Factory_default_performe(FactoryDefaultType factory_default_type, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            return Robot_send_message(ApiMessageId.Factory_default, (int)factory_default_type, 0, null, wait_for_ack, max_waiting_time);
        }

        public void Robot_get_telemetry()
        {
            Robot_send_message(ApiMessageId.Telemetry);
        }

        public bool Robot_get_configuration(int max_waiting_time)
        {
            // Api_params_returned is shared by every device, so any parameter, miscellaneous or
            // string reply that arrives in this window ends the wait, not only a configuration
            // reply.
            Api_params_returned.Reset();
            Robot_send_message(ApiMessageId.Robot_configuration);
            return Api_params_returned.WaitOne(max_waiting_time);
        }

        /// <summary> Parameters: the test type, then each parameter to change as its id, its text and a 0 </summary>
        public bool Robot_start_bit(byte test_type, int test_id, Dictionary<int, string> param_to_change = null, bool wait_for_ack = false, int max_waiting_time = 500, int retries = 1)
        {
            // Example: test type 3 and {5: "ab"} give the bytes 3, 5, 'a', 'b', 0.
            List<byte> parameters = new List<byte>() { test_type };
            if (param_to_change != null)
                foreach (KeyValuePair<int, string> param in param_to_change)
                {
                    parameters.Add((byte)param.Key);
                    parameters.AddRange(Encoding.ASCII.GetBytes(param.Value));
                    parameters.Add(0);
                }
            // Without wait_for_ack the first send returns true, so retries matter only when
            // waiting. A retries value of 0 sends nothing and returns false.
            for (int i = 0; i < retries; i++)
                if (Robot_send_message(ApiMessageId.Bit_start, test_id, 0, parameters, wait_for_ack, max_waiting_time))
                    return true;
            return false;
        }

        public void Robot_automatic_operation(List<byte> parameters)
        {
            Robot_send_message(ApiMessageId.Automatic_operation, 0, 0, parameters);
        }

        /// <summary> Opens the port and returns the robot type that the robot's periodic message reports </summary>
        public RobotType Find_robot(string port_name)
        {
            // State is cleared before opening so that a periodic message from a previous port
            // cannot report a type.
            found_robot_type = RobotType.None;
            periodic_message_event.Reset();
            // Closes whatever port was open before switching to port_name.
            Communication_device.Close();
            Communication_device.Update_port_parameters(port_name, DeviceType.Robot, Robot_type);
            // No wait happens when the port cannot be opened, so the result stays None.
            if (Communication_device.Try_open())
                periodic_message_event.WaitOne(Communication_device.Robot_get_configuration_wait_time);
            // The robot's own API opens the port again
            Communication_device.Close();
            return found_robot_type;
        }
    }
}
