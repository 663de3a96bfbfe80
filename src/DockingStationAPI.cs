/*
 * Talks to a docking station through the shared robot packet layer. It sends Miscellaneous
 * requests that set the wire signal type or ask for the station's parameters, then blocks until a
 * reply arrives or a timeout runs out. Replies come back through the two Analyze overrides. These
 * store decoded fields in Response_info and signal one shared AutoResetEvent, which
 * Robot_send_miscellaneous resets before sending and Wait_for_acknowledge blocks on.
 * Build_api_messages describes the same commands and lists the parameter names in the order the
 * reply decoder writes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;

using static Server.GlobalVariables;

namespace Server
{
    public class DockingStationAPI : RobotAPI
    {
        /// <summary>
        /// Guards creation in Instance, so two threads calling it at once build only one station
        /// object.
        /// </summary>
        private static readonly object lockObj = new object();
        /// <summary>
        /// Volatile, so a thread that reads a non-null value outside the lock sees a fully built
        /// object. The constructor also writes it, so building a DockingStationAPI directly
        /// replaces the object that Instance returns.
        /// </summary>
        private static volatile DockingStationAPI instance;

        /// <summary>
        /// Static and shared by every reply path. It is set by any acknowledge message and by a
        /// get_parameters reply, reset before each send, and waited on by Wait_for_acknowledge.
        /// Each new instance replaces it for all.
        /// </summary>
        static AutoResetEvent Acknowledge_recived_auto_reset_event;

        public static List<GlobalVariables.ApiMessageCommandType> ApiMessages;

        /// <summary>
        /// Double-checked locking. After the first call, the arguments are ignored, so a different
        /// connection type or port passed later has no effect.
        /// </summary>
        public static DockingStationAPI Instance(GlobalVariables.ConnectionType connection_type, string com_port = null)
        {
            if (instance == null)
                lock (lockObj)
                {
                    if (instance == null)
                        instance = new DockingStationAPI(connection_type, com_port);
                }
            return instance;
        }

        /// <summary>
        /// The values double as indexes into Response_info, which the constructor sizes to fit the
        /// largest of them.
        /// </summary>
        public enum ApiMessageId
        {
            Acknowledge     = 0x04,
            Miscellaneous   = 0x16,
        }

        public DockingStationAPI(GlobalVariables.ConnectionType connection_type = GlobalVariables.ConnectionType.Serial_port, string com_port = null)
            : base(connection_type, GlobalVariables.DeviceType.Docking_station,GlobalVariables.RobotType.None, com_port)
        {
            Acknowledge_recived_auto_reset_event = new AutoResetEvent(true);
            instance = this;

            // Adds one entry for each id from 0 up to the largest ApiMessageId value, 0x16, which
            // gives 23 entries, each tagged with its own index.
            // Response_info[(int)ApiMessageId.Miscellaneous] therefore lands on entry 22, and an
            // id with a larger value grows the list to match.
            for (int i = 0; i <= Enum.GetValues(typeof(ApiMessageId)).Cast<int>().Max(); i++)
            {
                var response_info_type = new GlobalVariables.ResponseInfoType();
                response_info_type.api_message_id = i;
                this.Response_info.Add(response_info_type);
            }

        }

        public enum WireSignalType
        {
            /// <summary>
            /// Wire signal type A.
            /// </summary>
            A   = 0x00,
            /// <summary>
            /// Wire signal type B.
            /// </summary>
            B   = 0x01,
            /// <summary>
            /// Wire signal type C.
            /// </summary>
            C   = 0x02,
        }

        /// <summary>
        /// Sent as the parameter id of a Miscellaneous request, and read back from offset 6 of a
        /// reply to tell which request it answers.
        /// </summary>
        public enum MiscellaneousType
        {
            set_signal_type = 0x45,
            get_parameters  = 0x46,
        }

        /// <summary>
        /// The order is the api_parameters index that the get_parameters decoder writes, and
        /// Build_api_messages publishes these names in the same order, so renumbering one side
        /// needs the other to match.
        /// </summary>
        public enum DockingStationParameters
        {
            software_version_release_id =0,
            software_version_test_id    =1,
            monitor_get_signal_type     =2,
            system_mode                 =3,
            monitor_get_wire_state      =4,
            amplitude_percent           =5,
            garden_length               =6,
            current_rms                 =7,
            rms_peak                    =8,
            frequency_peak              =9,
        }

        /// <summary>
        /// Sends get_parameters with no payload and waits up to 3500 ms. True means the event fired
        /// before the timeout, normally after the reply was decoded into Response_info.
        /// </summary>
        public bool Get_docking_station_parameters()
        {
            if (Robot_send_miscellaneous(parameter_id: (int)MiscellaneousType.get_parameters, parameters: null, wait_for_ack: true, max_waiting_time: 3500))
                return true;
            return false;
        }

        //////////////////////////////////////////////////////////////////////////
        /// Set Docking Station Wire signal type command.
        /// The command set's wire signal type (A/B/C).
        /// Returns false if the command was not accepted.
        public bool Set_signal_type(WireSignalType Signal_type)
        {
            List<byte> parameters = new List<byte>();

            // The payload is the single byte 0, 1 or 2 for A, B or C.
            parameters.Add((byte)Signal_type);
            // Waits up to 10000 ms. The miscellaneous decoder signals only for get_parameters
            // replies, so this wait ends on an acknowledge message.
            if (Robot_send_miscellaneous(parameter_id: (int)MiscellaneousType.set_signal_type, parameters: parameters, wait_for_ack: true, max_waiting_time: 10000))
                return true;
            return false;
        }

        //////////////////////////////////////////////////////////////////////////
        /// Build_api_messages.
        /// Creates the list of API messages
        public override List<GlobalVariables.ApiMessageCommandType> Build_api_messages()
        {
            ApiMessages = new List<GlobalVariables.ApiMessageCommandType>();

            // One top-level Miscellaneous command with two sub-commands. set_signal_type takes one
            // byte picked from a list whose texts and values both come from WireSignalType.
            // get_parameters sends nothing but lists the DockingStationParameters names.
            ApiMessages.Add(new ApiMessageCommandType(
                command_name:       ApiMessageId.Miscellaneous.ToString(),
                command_id:         (int)ApiMessageId.Miscellaneous,
                parameter_id_name:           Enum.GetNames(typeof(MiscellaneousType)).ToList(),
                api_sub_messages: new List<GlobalVariables.ApiMessageCommandType>
                {
                    new ApiMessageCommandType(
                        command_name:       MiscellaneousType.set_signal_type.ToString(),
                        command_id:         (int)MiscellaneousType.set_signal_type,
                        api_message_parameters: new List<GlobalVariables.ApiMessageParameterType>
                        {
                            new GlobalVariables.ApiMessageParameterType(                                parameter:     "Signal_type",
                                parameter_type:  ApiMessageParameterType.ParameterType.Byte,
                                option_type:     ApiMessageParameterType.ParameterOptions.List,
                                value_text:      Enum.GetNames(typeof(WireSignalType)).ToList(),
                                value_int:       Enum.GetValues(typeof(WireSignalType)).Cast<int>().ToList()
                            ),
                        }
                    ),
                    new ApiMessageCommandType(
                        command_name:       MiscellaneousType.get_parameters.ToString(),
                        command_id:         (int)MiscellaneousType.get_parameters,
                        parameter_id_name:       Enum.GetNames(typeof(DockingStationParameters)).ToList()
                    ),
                }
            ));

            return ApiMessages;
        }

        public override void Analyze_incoming_acknowledge_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2)
        {
            // The packet contents are not checked, so any acknowledge counts for whichever request
            // is pending.
            Acknowledge_recived_auto_reset_event.Set();
        }
        public override void Analyze_incoming_miscellaneous_message(byte[] incoming_packet, int message_size, int packet_type, int message_id, int indication_byte_1, int indication_byte_2)
        {
            // The reply type is the two bytes at offset 6, and the values follow from offset 8.
            MiscellaneousType Miscellaneous_type = (MiscellaneousType)GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 6);
            switch (Miscellaneous_type)
            {
                // Reads fixed offsets: a two-byte release id at 8, single bytes at 10 to 14, then
                // two-byte values at 15, 17, 19 and 21. The packet must therefore be at least 23
                // bytes long, and api_parameters must already hold at least ten entries.
                case MiscellaneousType.get_parameters:
                    Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[(int)DockingStationParameters.software_version_release_id].parameter = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 8);
                    Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[(int)DockingStationParameters.software_version_test_id].parameter      = incoming_packet[10];
                    Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[(int)DockingStationParameters.monitor_get_signal_type].parameter       = incoming_packet[11];
                    Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[(int)DockingStationParameters.system_mode].parameter                   = incoming_packet[12];
                    Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[(int)DockingStationParameters.monitor_get_wire_state].parameter        = incoming_packet[13];
                    Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[(int)DockingStationParameters.amplitude_percent].parameter             = incoming_packet[14];
                    Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[(int)DockingStationParameters.garden_length].parameter                 = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 15);
                    Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[(int)DockingStationParameters.current_rms].parameter                   = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 17);
                    Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[(int)DockingStationParameters.rms_peak].parameter                      = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 19);
                    Response_info[(int)ApiMessageId.Miscellaneous].api_parameters[(int)DockingStationParameters.frequency_peak].parameter                = GlobalFunctions.Convert_byte_array_to_ushort_value(incoming_packet, 21);
                    // Signalled only after every field is stored, so a woken caller reads a
                    // complete set. Other reply types leave the switch without signalling.
                    Acknowledge_recived_auto_reset_event.Set();
                    break;
            }
        }
        /// <summary>
        /// The flag is cleared first and set only when the event fires, so a timeout leaves it
        /// false. The auto-reset event clears itself on release, so one signal satisfies one wait.
        /// </summary>
        public override bool Wait_for_acknowledge(int max_waiting_time = 500)
        {
            Acknowledge_recived = false;
            if (!Acknowledge_recived_auto_reset_event.WaitOne(max_waiting_time))
                return false;
            Acknowledge_recived = true;

            return true;
        }

        //////////////////////////////////////////////////////////////////////////
        /// Robot send miscellaneous
        /// This module adds miscellaneous messages to the outgoing FIFO.
        /// 
        public override bool Robot_send_miscellaneous(Int32 parameter_id, List<byte> parameters, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            // Clears any earlier signal (the event starts set) before the request is sent, so
            // only a reply to this request counts and a fast reply is not lost.
            Acknowledge_recived_auto_reset_event.Reset();
            // Builds a PC-type Miscellaneous packet that carries parameter_id and the optional
            // payload, then hands it to Robot_packet_send.
            Robot_packet_send(Robot_prepare_packet_to_send(Manager.Get_api_message_id("Miscellaneous", DeviceType.Robot), 0,0, parameters, parameter_id, 0, PC_MESSAGE_TYPE));

            // Without waiting, true only means the packet was handed on, not that the station
            // answered.
            if (wait_for_ack)
                return Wait_for_acknowledge(max_waiting_time);

            return true;
        }

    }
}
