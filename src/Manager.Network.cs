/*
 * Checks which servers the program can reach and reads its configuration tables from a database.
 * Server addresses come from a JSON settings file beside the program. The HTTP, FTP, SQL and local
 * checks each try one server and return false after logging, rather than throwing. Once a
 * DatabaseAPI is chosen, the table readers fill shared lists such as Robot_models_table, BIT_table
 * and Test_list, and Run_build_test_stored_procedure writes tests back through Database_api. The
 * flags and lists are static fields without locking, so each holds whatever the last call stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Server.API;

using static Server.GlobalVariables;

namespace Server
{
    public static partial class Manager
    {
        /// <summary>
        /// Both values are in milliseconds: 60000 is one minute and 3000 is three seconds.
        /// </summary>
        public const int RENEW_NETWORK_COMMUNICATION_TIME = 60000;
        public const int HTTP_CONNECTION_TIMEOUT = 3000;
        public const string BUILD_TEST_STORED_PROCEDURE = "Build_test";
        public const string LOCAL_DB_INSTANCE = @"(LocalDB)\MTDSQLLocalDB";

        public static string Server_settings_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server_settings.json");
        public static bool Network_connection = false;
        public static bool Remote_files_server_connection = false;
        public static bool Remote_sql_server_connection = false;
        public static bool Local_sql_server_connection = false;
        public static bool Priotity_connection = false;
        public static bool Work_offline = false;
        public static DatabaseAPI Database_api;
        /// <summary>
        /// In seconds; Check_ftp_connection multiplies it by 1000, so 2 gives a 2000 ms timeout.
        /// </summary>
        public static int Check_ftp_connection_timeout = 2;
        public static Stopwatch Renew_network_communication_stopwatch = new Stopwatch();
        public static List<HttpParamType> Http_server_dns_list = new List<HttpParamType>();
        public static List<FtpParamType> Ftp_server_dns_list = new List<FtpParamType>();
        public static List<SqlParamType> Sql_server_dns_list = new List<SqlParamType>();
        public static SqlParamType Local_sql_server_path = new SqlParamType();
        /// <summary>
        /// Kept as host:port; BLE.Open_adapter splits it at the colon.
        /// </summary>
        public static string Ble_adapter = string.Empty;
        public static string Http_server_folder_path, Http_server_user_name, Http_server_pass;
        public static string Ftp_server_folder_path, Ftp_server_user_name, Ftp_server_pass;
        public static DataTable Software_version_table = new DataTable();
        public static List<string> User_defined_tables = new List<string>();
        public static List<string> Stored_procedures = new List<string>();
        public static List<string> Local_tables_to_upload = new List<string>();

        /// <summary> LocalDB (SQL Express) is installed on this computer </summary>
        public static bool IsWorkingWithSQLExpress
        {
            get
            {
                // Only whether the registry key exists counts; a missing key gives false.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions"))
                    return key != null;
            }
        }

        /// <summary> The server lists, from the settings file shipped beside the library </summary>
        static void Load_server_settings()
        {
            try
            {
                // Each key must be present: a missing section throws and is logged, and the fields
                // read before it keep their new values while the later ones keep their old ones.
                JObject settings = JObject.Parse(File.ReadAllText(Server_settings_path));
                Http_server_dns_list = settings["Http_server_dns_list"].ToObject<List<HttpParamType>>();
                Ftp_server_dns_list = settings["Ftp_server_dns_list"].ToObject<List<FtpParamType>>();
                Sql_server_dns_list = settings["Sql_server_dns_list"].ToObject<List<SqlParamType>>();
                Local_sql_server_path = settings["Local_sql_server_path"].ToObject<SqlParamType>();
                Ble_adapter = (string)settings["Ble_adapter"];
            }
            catch (Exception e)
            {
                Catch_exception(e, "Load_server_settings");
            }
        }

        static bool Check_http_connection(string dns_path, string user_name, string password)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(dns_path);
                request.Credentials = new NetworkCredential(user_name, password);
                request.Timeout = HTTP_CONNECTION_TIMEOUT;
                // Only status 200 counts; error statuses make GetResponse throw and end up as
                // false in the catch.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                Catch_exception(e, "Check_http_connection " + dns_path);
                return false;
            }
        }

        static bool Check_ftp_connection(string dns_path, string user_name, string password)
        {
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(dns_path);
                // Listing the directory makes the server check the credentials, not just accept
                // the connection.
                request.Method = WebRequestMethods.Ftp.ListDirectory;
                request.Credentials = new NetworkCredential(user_name, password);
                request.Timeout = Check_ftp_connection_timeout * 1000;
                // FTP does not go through the HTTP proxy
                request.Proxy = null;
                // Any reply counts as reachable; the response is only disposed.
                using (WebResponse response = request.GetResponse())
                    return true;
            }
            catch (Exception e)
            {
                Catch_exception(e, "Check_ftp_connection " + dns_path);
                return false;
            }
        }

        static bool Check_sql_connection(string dns_path, string user_name, string password, string port)
        {
            // Port is appended to the path as given, with no separator added.
            return new SqlAPI() { Database_path = dns_path + port, Database_username = user_name, Database_password = password }.Check_connection();
        }

        static bool Check_local_sql_connection(string dns_path, string user_name, string password)
        {
            // With LocalDB installed, the check uses SqlAPI(true) on LOCAL_DB_INSTANCE and ignores
            // the given path and credentials; otherwise it opens the path through the Access OleDb
            // class.
            if (IsWorkingWithSQLExpress)
                return new SqlAPI(true) { Database_initial_catalog = LOCAL_DB_INSTANCE }.Check_connection();
            return new AccessOleDbAPI() { Database_path = dns_path, Database_username = user_name, Database_password = password }.Check_connection();
        }

        /// <summary> A Priority reply that holds "Ack=" is a live connection </summary>
        static bool Check_priority_connection()
        {
            // The reply pieces are joined with & before the search, so "Ack=" is found whichever
            // piece holds it.
            return string.Join("&", PriorityAPI.Get_all_robot_data_from_priority(string.Empty, HTTP_CONNECTION_TIMEOUT)).Contains("Ack=");
        }

        static List<string> Get_column(DataTable table, string column_name)
        {
            // Each cell is converted with ToString, so a DBNull cell becomes an empty string.
            return table.Rows.Cast<DataRow>().Select(row => row[column_name].ToString()).ToList();
        }

        /// <summary> Fills Robot_models_table, BIT_table, Test_list and Software_version_table </summary>
        static void Sql_server_get_tables(DatabaseAPI database_api)
        {
            List<string> robot_models = new List<string>();
            foreach (DataRow row in database_api.Get_table("Robot_models").Rows)
            {
                // Grows the list with empty names up to the model id, so ids may be sparse: rows
                // with ids 1 and 4 give five entries, with 0, 2 and 3 empty.
                int model_id = Convert.ToInt32(row["Model_id"]);
                while (robot_models.Count <= model_id)
                    robot_models.Add(string.Empty);
                robot_models[model_id] = row["Model_name"].ToString();
            }
            // Assigned only after the loop, so a row that throws leaves the earlier table in
            // place.
            Robot_models_table = robot_models;

            // The numeric columns are cast straight to RobotType and BITType, so the numbers
            // stored must match those enum values.
            BIT_table = database_api.Get_table("BITs").Rows.Cast<DataRow>().Select(row => new BIT()
            {
                Bit_id = Convert.ToInt32(row["Bit_id"]),
                Bit_name = row["Bit_name"].ToString(),
                Robot_type = (RobotType)Convert.ToInt32(row["Robot_type"]),
                Bit_type = (BITType)Convert.ToInt32(row["Bit_type"]),
                Test_type = Convert.ToByte(row["Test_type"]),
            }).ToList();

            // Needs BIT_table filled first, because each entry in Bit_ids is looked up there.
            Test_list = database_api.Get_table("Tests").Rows.Cast<DataRow>().Select(row => new Test()
            {
                Test_id = Convert.ToInt32(row["Test_id"]),
                Test_name = row["Test_name"].ToString(),
                Bits = row["Bit_ids"].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(bit_id => BIT_table.Find(bit => bit.Bit_id == int.Parse(bit_id) && bit.Robot_type == (RobotType)Convert.ToInt32(row["Robot_type"])))
                    .Where(bit => bit != null).ToList(),
            }).ToList();

            Software_version_table = database_api.Get_table("Software_versions");
        }

        /// <summary> An Access database has no INFORMATION_SCHEMA: it gives the names from its own schema </summary>
        static void Sql_server_get_user_defined_tables(DatabaseAPI database_api)
        {
            if (database_api is AccessOleDbAPI access_database_api)
                User_defined_tables = access_database_api.Get_schema_names(OleDbSchemaGuid.Tables, "TABLE_NAME", new object[] { null, null, null, "TABLE" });
            else
                User_defined_tables = Get_column(database_api.Run_query("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = @table_type",
                    new Dictionary<string, object>() { { "table_type", "BASE TABLE" } }), "TABLE_NAME");
        }

        static void Sql_server_get_stored_procedures(DatabaseAPI database_api)
        {
            if (database_api is AccessOleDbAPI access_database_api)
                Stored_procedures = access_database_api.Get_schema_names(OleDbSchemaGuid.Procedures, "PROCEDURE_NAME");
            else
                Stored_procedures = Get_column(database_api.Run_query("SELECT ROUTINE_NAME FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_TYPE = @routine_type",
                    new Dictionary<string, object>() { { "routine_type", "PROCEDURE" } }), "ROUTINE_NAME");
        }

        /// <summary> Forgets the local tables gathered for upload </summary>
        static void Remove_SQLExpress_changed_tables()
        {
            Local_tables_to_upload.Clear();
        }

        /// <summary> The local tables changed while offline, listed in the local Changed_tables table </summary>
        static void Get_local_tables_to_upload(DatabaseAPI local_database_api)
        {
            // Replaces the list with the Table_name column of Changed_tables, dropping whatever
            // was gathered before.
            Local_tables_to_upload = Get_column(local_database_api.Get_table("Changed_tables"), "Table_name");
        }

        static void Run_build_test_stored_procedure(List<Test> tests, int client_id, int project_id)
        {
            foreach (Test test in tests)
            {
                // One stored procedure call per test, each on its own connection, and a failure
                // throws out of the loop after the earlier tests were already sent; Bit_ids goes
                // back as a comma list such as "3,7", and Robot_type comes from the first BIT, or
                // 0 when the test has none.
                Database_api.Run_stored_procedure(BUILD_TEST_STORED_PROCEDURE, new Dictionary<string, object>()
                {
                    { "Test_id", test.Test_id },
                    { "Test_name", test.Test_name },
                    { "Bit_ids", string.Join(",", test.Bits.Select(bit => bit.Bit_id)) },
                    { "Robot_type", test.Bits.Count > 0 ? (int)test.Bits[0].Robot_type : 0 },
                    { "Client_id", client_id },
                    { "Project_id", project_id },
                });
            }
        }
    }
}
