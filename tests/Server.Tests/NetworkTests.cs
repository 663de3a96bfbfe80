/*
 * xUnit tests of Manager.Check_network_connection, which tries the HTTP, FTP and SQL server lists,
 * reports through a ServerPropertiesEvent, and loads the test, BIT, robot model, stored procedure
 * and table data. The tests also cover falling back past an unreachable first server and storing a
 * test through Insert_new_test. The server lists are static Manager state, so the test that
 * changes them restores the saved lists in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using Server.Events;
using Xunit;

namespace Server.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void Network_check_with_every_server_up_loads_the_tables()
        {
            bool connected = false;
            // Published collects the ServerPropertiesEvents raised during the call. The last one
            // is the final status, and its Message explains a failed connection in the assert
            // below.
            ServerPropertiesEvent properties = StandIn.Published<ServerPropertiesEvent>(() => connected = Manager.Check_network_connection()).Last();
            Assert.True(connected, properties?.Message);
            // Test 100 must come back with its BITs in the order 1, then 2.
            Assert.Contains(Manager.Test_list, t => t.Test_id == 100 && t.Bits.Select(b => b.Bit_id).SequenceEqual(new[] { 1, 2 }));
            Assert.Contains(Manager.BIT_table, b => b.Bit_id == 3 && b.Robot_type == GlobalVariables.RobotType.RX_robot && b.Test_type == 2);
            Assert.Equal("Garden 2", GlobalVariables.Robot_models_table[2]);
            Assert.Contains("Build_test", Manager.Stored_procedures);
            Assert.Contains("Tests", Manager.User_defined_tables);
            Assert.Contains("SQL server connection test success.", properties.Message);
            Assert.Contains("Priority connection test success.", properties.Message);
        }
        [Fact]
        public void A_later_server_is_chosen_when_the_first_is_down_and_sql_down_fails()
        {
            List<GlobalVariables.HttpParamType> http = Manager.Http_server_dns_list;
            List<GlobalVariables.FtpParamType> ftp = Manager.Ftp_server_dns_list;
            List<GlobalVariables.SqlParamType> sql = Manager.Sql_server_dns_list;
            try
            {
                // Entries at loopback port 1 are put ahead of the saved lists. The asserts then
                // show that the saved first entries become the folder paths when the added ones do
                // not answer.
                Manager.Http_server_dns_list = new[] { new GlobalVariables.HttpParamType() { Dns_path = "http://127.0.0.1:1/" } }.Concat(http).ToList();
                Manager.Ftp_server_dns_list = new[] { new GlobalVariables.FtpParamType() { Dns_path = "ftp://127.0.0.1:1/" } }.Concat(ftp).ToList();
                Assert.True(Manager.Check_network_connection());
                Assert.Equal(http[0].Dns_path, Manager.Http_server_folder_path);
                Assert.Equal(ftp[0].Dns_path, Manager.Ftp_server_folder_path);

                // The only SQL entry is loopback with Port ",1", matching the server,port form of
                // a SQL Server data source, so both the remote and the local SQL tests fail.
                Manager.Sql_server_dns_list = new List<GlobalVariables.SqlParamType>() { new GlobalVariables.SqlParamType() { Dns_path = "127.0.0.1", Port = ",1" } };
                ServerPropertiesEvent properties = StandIn.Published<ServerPropertiesEvent>(() => Assert.False(Manager.Check_network_connection())).Last();
                Assert.Contains("SQL server connection test fail.", properties.Message);
                Assert.Contains("Local SQL connection test fail.", properties.Message);
                // A failing SQL check must not switch Manager into offline work.
                Assert.False(Manager.Work_offline);
            }
            finally
            {
                Manager.Http_server_dns_list = http;
                Manager.Ftp_server_dns_list = ftp;
                Manager.Sql_server_dns_list = sql;
            }
        }

        [Fact]
        public void A_new_test_is_stored_through_the_stored_procedure()
        {
            Assert.True(Manager.Check_network_connection());
            // The apostrophes in the name check that quoted text is stored and read back unchanged
            // through the stored procedure.
            Test test = new Test() { Test_id = 200, Test_name = "O'Brien's test" };
            test.Bits.AddRange(Manager.BIT_table.FindAll(b => b.Robot_type == GlobalVariables.RobotType.RX_robot && b.Bit_id < 3));
            Manager.Insert_new_test(new List<Test>() { test }, 4, 9);
            // The second check reloads Test_list from the server, so the new test is seen only if
            // it was actually stored.
            Assert.True(Manager.Check_network_connection());
            Assert.Contains(Manager.Test_list, t => t.Test_id == 200 && t.Test_name == "O'Brien's test" && t.Bits.Select(b => b.Bit_id).SequenceEqual(new[] { 1, 2 }));
        }
    }
}
