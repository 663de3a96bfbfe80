/*
 * Holds the constants, enums and small data classes that the server and its clients share.
 * Response slots, robot state and server connection parameters are plain classes with public
 * fields, filled by whichever code reads a device or a settings file. Several enums are stored by
 * number in tables or used as array indexes, so their numeric values matter.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Server
{
    public static partial class GlobalVariables
    {
        /// <summary>
        /// Milliseconds to wait for a robot reply; the bench example passes the long value to
        /// Telemetry_send.
        /// </summary>
        public const int LONG_TIME_FOR_ROBOT_RESPONSE = 1000;
        public const int SHORT_TIME_FOR_ROBOT_RESPONSE = 300;
        // Number of parameter slots kept for each API message id
        public const int MAX_API_PARAMETERS = 256;
        /// <summary>
        /// Lies under the user's local application data folder, so each Windows user gets a
        /// separate path.
        /// </summary>
        public static readonly string LOCAL_ROBOTOOLS_SQL_SERVER_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoboTools");

        /// <summary> Robot model names, indexed by the model id of the Robot_models table </summary>
        public static List<string> Robot_models_table = new List<string>();

        public enum ConnectionType
        {
            Serial_port,
            Ble
        }

        /// <summary> The values are the slots of Manager.Devices </summary>
        public enum DeviceType
        {
            /// <summary>
            /// Get_index_of_enum_value does not use the Robot slot; for the robot it reads
            /// Robot_api instead.
            /// </summary>
            Robot = 0,
            Ate = 1,
            Docking_station = 2,
            Mulitimeter = 3
        }

        public enum RobotType
        {
            /// <summary>
            /// The BITs and Tests tables store these by number, so None is 0 and RT_robot is 5;
            /// None also marks devices that are not robots.
            /// </summary>
            None,
            RS_robot,
            RC_robot,
            RX_robot,
            RK_robot,
            RT_robot
        }

        public enum ClientType
        {
            Production,
            Service,
            Laboratory
        }

        public enum SearchRobotComPortMode
        {
            all_ports,
            singel_port
        }

        public enum APIAutomaticOperationType
        {
            Stop_all = 0
        }

        /// <summary>
        /// Describes one API message: a name and an id, with optional parameter names, nested
        /// sub-messages and parameter definitions, each left null when not given.
        /// </summary>
        public class ApiMessageCommandType
        {
            public string Command_name;
            public int Command_id;
            public List<string> Parameter_id_name;
            public List<ApiMessageCommandType> Api_sub_messages;
            public List<ApiMessageParameterType> Api_message_parameters;

            public ApiMessageCommandType(string command_name, int command_id, List<string> parameter_id_name = null,
                List<ApiMessageCommandType> api_sub_messages = null, List<ApiMessageParameterType> api_message_parameters = null)
            {
                Command_name = command_name;
                Command_id = command_id;
                Parameter_id_name = parameter_id_name;
                Api_sub_messages = api_sub_messages;
                Api_message_parameters = api_message_parameters;
            }
        }

        public class ApiMessageParameterType
        {
            public enum ParameterType
            {
                Byte
            }

            public enum ParameterOptions
            {
                List
            }

            public string Parameter;
            public ParameterType Parameter_type;
            public ParameterOptions Option_type;
            public List<string> Value_text;
            public List<int> Value_int;

            public ApiMessageParameterType(string parameter, ParameterType parameter_type, ParameterOptions option_type,
                List<string> value_text = null, List<int> value_int = null)
            {
                Parameter = parameter;
                Parameter_type = parameter_type;
                Option_type = option_type;
                Value_text = value_text;
                Value_int = value_int;
            }
        }

        public class APIParametersType
        {
            /// <summary>
            /// A parameter value as a long, with an optional text form.
            /// </summary>
            public long parameter;
            public string parameter_string;
        }

        /// <summary>
        /// One slot per API message id. A new slot holds a filled parameter list, ready to be
        /// written into; RobotAPI makes its own slots with empty (null) entries.
        /// </summary>
        public class ResponseInfoType
        {
            public int api_message_id;
            public List<APIParametersType> api_parameters;

            /// <summary>
            /// Each of the MAX_API_PARAMETERS (256) entries is its own object, so indexes 0 to 255
            /// can be written independently.
            /// </summary>
            public ResponseInfoType()
            {
                api_parameters = new List<APIParametersType>();
                for (int i = 0; i < MAX_API_PARAMETERS; i++)
                    api_parameters.Add(new APIParametersType());
            }

            /// <summary>
            /// Keeps the caller's list as given, so its length and any null entries are the
            /// caller's choice.
            /// </summary>
            public ResponseInfoType(int api_message_id, List<APIParametersType> api_parameters)
            {
                this.api_message_id = api_message_id;
                this.api_parameters = api_parameters;
            }
        }

        public class RobotInfoType
        {
            /// <summary>
            /// Starts with no robot, disconnected and with no configuration received, until device
            /// code fills it in.
            /// </summary>
            public RobotType Robot_type = RobotType.None;
            public bool Is_connected = false;
            public string Mainboard_serial_number;
            public bool Robot_configuration_recived = false;
        }

        public class TestDeviceType
        {
            /// <summary>
            /// Names the device a request targets; the bench example sets Robot to ask for the
            /// robot's telemetry.
            /// </summary>
            public DeviceType Device_type;
        }

        public class HttpParamType
        {
            /// <summary>
            /// Connection parameters for one server, read as JSON objects from the settings file.
            /// </summary>
            public string Dns_path;
            public string User_name;
            public string Password;
            public string Message;
        }

        public class FtpParamType : HttpParamType
        {
        }

        public class SqlParamType : HttpParamType
        {
            public string Port;
            public string Default_db;
        }
    }
}
