/*
 * Holds a snapshot of the server state for clients: the test list, the software version table, a
 * summary, and the network and offline flags. Priority_connection, Project_id and Message are left
 * null when the caller omits them.
 */
using System.Collections.Generic;
using System.Data;

namespace Server.Events
{
    public class ServerPropertiesEvent
    {
        public List<Test> Test_list;
        public DataTable Software_version_table;
        public string Summary;
        public bool Network_connection;
        public bool Work_offline;
        public bool? Priority_connection;
        public int? Project_id;
        public string Message;

        public ServerPropertiesEvent(List<Test> test_list, DataTable software_version_table, string summary, bool network_connection, bool work_offline,
            bool? priority_connection = null, int? project_id = null, string message = null)
        {
            Test_list = test_list;
            Software_version_table = software_version_table;
            Summary = summary;
            Network_connection = network_connection;
            Work_offline = work_offline;
            Priority_connection = priority_connection;
            Project_id = project_id;
            Message = message;
        }
    }
}
