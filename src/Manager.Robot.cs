/*
 * Connects the server to a robot and watches the link. The static constructor builds the shared
 * serial-port RobotAPI, loads the settings and starts two background threads. Once both of its
 * pause events are set, the connection thread probes each candidate port, or the selected BLE
 * device, until one reports a robot type, and then hands that type to Set_robot_type. The
 * background thread checks a connected robot every Robot_Check_connection_time ms and drops it
 * after repeated failures, and while working offline it retries the network. The other methods
 * wrap single robot requests whose replies land in Robot_api.Response_info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Server.Events;

using static Server.GlobalVariables;

namespace Server
{
    public static partial class Manager
    {
        /// <summary>
        /// Number of consecutive failed checks allowed. With the initial 2000 ms period, the robot
        /// is dropped on the third failure, about 6 s plus the reply timeouts after the link goes
        /// quiet.
        /// </summary>
        public const int ROBOT_LOST_CONNECTION_LIMIT = 3;

        public static RobotAPI Robot_api;
        public static RobotInfoType Robot_info = new RobotInfoType();
        /// <summary>
        /// Volatile because the connection thread reads it between port probes while other threads
        /// switch it; clearing it stops a search at the next port.
        /// </summary>
        public static volatile bool Search_robot_enable = false;
        /// <summary>
        /// Ports probed in serial mode. In all_ports mode Get_Comport_list is called before each
        /// search, and the list is copied before probing.
        /// </summary>
        public static List<string> Search_robot_com_ports = new List<string>();
        public static SearchRobotComPortMode Saerch_mode = SearchRobotComPortMode.all_ports;
        public static string Ble_selected_device;
        public static bool Robot_connection_enable = true;
        public static int Robot_Check_connection_time = 2000;
        /// <summary>
        /// Count of consecutive failed checks; any successful check sets it back to 0.
        /// </summary>
        static int robot_lost_connection = 0;
        static string last_mainboard_serial = null;
        /// <summary>
        /// Starts unset, so the connection thread blocks until something sets it; the other two
        /// events start set, so their threads run until reset.
        /// </summary>
        public static ManualResetEvent Client_up_pause_event = new ManualResetEvent(false);
        public static ManualResetEvent Robot_connection_thread_pause_event = new ManualResetEvent(true);
        public static ManualResetEvent Robot_background_thread_pause_event = new ManualResetEvent(true);
        public static string App_name;
        public static string App_version;
        public static int Project_id;
        public static ClientType Client_type;
        public static List<string> Debug_excel_param = new List<string>();

        /// <summary> The start: the searching robot API, the server settings and the robot threads </summary>
        static Manager()
        {
            // Starts as a serial-port link with no robot type; Find_robot later re-points its port
            // for each probe.
            Robot_api = new RobotAPI(ConnectionType.Serial_port, DeviceType.Robot, RobotType.None);
            Devices = new DeviceTypeAPI[] { Robot_api, null, null, null };
            // Settings load before the threads start, so the first pass of each thread sees them.
            Load_server_settings();
            new Thread(Robot_connection_thread) { IsBackground = true, Name = "Robot connection thread" }.Start();
            new Thread(Robot_background_thread) { IsBackground = true, Name = "Robot background thread" }.Start();
        }

        static void Robot_connection_thread()
        {
            while (true)
            {
                // A pass runs only when both events are set; resetting either one parks the thread
                // after its current search.
                Client_up_pause_event.WaitOne();
                Robot_connection_thread_pause_event.WaitOne();
                try
                {
                    if (Search_robot_enable)
                        Search_robot();
                }
                catch (Exception e)
                {
                    // Errors are reported and the loop goes on, so one failed probe does not end
                    // the thread.
                    Catch_exception(e, "Robot_connection_thread");
                }
                // The short pause between passes keeps the loop from spinning while searching is
                // disabled.
                Thread.Sleep(100);
            }
        }

        static void Search_robot()
        {
            List<string> ports;
            // Over BLE only the selected device is tried, and no device at all when nothing is
            // selected.
            if (Devices[(int)DeviceType.Robot].Connection_type == ConnectionType.Ble)
                ports = Ble_selected_device == null ? new List<string>() : new List<string>() { Ble_selected_device };
            else
            {
                if (Saerch_mode == SearchRobotComPortMode.all_ports)
                    Get_Comport_list();
                // ToList takes a copy, so the foreach is not affected if the shared list changes
                // during the probes.
                ports = Search_robot_com_ports.ToList();
            }
            foreach (string port in ports)
            {
                // Checked before each probe, so clearing the flag ends the search at the next
                // port.
                if (!Search_robot_enable)
                    return;
                RobotType robot_type = (Devices[(int)DeviceType.Robot] as RobotAPI).Find_robot(port);
                // The flag is read again because a probe can take its whole wait time, during
                // which the search may have been turned off. The first port that reports a type
                // wins.
                if (robot_type != RobotType.None && Search_robot_enable)
                {
                    Set_robot_type(robot_type, port);
                    return;
                }
            }
        }

        /// <summary> Checks the connected robot and, while offline, retries the network </summary>
        static void Robot_background_thread()
        {
            while (true)
            {
                Robot_background_thread_pause_event.WaitOne();
                // The sleep follows the wait, so after a resume the first check comes one full
                // period later.
                Thread.Sleep(Robot_Check_connection_time);
                try
                {
                    // Checks run only while connected, enabled and not searching, because a search
                    // uses the same link.
                    if (Robot_info.Is_connected && Robot_connection_enable && !Search_robot_enable)
                    {
                        // Example: fail, fail, success leaves the count at 0; three failures in a
                        // row reach ROBOT_LOST_CONNECTION_LIMIT and set the robot type to None.
                        if (Robot_check_connection(true))
                            robot_lost_connection = 0;
                        else if (++robot_lost_connection >= ROBOT_LOST_CONNECTION_LIMIT)
                            Set_robot_type(RobotType.None);
                    }
                    if (Work_offline && Renew_network_communication_stopwatch.ElapsedMilliseconds > RENEW_NETWORK_COMMUNICATION_TIME)
                    {
                        // Reset zeroes the elapsed time before Check_network_connection runs.
                        Renew_network_communication_stopwatch.Reset();
                        Check_network_connection();
                    }
                }
                catch (Exception e)
                {
                    Catch_exception(e, "Robot_background_thread");
                }
            }
        }

        static void Set_client_type(ClientType client_type)
        {
            Client_type = client_type;
        }

        static void Robot_miscellaneous(RobotAPI.MiscellaneousType miscellaneous_type, bool enable = true)
        {
            // Sends a one-byte payload, 1 to enable and 0 to disable, without waiting for an
            // acknowledge.
            Robot_api.Robot_send_miscellaneous((int)miscellaneous_type, new List<byte>() { (byte)(enable ? 1 : 0) });
        }

        public static bool Robot_check_connection(bool wait_for_ack)
        {
            // Sends the check with no payload. When wait_for_ack is set, the result says whether
            // an acknowledge or a miscellaneous reply arrived within
            // SHORT_TIME_FOR_ROBOT_RESPONSE.
            return Robot_api.Robot_send_miscellaneous((int)RobotAPI.MiscellaneousType.check_connection, null, wait_for_ack, SHORT_TIME_FOR_ROBOT_RESPONSE);
        }

        public static void Robot_enable_periodic_communication(bool enable)
        {
            Robot_miscellaneous(RobotAPI.MiscellaneousType.enable_periodic_communication, enable);
        }

        public static void Robot_enable_keep_alive(bool enable)
        {
            Robot_miscellaneous(RobotAPI.MiscellaneousType.enable_keep_alive, enable);
        }

        public static void Robot_reset_sleep_counter(bool reset)
        {
            Robot_miscellaneous(RobotAPI.MiscellaneousType.reset_sleep_counter, reset);
        }

        public static void Robot_get_user_messages_enable(bool enable)
        {
            Robot_miscellaneous(RobotAPI.MiscellaneousType.get_user_messages_enable, enable);
        }

        public static void Robot_enable_get_settings()
        {
            // Uses the default enable value, so the payload is a single 1, as in the two methods
            // below.
            Robot_miscellaneous(RobotAPI.MiscellaneousType.enable_get_settings);
        }

        public static void Robot_check_calibration_state()
        {
            Robot_miscellaneous(RobotAPI.MiscellaneousType.check_calibration_state);
        }

        public static void Robot_enable_telemetry()
        {
            Robot_miscellaneous(RobotAPI.MiscellaneousType.enable_telemetry);
        }

        public static void Clear_notification()
        {
            Robot_miscellaneous(RobotAPI.MiscellaneousType.clear_notification);
        }

        /// <summary> Asks the robot for its notifications and publishes them </summary>
        public static void Check_for_notifications()
        {
            // The wait ends on the miscellaneous reply, which rewrites the slot with nulls after
            // its last value. Filtering out the nulls publishes only the values that were
            // reported; nothing is published when no reply arrives in time.
            if (Robot_api.Robot_send_miscellaneous((int)RobotAPI.MiscellaneousType.get_notifications, null, true, SHORT_TIME_FOR_ROBOT_RESPONSE))
                Publish(new NotificationsEvent(Robot_api.Response_info[(int)RobotAPI.ApiMessageId.Miscellaneous].api_parameters
                    .Where(p => p != null).Select(p => p.parameter).ToList()));
        }

        public static bool Robot_fake_button_press(byte button)
        {
            // The button number travels as the parameter id.
            return Robot_api.Robot_send_message(RobotAPI.ApiMessageId.Fake_button_press, button, 0, null, true, SHORT_TIME_FOR_ROBOT_RESPONSE);
        }

        public static bool Find_robot_configuration()
        {
            // True when any parameter reply arrives within LONG_TIME_FOR_ROBOT_RESPONSE.
            return Robot_api.Robot_get_configuration(LONG_TIME_FOR_ROBOT_RESPONSE);
        }

        /// <summary> Reads the eeprom strings first..last; fills Robot_info.Mainboard_serial_number </summary>
        public static bool Get_robot_eeprom_strings(int first, int last, int max_waiting_time)
        {
            // Stops at the first string that does not arrive and returns false, leaving the serial
            // number unchanged. For first 0 and last 3, four requests are sent one after another,
            // each waiting for its reply.
            for (int string_id = first; string_id <= last; string_id++)
                if (!Robot_api.Robot_get_eeprom_string(string_id, true, max_waiting_time))
                    return false;
            APIParametersType mainboard_serial = Robot_api.Response_info[(int)RobotAPI.ApiMessageId.Eeprom_string_get]
                .api_parameters[(int)RobotAPI.EepromStringId.Mainboard_serial_number];
            // A null slot means no string has been received for that id, so the previous serial
            // number is kept.
            if (mainboard_serial != null)
                Robot_info.Mainboard_serial_number = mainboard_serial.parameter_string;
            return true;
        }

        public static bool Get_robot_eeprom_parameter_by_index(short param_index, int count)
        {
            // The index is stored before the request so the incoming handler can tell which reply
            // ends the wait, and the reset clears any earlier signal. Example: index 41 with a
            // reply that starts at 40 and holds 4 values (40 to 43) releases the wait.
            RobotAPI.Requested_eeprom_param_index = param_index;
            Robot_api.Eeprom_params_received.Reset();
            Robot_api.Robot_get_eeprom_param(param_index, count);
            return Robot_api.Eeprom_params_received.WaitOne(LONG_TIME_FOR_ROBOT_RESPONSE);
        }

        /// <summary> The DEBUG_MISC_BITMAP value last read from the robot's eeprom </summary>
        public static long Get_debug_bitmap()
        {
            APIParametersType debug_bitmap = Robot_api.Response_info[(int)RobotAPI.ApiMessageId.Eeprom_param_get]
                .api_parameters[(int)RobotAPI.EepromParameterId.API_EEPROM_PARAM_ID_DEBUG_MISC_BITMAP];
            // Returns 0 when no reply has filled that slot yet.
            return debug_bitmap != null ? debug_bitmap.parameter : 0;
        }

        static void Init_debug_excel_param()
        {
            // Replaces the list instead of clearing it, so code holding the previous list keeps
            // its entries.
            Debug_excel_param = new List<string>();
        }
    }
}
