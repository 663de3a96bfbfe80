/*
 * Holds the device slots of the static Manager, its event channel to clients and its logging.
 * Publish is how every server event reaches subscribers. Get_index_of_enum_value lets callers look
 * up an API message id by name, through reflection on whichever API object serves the device.
 * Catch_exception only writes to a log file beside the program.
 */
using System;
using System.IO;
using System.Windows.Forms;

using static Server.GlobalVariables;

namespace Server
{
    public static partial class Manager
    {
        /// <summary> One slot per DeviceType value </summary>
        public static DeviceTypeAPI[] Devices;
        public static DockingStationAPI Docking_station_api;
        public static AteAPI Ate_api;
        public static MultimeterAPI Multimeter_api;
        public static string Log_file_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server_log.txt");
        static readonly object log_file_lock = new object();

        /// <summary> Raised for every event the server hands on to its clients </summary>
        public static event Action<object> Server_event;

        public static void Publish(object server_event)
        {
            // With no subscribers the null check makes publishing do nothing; subscribers run in
            // order on the publishing thread.
            Server_event?.Invoke(server_event);
        }

        public static int Get_api_message_id(string api_message_name, DeviceType device_type = DeviceType.Robot)
        {
            return Get_index_of_enum_value("ApiMessageId", api_message_name, device_type);
        }

        /// <summary> The value of a name in a nested enum of the API class that serves the device, or of its base classes </summary>
        public static int Get_index_of_enum_value(string enum_name, string value_name, DeviceType device_type = DeviceType.Robot)
        {
            // The robot is served by Robot_api, not by Devices[0]; when there is no object yet,
            // the search starts at RobotAPI.
            object device = device_type == DeviceType.Robot ? Robot_api : Devices[(int)device_type];
            // Walks up through the base classes, so a name in a nested enum of a base API class is
            // found too; the first class that defines the name wins, and -1 means none did.
            for (Type type = device != null ? device.GetType() : typeof(RobotAPI); type != null; type = type.BaseType)
            {
                Type enum_type = type.GetNestedType(enum_name);
                if (enum_type != null && Enum.IsDefined(enum_type, value_name))
                    return (int)Enum.Parse(enum_type, value_name);
            }
            return -1;
        }

        public static void Add_line_to_log_file(string title, string text)
        {
            try
            {
                // The lock keeps lines from two threads from interleaving; a failed write is
                // dropped, so logging does not throw.
                lock (log_file_lock)
                    File.AppendAllText(Log_file_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + title + ": " + text + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }

        public static void Catch_exception(Exception e, string function_name)
        {
            Add_line_to_log_file("Exception in " + function_name, e.ToString());
        }

        public static void Show_user_message(string title, string text)
        {
            MessageBox.Show(text, title);
        }
    }
}
