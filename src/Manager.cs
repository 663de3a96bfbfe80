/*
 * Manages the connected devices and the server links for a static Manager class. Every device API
 * is kept in the Devices array, indexed by DeviceType, and the current robot is also held in
 * Robot_api and described by Robot_info. Find_robot clears the robot state and wakes the
 * connection thread. Set_robot_type then adopts an API, reads the first eeprom strings and, when a
 * different robot appears, reloads its configuration and moves its COM port to the front of the
 * recent-ports list. Check_network_connection chooses the file server and the database API. The
 * test wrappers below route each request to the right device, usually resetting a wait handle,
 * sending, then waiting on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Management;
using System.Windows;
using Server.Events;
using Server.API;
using System.Security.Permissions;
using System.Threading.Tasks;
using System.IO.Compression;
using Google.Protobuf;
using Pair = System.Collections.Generic.KeyValuePair<string, long>;
using static Server.GlobalVariables;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Data.SqlClient;
using Server.Properties;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Server
{
    public static partial class Manager
    {
        /// <summary> 
        /// Set the robot type.
        /// The robot object is used for all the communication with the robot (send robot eeprom and other parameters, get robot telemetry, get errors) 
        /// </summary>
        /// <param name="robot_type">The type of robot the application represents</param>
        static void Set_robot_type(RobotType robot_type, string port_name = null)
        {
            // Robot_type_changed records a change of robot type. robot_changed records a different
            // physical robot, judged by mainboard serial. Either flag causes a
            // ConnectedRobotChangeEvent at the end.
            bool Robot_type_changed = false;
            bool robot_changed = false;
            // Picks the shared API instance for the requested type, reusing the connection type of
            // the current robot entry in Devices. For None, or an unlisted value, Robot_api keeps
            // whatever it held before.
            switch (robot_type)
            {
                case RobotType.RS_robot:
                    Robot_api = RsAPI.Instance(Devices[(int)DeviceType.Robot].Connection_type, port_name);
                    break;
                case RobotType.RC_robot:
                    Robot_api = RcAPI.Instance(Devices[(int)DeviceType.Robot].Connection_type, port_name);
                    break;
                case RobotType.RX_robot:
                    Robot_api = RxAPI.Instance(Devices[(int)DeviceType.Robot].Connection_type, port_name);
                    break;
                case RobotType.RK_robot:
                    Robot_api = RkAPI.Instance(Devices[(int)DeviceType.Robot].Connection_type, port_name);
                    break;
                case RobotType.RT_robot:
                    Robot_api = RtAPI.Instance(Devices[(int)DeviceType.Robot].Connection_type, port_name);
                    break;
                case RobotType.None:
                    break;
                default:
                    break;
            }

            // This comparison must run before Robot_info.Robot_type is overwritten in either
            // branch below; otherwise it would always compare the new type with itself.
            if (robot_type != Robot_info.Robot_type) // check if it's a logo change
            {
                Robot_type_changed = true;
            }

            if (robot_type == RobotType.None)
            {

                Robot_info.Robot_type = RobotType.None;
                Robot_info.Is_connected = false;
                Search_robot_enable = true;
                // The robot is marked as gone and searching is turned back on, so the search can
                // pick up the next robot. Listeners get an eeprom response event whose data
                // arguments are null.
                Publish(new EepromParametersResponseEvent(null, null, false, false, true));
            }
            else
            {
                // The chosen API replaces the robot entry in Devices, so later calls that index
                // Devices by DeviceType.Robot reach the same object as Robot_api.
                Devices[(int)DeviceType.Robot] = Robot_api;
                Robot_info.Robot_type = robot_type;

                Robot_info.Is_connected = true;
                if (!Robot_api.Communication_device.Is_open())
                {
                    Robot_api.Communication_device.Open(5);
                }

                Add_line_to_log_file("GET First EEprom String.", "Start");
                // Tries the first eeprom string request up to 20 times, with a 50 ms pause after
                // each failure, and logs each failed attempt number (0 to 19). The worst case
                // therefore takes about 20 × (LONG_TIME_FOR_ROBOT_RESPONSE + 50 ms). The loop only
                // ends early on a successful read, and the code carries on whether or not any read
                // succeeded.
                for (int i = 0; i < 20; i++)
                {
                    if (Get_robot_eeprom_strings(0, 3, LONG_TIME_FOR_ROBOT_RESPONSE))
                    {
                        break;
                    }
                    Thread.Sleep(50);
                    Add_line_to_log_file("GET First EEprom String Failed.", i.ToString());
                }



                // A robot counts as changed when no serial has been recorded yet, or when
                // Robot_info.Mainboard_serial_number differs from last_mainboard_serial. That
                // field is only updated at the end of this branch, so it always holds the serial
                // seen on the previous successful call.
                if (last_mainboard_serial == null || last_mainboard_serial != Robot_info.Mainboard_serial_number
                    || robot_type != Robot_info.Robot_type && robot_type != RobotType.None
                        && Robot_info.Robot_type != RobotType.None)
                {
                    robot_changed = true;
                }

                // The connection check is switched on only when it is off, or when its interval is
                // not 2000.
                if (!Robot_connection_enable || Robot_Check_connection_time != 2000)
                    Robot_check_connection(true); //don't check the result because if we are not in test mode it will return false
                // Clears the lost-connection counter and stops the port search now that a robot is
                // attached.
                robot_lost_connection = 0;
                Search_robot_enable = false;
                if (robot_changed)
                {
                    // The configuration, notifications, settings request and debug parameters are
                    // reloaded only for a new physical robot. Reconnecting the same robot skips
                    // all of them.
                    Robot_info.Robot_configuration_recived = Find_robot_configuration();
                    Clear_notification();
                    Check_for_notifications();
                    Robot_enable_get_settings();
                    Init_debug_excel_param();
                    // Any exception from saving the recent-port list is swallowed, so a settings
                    // failure cannot stop the robot from being adopted.
                    try
                    {

                        Update_setting_last_com();
                    }
                    catch (Exception)
                    {

                    }
                }
                last_mainboard_serial = Robot_info.Mainboard_serial_number;
            }

            // A reconnect of the same robot with the same type publishes nothing. For None, the
            // event carries RobotType.None with the connection type of whatever is still in the
            // robot entry of Devices.
            if (Robot_type_changed || robot_changed)
            {
                Publish(new ConnectedRobotChangeEvent(Robot_info.Robot_type, Devices[(int)DeviceType.Robot].Connection_type));
            }

            Add_line_to_log_file("Set Robot Type", "Robot type - " + Robot_info.Robot_type.ToString() + ", robot connection state changed - " + Robot_type_changed.ToString() + ", robot_change - " + robot_changed.ToString());
        }

        public static void Client_up(ClientType client_type, string app_name, string version, int project_id)
        {
            // Stores the client identity, then enables periodic communication. Only after that
            // does it set Client_up_pause_event, so whatever waits on that event resumes with
            // communication already on.
            App_name = app_name;
            App_version = version;
            Set_client_type(client_type);
            Project_id = project_id;
            Robot_enable_periodic_communication(true); // Enable getting pack from Bootloader
            Client_up_pause_event.Set();

            Add_line_to_log_file(App_name + ": " + client_type.ToString() + " Version -", version);
        }

        /// <summary>
        /// cheack if there is a internet connecion
        /// </summary>
        public static bool Check_network_connection()
        {
            // Every connection flag is cleared first, so the returned value and the published
            // event reflect only this run's tests.
            Network_connection = false;
            Remote_files_server_connection = false;
            Remote_sql_server_connection = false;
            Local_sql_server_connection = false;
            Priotity_connection = false;
            Work_offline = false;


            string summary = string.Empty;
            string msg = string.Empty;

            // Starts with an SqlAPI that has no server settings. It is replaced below only when a
            // remote or local SQL test passes.
            Database_api = new SqlAPI();

            // Counts up by one per call until it reaches 6, then stays there. Starting from 0, the
            // sixth call leaves it at 6, and later calls leave it unchanged.
            if (Check_ftp_connection_timeout <= 5)
                Check_ftp_connection_timeout++;

            try
            {
                // considering that sometimes FTP is faster than HTTP
                // if HTTP is working we prefer to work with it

                // check http
                if (Http_server_dns_list != null && Http_server_dns_list.Count > 0)
                {
                    Http_server_folder_path = string.Empty;
                    Http_server_user_name = string.Empty;
                    Http_server_pass = string.Empty;
                    foreach (HttpParamType http_param in Http_server_dns_list)
                    {
                        if (Check_http_connection(http_param.Dns_path, http_param.User_name, http_param.Password))
                        {
                            Http_server_folder_path = http_param.Dns_path;
                            Http_server_user_name = http_param.User_name;
                            Http_server_pass = http_param.Password;

                            msg += http_param.Message;
                            Remote_files_server_connection = true;
                            break;
                        }
                    }
                    if (!Remote_files_server_connection)
                        msg += "Remote server HTTP connection test fail." + Environment.NewLine;
                }
                else
                    Remote_files_server_connection = true;

                // check ftp
                Ftp_server_folder_path = string.Empty;
                // The FTP list is always tried, even after HTTP passed, and the first answering
                // entry fills the FTP fields. If HTTP already passed, the file-server flag stays
                // true whatever FTP does.
                Ftp_server_user_name = string.Empty;
                Ftp_server_pass = string.Empty;
                // A null Ftp_server_dns_list throws here, and the catch below then clears the
                // file-server and network flags.
                foreach (FtpParamType ftp_param in Ftp_server_dns_list)
                {
                    if (Check_ftp_connection(ftp_param.Dns_path, ftp_param.User_name, ftp_param.Password))
                    {
                        Ftp_server_folder_path = ftp_param.Dns_path;
                        Ftp_server_user_name = ftp_param.User_name;
                        Ftp_server_pass = ftp_param.Password;

                        msg += ftp_param.Message;
                        Remote_files_server_connection = true;
                        break;
                    }
                }

                // Adds this failure text only when neither HTTP nor FTP gave a working server.
                if (!Remote_files_server_connection)
                    msg += "Remote server FTP connection test fail." + Environment.NewLine;
            }
            catch (Exception e)
            {
                // An exception in the HTTP or FTP tests clears the file-server and network flags,
                // adds no text to msg, and lets the SQL tests still run.
                Remote_files_server_connection = false;
                Network_connection = false;
            }

            // Check SQL connection
            try
            {
                // The first remote SQL entry that answers wins. Its Database_path joins the DNS
                // path and the port with no separator, and the catalog always comes from the local
                // server settings' Default_db.
                foreach (SqlParamType sql_param in Sql_server_dns_list)
                {
                    if (Check_sql_connection(sql_param.Dns_path, sql_param.User_name, sql_param.Password, sql_param.Port))
                    {
                        Database_api = new SqlAPI() { Database_path = sql_param.Dns_path + sql_param.Port, Database_username = sql_param.User_name, Database_password = sql_param.Password, Database_initial_catalog = Local_sql_server_path.Default_db };
                        msg += sql_param.Message;
                        Remote_sql_server_connection = true;
                        break;
                    }
                }
                if (!Remote_sql_server_connection)
                {
                    msg += "SQL server connection test fail." + Environment.NewLine;
                    // The local database is tried only when no remote SQL server answered. The
                    // first of the two branches below uses an OLE DB API with the local server
                    // settings.
                    if (Check_local_sql_connection(Local_sql_server_path.Dns_path, Local_sql_server_path.User_name,
                       Local_sql_server_path.Password))
                    {
                        Local_sql_server_connection = true;
                        if (!IsWorkingWithSQLExpress)
                        {
                            Database_api = new AccessOleDbAPI()
                            {
                                Database_path = Local_sql_server_path.Dns_path,
                                Database_username = Local_sql_server_path.User_name,
                                Database_password = Local_sql_server_path.Password,
                                Database_initial_catalog = Local_sql_server_path.Default_db
                            };
                        }
                        else
                        {
                            // The SQL Express branch points at a database file built from the
                            // Default_db name. For example, Default_db "Tests" gives Tests.mdf
                            // inside LOCAL_ROBOTOOLS_SQL_SERVER_PATH, while the connection itself
                            // uses LOCAL_DB_INSTANCE.
                            string pathToMDf = Path.Combine(LOCAL_ROBOTOOLS_SQL_SERVER_PATH, Local_sql_server_path.Default_db + ".mdf");
                            Database_api = new SqlAPI(true)
                            {
                                // for the app connection
                                Database_initial_catalog = LOCAL_DB_INSTANCE,
                                // for Upload_and_compare_tables
                                Database_path = pathToMDf,

                            };
                        }
                    }
                    else
                        msg += "Local SQL connection test fail." + Environment.NewLine;
                }
            }
            catch (Exception e)
            {
                // An exception in the SQL tests clears the remote SQL and network flags. Any local
                // connection already found keeps its flag.
                Remote_sql_server_connection = false;
                Network_connection = false;
            }

            // set connection
            try
            {
                // Online mode needs both a remote file server and remote SQL. Offline mode is
                // entered only when local SQL answered, and it starts
                // Renew_network_communication_stopwatch. If remote SQL answered but no file server
                // did, neither mode is set, yet the tables below are still loaded from the remote
                // server.
                if (Remote_files_server_connection && Remote_sql_server_connection)
                {
                    Network_connection = true;
                }
                else if (Local_sql_server_connection)
                {
                    Work_offline = true;
                    Renew_network_communication_stopwatch.Start();
                }

                // The tables, user-defined tables and stored procedures are read through whichever
                // Database_api was chosen above.
                if (Remote_sql_server_connection || Work_offline)
                {
                    // get sql tables
                    Sql_server_get_tables(Database_api);
                    Sql_server_get_user_defined_tables(Database_api);
                    Sql_server_get_stored_procedures(Database_api);
                    // Only with remote SQL and SQL Express together does it prune the changed
                    // local tables, then collect local tables for upload through a separate SqlAPI
                    // pointed at the local instance.
                    if (Remote_sql_server_connection && IsWorkingWithSQLExpress)
                    {
                        Remove_SQLExpress_changed_tables();
                        DatabaseAPI local_database_api = new SqlAPI(true) { Database_initial_catalog = LOCAL_DB_INSTANCE, };
                        Get_local_tables_to_upload(local_database_api);
                    }
                }
            }
            catch (Exception e)
            {
                // On a table-loading error the flags are cleared and an event is published at
                // once. Execution then continues, so a second ServerPropertiesEvent follows at the
                // end of the method.
                Network_connection = false;
                Work_offline = false;
                msg += "Get sql table error" + Environment.NewLine;
                Catch_exception(e, "Check_network_connection");
                Publish(new ServerPropertiesEvent(Test_list, Software_version_table, summary, Network_connection, Work_offline));
            }

            // this must be after Get_tables
            if (!Check_priority_connection())// we want to check it even if there is no server connection, because the local server comes last (meaning we read from it if there is nothing else, so its a fail)
            {
                // A failed priority check clears Network_connection even when both remote tests
                // passed. Priotity_connection is set only on success.
                msg += "Priority connection test fail.";
                Network_connection = false;
            }
            else
            {
                msg += "Priority connection test success.";
                Priotity_connection = true;
            }




            Add_line_to_log_file("Test Connection", msg);
            // The final event carries the full msg text built from every test above. summary is
            // still empty at this point.
            Publish(new ServerPropertiesEvent(Test_list, Software_version_table, summary, Network_connection, Work_offline, default(bool?), default(int?), msg));

            // Returns true only when the remote file and SQL tests passed, table loading threw no
            // exception, and the priority check passed.
            return Network_connection;

        }
        /// <summary>
        /// get a list of all the com port that are available 
        /// </summary>
        /// 

        static void Get_Comport_list()
        {
            // Duplicate port names are dropped and the rest sorted, so the search order is stable
            // before recent ports are moved to the front.
            Search_robot_com_ports = Robot_api.Communication_device.Get_ports_name().Distinct().ToList(); //Get com_port_list, remove duplicate ports
            Search_robot_com_ports.Sort(); //sort the list in alphabetical order
            //bring the last port used by the application to head of search list
            if (Settings.Default.Last_used_com_ports != null)
            {
                // Walks the recent-port list from its last entry to its first, moving each port
                // that exists to index 0, so the most recent ends up first. For example, ports
                // [COM1, COM3, COM5] with recent [COM5, COM1] become [COM1, COM3, COM5] and then
                // [COM5, COM1, COM3]. Recent ports that are not present are skipped.
                for (int i = Settings.Default.Last_used_com_ports.Count; i > 0; i--)
                {
                    if (Search_robot_com_ports.Contains(Settings.Default.Last_used_com_ports[i - 1]))
                    {
                        Search_robot_com_ports.Remove(Settings.Default.Last_used_com_ports[i - 1]);
                        Search_robot_com_ports.Insert(0, Settings.Default.Last_used_com_ports[i - 1]);
                    }
                }
            }
        }

        /// <summary>
        /// create a new device object and add it to Devices array
        /// </summary>
        /// <param name="deviceType">the type of device that want to create</param>
        public static void Add_new_device(DeviceType deviceType, ConnectionType connection_type, RobotType robot_type, string com_port = null)
        {
            // Builds new API objects with their constructors rather than the shared Instance calls
            // used by Set_robot_type. Device types without a case here are ignored.
            switch (deviceType)
            {
                case DeviceType.Robot:
                    // The robot type is recorded before the API is built. For None, Robot_api
                    // keeps its previous object, and that object is still stored into Devices
                    // below.
                    Robot_info.Robot_type = robot_type;
                    {
                        switch (robot_type)
                        {
                            case RobotType.None:
                                break;
                            case RobotType.RS_robot:
                                Robot_api = new RsAPI(connection_type, com_port);
                                break;
                            case RobotType.RC_robot:
                                Robot_api = new RcAPI(connection_type, com_port);
                                break;
                            case RobotType.RX_robot:
                                Robot_api = new RxAPI(connection_type, com_port);
                                break;
                            case RobotType.RT_robot:
                                Robot_api = new RtAPI(connection_type, com_port);
                                break;
                            case RobotType.RK_robot:
                                Robot_api = new RkAPI(connection_type, com_port);
                                break;
                        }
                    }
                    Devices[(int)DeviceType.Robot] = Robot_api;
                    break;
                case DeviceType.Docking_station:
                    // The docking station also records its DeviceType on the API object; the other
                    // devices do not set it here.
                    Docking_station_api = new DockingStationAPI(connection_type, com_port);
                    Docking_station_api.Device_type = deviceType;
                    Devices[(int)DeviceType.Docking_station] = Docking_station_api;
                    break;
                case DeviceType.Ate:
                    Ate_api = new AteAPI(connection_type, com_port);
                    Devices[(int)DeviceType.Ate] = Ate_api;
                    break;
                case DeviceType.Mulitimeter:
                    Multimeter_api = new MultimeterAPI(connection_type, com_port);
                    Devices[(int)DeviceType.Mulitimeter] = Multimeter_api;
                    break;

            }
        }

        public static void Release_device(DeviceType deviceType, ConnectionType connection_type)
        {
            // Only entries holding a RobotAPI with a communication device are closed; other device
            // types are left as they are.
            if (Devices[(int)deviceType] is RobotAPI)
                if (Devices[(int)deviceType] != null)
                    if ((Devices[(int)deviceType] as RobotAPI).Communication_device != null)
                        (Devices[(int)deviceType] as RobotAPI).Communication_device.Close();
        }
        /// <summary>
        /// find the robot type according to the first development eeprom parameter message received from the robot
        /// goes over all the com_ports on the pc and search for the robot
        /// </summary>
        public static void Find_robot(bool search_robot, string com_port = null, ConnectionType connection_type = ConnectionType.Serial_port)
        {
            // For BLE, the port list is emptied and com_port is used as the device name. The
            // current link is disconnected, and the code waits 350 ms before connecting to the
            // chosen device and then waits LONG_TIME_FOR_ROBOT_RESPONSE.
            if (connection_type == ConnectionType.Ble)
            {
                Search_robot_com_ports = new List<string>();

                if (com_port != null)
                {
                    (Robot_api.Communication_device as BLE).Disconnect();
                    Thread.Sleep(350);
                    Ble_selected_device = com_port;
                    (Robot_api.Communication_device as BLE).Connect(Ble_selected_device);
                    Thread.Sleep(LONG_TIME_FOR_ROBOT_RESPONSE);
                }
            }
            else if (search_robot)
            {
                // For serial search, "Auto" scans all ports, any other name scans only that port,
                // and a null or empty name leaves both the search mode and the port list
                // unchanged.
                if (com_port == null || com_port == string.Empty)
                {
                }
                else if (com_port == "Auto")
                {
                    Saerch_mode = SearchRobotComPortMode.all_ports;
                }
                else
                {
                    Saerch_mode = SearchRobotComPortMode.singel_port;
                    Search_robot_com_ports = new List<string>() { com_port };
                }
            }
            // On every path the robot is marked disconnected with type None, and the connection
            // thread is released to run the search. The published event always reports
            // Serial_port, whatever connection_type was passed.
            Robot_info.Is_connected = false;
            Robot_info.Robot_type = RobotType.None;
            Robot_connection_thread_pause_event.Set();
            Search_robot_enable = search_robot;
            Publish(new ConnectedRobotChangeEvent(RobotType.None, ConnectionType.Serial_port));
        }

        public static void Start_robot_communication()
        {
            // Eeprom parameters are addressed by their position in the named enum, looked up by
            // name here rather than by a fixed number.
            Get_robot_eeprom_parameter_by_index((short)Get_index_of_enum_value("EepromParameterId", "API_EEPROM_PARAM_ID_ENABLE_GSM"),
                2); // support new PCB
            // Publishes the current debug bitmap as if it had been read back as that eeprom
            // parameter.
            Publish(new EepromParameterResponseEvent((short)Get_index_of_enum_value("EepromParameterId", "API_EEPROM_PARAM_ID_DEBUG_MISC_BITMAP"), (int)Get_debug_bitmap(), "API_EEPROM_PARAM_ID_DEBUG_MISC_BITMAP"));
            Robot_check_calibration_state();
            Robot_enable_telemetry();
            Robot_check_connection(true);
            Robot_enable_keep_alive(true);
            Robot_reset_sleep_counter(true);
            Robot_api.Robot_get_telemetry();
            Robot_get_user_messages_enable(true);
            // The steps run in order: eeprom request, calibration check, telemetry, connection
            // check, keep-alive, sleep counter, telemetry request, user messages. Searching is
            // turned off last.
            Manager.Search_robot_enable = false;
        }

        /// <summary>
        /// Open a port and try to find robot or multimeter on it 
        /// If find it - return true for succeces, else return false
        /// </summary>
        /// <param name="device_type"></param>
        /// <param name="port_name"></param>
        /// <returns></returns>
        public static bool Robot_connection_test(DeviceType device_type, string port_name)
        {
            bool success = false;
            // A robot device gets up to two detection attempts on port_name. A multimeter succeeds
            // on the first pass after one current measurement call. Any other device type returns
            // false.
            for (int i = 0; i < 2; i++)
            {
                if (Devices[(int)device_type] is RobotAPI)
                {
                    RobotType robot_type = (Devices[(int)device_type] as RobotAPI).Find_robot(port_name);
                    if (robot_type != RobotType.None)
                    {
                        // On detection the tested device becomes Robot_api. Its port is opened and
                        // the first eeprom strings are read once, without the retries used in
                        // Set_robot_type, before the background thread is released.
                        success = true;
                        Robot_info.Is_connected = true;
                        Robot_api = Devices[(int)device_type] as RobotAPI;
                        Robot_api.Communication_device.Try_open();
                        Get_robot_eeprom_strings(0, 3, LONG_TIME_FOR_ROBOT_RESPONSE);
                        Robot_background_thread_pause_event.Set();
                        break;
                    }
                }
                else if (Devices[(int)device_type] is MultimeterAPI)
                {
                    success = true;
                    (Devices[(int)device_type] as MultimeterAPI).Measurement_valid_ampere();
                    break;
                }
            }
            return success;
        }

        // Update the setting Manager.last_com with the COM name we currently working with
        private static void Update_setting_last_com()
        {
            // Keeps a most-recent-first list of COM ports in the user settings.
            string current_com_port = Robot_api.Communication_device.Get_port_name();

            // in case the last_used_com_ports is empty, we want to add the current robot com port to the settings "last_used_com_ports" list
            if (Settings.Default.Last_used_com_ports == null || Settings.Default.Last_used_com_ports.Count == 0)
            {
                // An empty or missing list is replaced by a one-entry list and saved at once.
                Settings.Default.Last_used_com_ports = new System.Collections.Specialized.StringCollection { current_com_port };
                Settings.Default.Save();
                Settings.Default.Upgrade();
            }
            else
            {
                // When the port is already first, nothing changes and nothing is saved. A port
                // found elsewhere is moved to the front.
                if (Settings.Default.Last_used_com_ports[0] != current_com_port)
                {
                    if (Settings.Default.Last_used_com_ports.Contains(current_com_port))//it's in the list somewhere
                    {
                        Settings.Default.Last_used_com_ports.Remove(current_com_port);
                        Settings.Default.Last_used_com_ports.Insert(0, current_com_port);
                    }
                    else
                    {
                        // A new port goes in at the front, and the oldest entry is removed only
                        // when the list held exactly five. For example, [COM3, COM4, COM1, COM7,
                        // COM9] plus COM2 gives [COM2, COM3, COM4, COM1, COM7].
                        if (Settings.Default.Last_used_com_ports.Count == 5)
                        {
                            Settings.Default.Last_used_com_ports.Insert(0, current_com_port); //put it at index 0
                            Settings.Default.Last_used_com_ports.RemoveAt(Settings.Default.Last_used_com_ports.Count - 1);// removes it at the last index
                        }
                        else
                            Settings.Default.Last_used_com_ports.Insert(0, current_com_port); // put it at index 0
                    }
                    // Save stores the reordered list, and then Upgrade is called on the settings.
                    Settings.Default.Save();
                    Settings.Default.Upgrade();
                }
            }
        }

        public static string Get_com_setting()
        {
            return (Robot_api.Communication_device.Get_port_name());
        }

        public static void Get_all_ports(DeviceType? device_type = null)
        {
            // With no device type, the request goes to the current Robot_api. Otherwise it goes to
            // the Devices entry for that type, cast as RobotAPI.
            if (device_type == null)
            {
                Robot_api.Communication_device.Get_available_port_names();
            }
            else
            {
                (Devices[(int)device_type] as RobotAPI).Communication_device.Get_available_port_names();
            }
        }

        public static void Close_com_port(bool close)
        {
            // Closing also resets Robot_connection_thread_pause_event, so whatever waits on it
            // blocks until Find_robot sets it again.
            if (close)
            {
                Robot_api.Communication_device.Close();
                Robot_connection_thread_pause_event.Reset();
            }
            else
            {
                // Reopening first re-enables periodic communication, then opens the port only if
                // it is closed.
                Robot_enable_periodic_communication(true);
                if (!Robot_api.Communication_device.Is_open())
                {
                    try
                    {
                        Robot_api.Communication_device.Open(5);
                    }
                    catch (Exception e)
                    {
                        // The message is shown when the exception's runtime type is
                        // UnauthorizedAccessException or one of its base types, since
                        // IsAssignableFrom is called on the thrown type. Any other exception is
                        // ignored without notice.
                        if (e.GetType().IsAssignableFrom(typeof(System.UnauthorizedAccessException)))
                        {
                            Show_user_message("Open Comport", e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Set the type and port name of a given robot
        /// </summary>
        /// <param name="robot_type"></param>
        /// <param name="port"></param>
        public static void Set_robot_params(RobotType robot_type, string port)
        {
            // Always builds a fresh serial-port API of the given type. For None, Robot_api keeps
            // its old object, and that object receives the new port parameters.
            switch (robot_type)
            {
                case RobotType.RS_robot:
                    Robot_api = new RsAPI(ConnectionType.Serial_port);
                    break;
                case RobotType.RC_robot:
                    Robot_api = new RcAPI(ConnectionType.Serial_port);
                    break;
                case RobotType.RX_robot:
                    Robot_api = new RxAPI(ConnectionType.Serial_port);
                    break;
                case RobotType.RK_robot:
                    Robot_api = new RkAPI(ConnectionType.Serial_port);
                    break;
                case RobotType.RT_robot:
                    Robot_api = new RtAPI(ConnectionType.Serial_port);
                    break;
                case RobotType.None:
                    break;
                default:
                    break;
            }
            Robot_api.Communication_device.Update_port_parameters(port, DeviceType.Robot, robot_type);
        }

        public static void Set_connect_robot_wating_time(int time)
        {
            // Sets the configuration wait time on the communication device of the current
            // Robot_api only.
            Robot_api.Communication_device.Robot_get_configuration_wait_time = time;
        }

        /// <summary>Change the port name depend on the selection in the UI Comport drop-down</summary>
        /// <param name="port_name">The selected port from the UI.</param>
        public static void Change_com_port(DeviceType device_type, string port_name)
        {
            // Robot devices are reached through the Devices array. The multimeter is reached
            // through Multimeter_api, so it must already be set by Add_new_device.
            if (Devices[(int)device_type] is RobotAPI)
            {
                (Devices[(int)device_type] as RobotAPI).Communication_device.Update_port_name(port_name);
                (Devices[(int)device_type] as RobotAPI).Communication_device.Try_open();
            }
            else if (device_type == DeviceType.Mulitimeter)
            {
                Multimeter_api.Communication_device.Update_port_name(port_name);
                Multimeter_api.Communication_device.Try_open();
            }
        }

        public async static Task Start_test(Test test, CancellationToken cancellation_token = default(CancellationToken))
        {
            // Is_bit_test is cleared before the test starts, so Test_result_handler also passes
            // results to the diagnostic handler during this test.
            Is_bit_test = false;
            await Testing.Start_test(test, cancellation_token);
        }

        /// <summary>
        /// Add/update temporary test 
        /// </summary>
        public static void Add_temp_test(Test test)
        {
            // Finds the first test with the same Test_id. Only that one is removed, and the new
            // test is appended at the end of Test_list.
            Test t = Test_list.Find(delegate (Test second_test)
            {
                return second_test.Test_id == test.Test_id;
            });

            if (t != null)
                Test_list.Remove(t);

            Test_list.Add(test);
        }

        // read and set functions //
        public static bool Miscellaneous_send(TestDeviceType device, int miscellaneous_type, List<byte> parameters, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            // The send result is returned only when waiting for an ack. Otherwise the method
            // reports true whatever the send returned.
            bool ret_result = (Devices[(int)device.Device_type] as RobotAPI).Robot_send_miscellaneous(miscellaneous_type, parameters, wait_for_ack, max_waiting_time);
            if (wait_for_ack)
                return ret_result;
            else
                return true;
        }

        public static bool Eeprom_param_get(TestDeviceType device, int param_index, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            // The requested index is set, and the event reset, before the request is sent, so a
            // fast reply is not lost.
            RobotAPI.Requested_eeprom_param_index = param_index;
            (Devices[(int)device.Device_type] as RobotAPI).Eeprom_params_received.Reset();
            (Devices[(int)device.Device_type] as RobotAPI).Robot_get_eeprom_param(param_index);
            // Returns whether the eeprom event was signalled within max_waiting_time. wait_for_ack
            // has no effect on this.
            return (Devices[(int)device.Device_type] as RobotAPI).Eeprom_params_received.WaitOne(max_waiting_time);
        }

        /// <summary>open COM for a list of devices </summary>
        public static bool Device_open_port(List<TestDeviceType> devices)
        {
            // Starts as true and becomes false when any robot device fails to open. Exceptions are
            // swallowed, non-robot devices are skipped, and an empty list returns true.
            bool ret_failure = true;
            foreach (TestDeviceType device in devices)
            {
                try
                {
                    if (Devices[(int)device.Device_type] is RobotAPI)
                        if (!(Devices[(int)device.Device_type] as RobotAPI).Communication_device.Try_open())
                            ret_failure = false;
                }
                catch { }
            }
            return ret_failure;
        }

        /// <summary> Send notification  to communication queue of the Bootloader</summary>
        public static bool Eeprom_param_set(TestDeviceType device, int param_id, UInt32 param_value, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            // Returns whatever the robot API reports for the set request, using the ack and time
            // arguments given here.
            return (Devices[(int)device.Device_type] as RobotAPI).Robot_set_eeprom_param(param_id, param_value, wait_for_ack, max_waiting_time);
        }

        /// <summary> Send notification  to communication queue of the Bootloader</summary>
        public static bool Eeprom_string_set(TestDeviceType device, int param_id, string param_value)
        {
            return (Devices[(int)device.Device_type] as RobotAPI).Robot_set_eeprom_string(param_id, param_value);
        }

        public static string Eeprom_string_get(TestDeviceType device, int param_id)
        {
            (Devices[(int)device.Device_type] as RobotAPI).Robot_get_eeprom_string(param_id, false, SHORT_TIME_FOR_ROBOT_RESPONSE);
            // Requests the string with the short response time, then reads it from the stored
            // reply for the Eeprom_string_get message at slot param_id. If no reply arrived in
            // time, this returns whatever that slot already held.
            return (Devices[(int)device.Device_type] as RobotAPI).Response_info[Get_api_message_id("Eeprom_string_get")].api_parameters[param_id].parameter_string;
        }

        public static bool Factory_defualt(TestDeviceType device, int factory_default, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            // The int is cast straight to RobotAPI.FactoryDefaultType, so callers must pass a
            // value of that enum.
            return (Devices[(int)device.Device_type] as RobotAPI).Factory_default_performe((RobotAPI.FactoryDefaultType)factory_default, wait_for_ack, max_waiting_time);
        }




        #region no_api_file_functions


        public static bool Device_send_api_message(TestDeviceType device, int api_message_id, List<byte> parameters, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            // Frame: start char, length, message type, message id, parameter count, parameter
            // index, then the parameters and a checksum. Count and index are always sent as 0.
            // Casting to byte keeps only the low eight bits of api_message_id.
            List<byte> packet = new List<byte>();
            packet.Add(RobotAPI.START_CHAR);  // Start char
            packet.Add(0);  // Length
            packet.Add(RobotAPI.PC_MESSAGE_TYPE);  // Message type
            packet.Add((byte)api_message_id);  // Message id
            packet.Add(0);  // Param num
            packet.Add(0);  // Param index
            packet.AddRange(parameters);

            // The length counts every byte including the checksum that is still to be added. With
            // two parameter bytes there are 6 + 2 = 8 bytes so far, so the length is 9, and the
            // finished packet is 9 bytes.
            packet[1] = (byte)(packet.Count() + 1);  // Length

            packet.Add(GlobalFunctions.Check_sum(packet.ToArray(), packet[1]));

            ((RobotAPI)Devices[(int)device.Device_type]).Api_params_returned.Reset();
            ((RobotAPI)Devices[(int)device.Device_type]).Robot_packet_send(packet.ToArray());
            if (((RobotAPI)Devices[(int)device.Device_type]).Api_params_returned.WaitOne(max_waiting_time))
            {
                return true;
            }
            return false;
        }

        #endregion 
        public static bool Telemetry_send(TestDeviceType device, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            (Devices[(int)device.Device_type] as RobotAPI).Api_params_returned.Reset();
            (Devices[(int)device.Device_type] as RobotAPI).Robot_get_telemetry();
            if ((Devices[(int)device.Device_type] as RobotAPI).Api_params_returned.WaitOne(max_waiting_time))
            {
                return true;
            }
            return false;
        }



        /// <summary>
        /// send a bit command with local diagnostic flow
        /// </summary>
        /// <param name="device"></param>
        /// <param name="test_type"></param>
        /// <param name="test_id"></param>
        /// <param name="param_to_change"></param>
        /// <param name="wait_for_ack"></param>
        /// <param name="max_waiting_time"></param>
        public static void Bit_send(TestDeviceType device, byte test_type, int test_id, Dictionary<int, string>
            param_to_change = null, bool wait_for_ack = false, int max_waiting_time = 500)
        {
            // The pass flag and both error lists are reset before the start command goes out, so
            // results from an earlier test cannot leak into this one. The command always uses
            // LONG_TIME_FOR_ROBOT_RESPONSE and 3, not the caller's wait arguments.
            Testing.Bit_test_pass = false;
            Bit_errors_messages = new List<string>();
            Bit_test_errors_bit = new List<int>();

            (Devices[(int)device.Device_type] as RobotAPI).Robot_start_bit(test_type, test_id, param_to_change, true, LONG_TIME_FOR_ROBOT_RESPONSE, 3);
        }

        public static long Get_telemetry_result(TestDeviceType device, int index)
        {

            // Each result getter finds the stored reply by the position of a message name in the
            // ApiMessageId enum, then reads the parameter at index. A null slot there throws,
            // except in Get_miscellaneous_result.
            return (Devices[(int)device.Device_type] as RobotAPI).Response_info[Get_index_of_enum_value("ApiMessageId", "Telemetry")].api_parameters[index].parameter;
        }
        public static long Get_robot_configuration_result(TestDeviceType device, int index)
        {
            return (Devices[(int)device.Device_type] as RobotAPI).Response_info[Get_index_of_enum_value("ApiMessageId", "Robot_configuration")].api_parameters[index].parameter;
        }
        public static long Get_miscellaneous_result(TestDeviceType device, int index)
        {
            APIParametersType param = (Devices[(int)device.Device_type] as RobotAPI).Response_info[Get_index_of_enum_value("ApiMessageId", "Miscellaneous")].api_parameters[index];
            // Returns -1 when that parameter slot holds no value.
            return param != null ? param.parameter : -1;
        }

        public static long Get_A2d_result(TestDeviceType device, int index)
        {
            return (Devices[(int)device.Device_type] as RobotAPI).Response_info[Get_index_of_enum_value("ApiMessageId", "A2d")].api_parameters[index].parameter;
        }

        public static long Get_eeprom_param_result(TestDeviceType device, int index)
        {

            return (Devices[(int)device.Device_type] as RobotAPI).Response_info[Get_index_of_enum_value("ApiMessageId", "Eeprom_param_get")].api_parameters[index].parameter;
        }

        public static long Get_default_eeprom_param_result(TestDeviceType device, int index)
        {
            return (Devices[(int)device.Device_type] as RobotAPI).Response_info[Get_index_of_enum_value("ApiMessageId", "Eeprom_param_get_default")].api_parameters[index].parameter;
        }

        public static long Get_ack_result(TestDeviceType device, int index)
        {
            // Always returns 0, whatever device and index are given.
            return 0;
        }
        #region bit functions

        public static void User_response_ready(DialogsUserButton user_selected_button)
        {
            Testing.User_response_ready(user_selected_button);
        }

        public static void Test_result_handler(BIT bit)
        {
            // Every result goes to the BIT handler. The diagnostic handler also receives it only
            // when Is_bit_test is false.
            Testing.Bit_result_handler(bit);
            if (!Is_bit_test)
                Testing.Diagnostic_bit_result_handler(bit);
        }

        public static void Run_bit_internal_command(BITUserMessage bit_user_message)
        {
            Testing.Run_bit_internal_command(bit_user_message);
        }

        public static List<BIT> Get_bit(int? bit_id = null, RobotType robot_type = RobotType.None, BITType bit_type = BITType.Normal)
        {
            // RobotType.None means the type of the current Robot_api. A null bit_id returns every
            // BIT of that robot and BIT type.
            if (robot_type == RobotType.None) robot_type = Robot_api.Robot_type;
            if (bit_id == null)
                return BIT_table.FindAll((x) => x.Robot_type == robot_type && x.Bit_type == bit_type);
            else
                return BIT_table.FindAll((x) => x.Robot_type == robot_type && x.Bit_id == bit_id &&
                x.Bit_type == bit_type);
        }

        public static void Stop_test_by_system_failure(string system_failure)
        {
            // The failure text is kept only if the error list exists. Clearing Wait_for_bit_result
            // then ends the wait for a BIT result.
            if (Bit_errors_messages != null)
                Bit_errors_messages.Add(system_failure);
            Manager.Wait_for_bit_result = false;
        }

        public static void Cancel_diagnostic_process(bool send_stop_to_robot = true, bool test_canceled = true)
        {
            try
            {
                Testing.Test_canceled = test_canceled;
                // In software programmer mode, periodic communication is turned back on before the
                // stop is sent.
                if (Robot_api.Communication_device.Software_programmer_mode)
                    Robot_enable_periodic_communication(true);
                if (send_stop_to_robot)
                {
                    byte fake_button_param;
                    // The stop button code comes from a different enum for each robot type, looked
                    // up by name. Unlisted types use the fixed code in the default case.
                    switch (Robot_info.Robot_type)
                    {
                        case RobotType.RC_robot:
                            fake_button_param = (byte)Get_index_of_enum_value("FakeButtonPressType", "button_stop_cancel");
                            break;
                        case RobotType.RS_robot:
                            fake_button_param = (byte)Get_index_of_enum_value("MenuButtonsIndex", "button_cancel");
                            break;
                        case RobotType.RX_robot: case RobotType.RK_robot: case RobotType.RT_robot:
                            fake_button_param = (byte)Get_index_of_enum_value("FakeButtonPressType", "button_stop");
                            break;
                        default:
                            fake_button_param = 0x32;
                            break;
                    }

                    Robot_fake_button_press(fake_button_param); // Stop bit test
                    // The RX robot also gets an automatic-operation Stop_all command, sent 400 ms
                    // after the button press.
                    if (Robot_info.Robot_type == RobotType.RX_robot)
                    {
                        Thread.Sleep(400);

                        Robot_api.Robot_automatic_operation(new List<byte>() { (byte)APIAutomaticOperationType.Stop_all });
                    }

                }
            }
            catch (Exception e)
            {
                // Any exception here is logged through Catch_exception and not rethrown.
                Catch_exception(e, "Cancel_diagnostic_process");
            }

        }
        #endregion

        #region Database API
        /// <summary> insert new test into C700 tsip table</summary>
        public static void Insert_new_test(List<Test> tests, int client_id, int project_id)
        {
            Run_build_test_stored_procedure(tests, client_id, project_id);
        }

        // Return a valid sql row string without empty and NULL problems.
        static string Get_valid_sql_row_value(Object value)
        {
            string ret_value = string.Empty;
            // Null or empty values become the bare word NULL. Otherwise quotes are added only
            // where missing: abc gives 'abc', 'abc stays 'abc after a closing quote is added, and
            // 'abc' is left unchanged.
            if (value == null || value.ToString() == string.Empty)
                return "NULL";
            else
            {
                if (!value.ToString().StartsWith("'"))
                    ret_value += "'";
                ret_value += value.ToString();
                if (!ret_value.EndsWith("'"))
                    ret_value += "'";
            }
            return ret_value;
        }

        #endregion

        public static void Production_procedure_end(ProductionProcedureTestEvent production_procedures)
        {
            // The wait flag is cleared before the testing code handles the end of the procedure.
            Wait_for_production_procedure_result = false;
            Testing.Production_procedure_end(production_procedures);
        }




    }
}
