/*
 * xUnit tests of PriorityAPI reading, parsing, building and writing robot records. They cover the
 * mainboard version update, robot parameters, the stolen flag, detail and part lookups, and
 * refused mainboard replacements. Through_proxy reroutes WebRequest through a loopback listener
 * that either returns a fixed body or is already closed. That lets a test see how a call reacts to
 * a malformed reply or an unreachable server, and the default proxy is restored afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Server.API;
using Xunit;

using Info = Server.API.PriorityAPI.RobotInfoType;

namespace Server.Tests
{
    public class PriorityTests
    {
        static Dictionary<Info, string> Record(string robot)
        {
            // Fetches the raw reply lines for the robot and parses them into fields, so each call
            // sees the record's current state.
            return PriorityAPI.Parse_priority_robot_info(PriorityAPI.Get_all_robot_data_from_priority(robot));
        }

        /// <summary> Runs the call with the HTTP proxy at a local port that answers every request with the body, or at a closed port </summary>
        static T Through_proxy<T>(string body, System.Func<T> call)
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // With a null body the listener stops at once, so the proxy port refuses connections.
            if (body == null)
                listener.Stop();
            else
                new Thread(() =>
                {
                    try
                    {
                        // Serves connections until listener.Stop in the finally makes
                        // AcceptTcpClient throw a SocketException, which ends the thread.
                        while (true)
                            using (TcpClient client = listener.AcceptTcpClient())
                            {
                                NetworkStream stream = client.GetStream();
                                byte[] request = new byte[8192];
                                // Reads one chunk of at most 8192 bytes and ignores its content,
                                // since every reply is the same.
                                stream.Read(request, 0, request.Length);
                                // Content-Length uses the string length, which equals the byte
                                // count here because the bodies are ASCII.
                                byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                                stream.Write(reply, 0, reply.Length);
                            }
                    }
                    catch (SocketException) { }
                }) { IsBackground = true }.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            try
            {
                return call();
            }
            finally
            {
                // Restored even when the call throws, so later tests use the normal proxy.
                WebRequest.DefaultWebProxy = proxy;
                listener.Stop();
            }
        }

        [Fact]
        public void A_parsed_robot_record_is_sent_back_from_the_robot_field_on()
        {
            // A reply in name=value pairs joined by &. When the record is built again, the
            // ErrorNumber, ErrorMsg and Ack fields are left out, and only the fields from Robot on
            // remain.
            List<string> reply = "ErrorNumber=0&ErrorMsg=&Ack=1&Robot=R1&PRD=x".Split('&').ToList();
            Dictionary<Info, string> record = PriorityAPI.Parse_priority_robot_info(reply);
            Assert.Equal("R1", record[Info.Robot]);
            Assert.Equal("Robot=R1&PRD=x", PriorityAPI.Build_priority_message_to_send(record));
        }

        [Fact]
        public void Mainboard_version_is_written_only_when_it_changes()
        {
            Manager.App_version = "9.9.9";
            // One above the stored version, so the first update is a real change and must be
            // written.
            int version = int.Parse(Record("R1001")[Info.MainboardVersion]) + 1;
            Assert.Equal(string.Empty, PriorityAPI.Update_priority_mainboard_version("R1001", 3, "MB1001", version));
            Dictionary<Info, string> record = Record("R1001");
            Assert.Equal(version.ToString(), record[Info.MainboardVersion]);
            // The write also stores App_version in Spare4 and the text Update_Software_Version in
            // Spare5.
            Assert.Equal("9.9.9", record[Info.Spare4]);
            Assert.Equal("Update_Software_Version", record[Info.Spare5]);

            // Spare5 is overwritten by hand. Writing the same version again must leave it
            // untouched, which shows that no write happened.
            PriorityAPI.Set_robot_info_details("R1001", new Dictionary<Info, string>() { { Info.Spare5, "kept" } });
            Assert.Equal(string.Empty, PriorityAPI.Update_priority_mainboard_version("R1001", 3, "MB1001", version));
            Assert.Equal("kept", Record("R1001")[Info.Spare5]);
            // A zero version is refused with this message instead of being written.
            Assert.Equal("Zero Mainboard Version", PriorityAPI.Update_priority_mainboard_version("R1001", 3, "MB1001", 0));

            // With the proxy port closed, the update reports that it cannot update the version.
            Assert.StartsWith("The RoboTools is unable to update the mainboard version", Through_proxy(null, () => PriorityAPI.Update_priority_mainboard_version("R1001", 3, "MB1001", version)));
            // A reply of &-separated values without field names is reported as no connection to
            // priority.
            Assert.Equal("there is no connection to priority", Through_proxy("ftp://files&12&0&3&" + version, () => PriorityAPI.Update_priority_mainboard_version("R1001", 3, "MB1001", version)));
        }

        [Fact]
        public void Robot_parameters_flags_details_and_parts_are_read_and_set()
        {
            // Loads the fields into the static Priority_robot_params that the asserts below read.
            PriorityAPI.Get_robot_parameters_from_priority("R1002", 3);
            Assert.Equal(5, PriorityAPI.Priority_robot_params.mainboard_version);
            Assert.Equal(12, PriorityAPI.Priority_robot_params.software_verion);
            Assert.Equal(3, PriorityAPI.Priority_robot_params.software_test_verion);
            Assert.True(PriorityAPI.Priority_robot_params.rs_2013_adaptor);
            Assert.Contains("Stolen=1", PriorityAPI.Check_stolen_robot_flag("R1002"));
            Assert.Contains("Stolen=0", PriorityAPI.Check_stolen_robot_flag("R1003"));

            // Setting one detail must leave the others, such as the mainboard serial number, as
            // they were.
            PriorityAPI.Set_robot_info_details("R1003", new Dictionary<Info, string>() { { Info.DSMACAddress, "AA-BB" } });
            Dictionary<Info, string> details = PriorityAPI.Get_robot_info_details("R1003");
            Assert.Equal("AA-BB", details[Info.DSMACAddress]);
            Assert.Equal("MB1003", details[Info.MainboardSN]);
            Assert.Equal("Garden 2", PriorityAPI.Get_part_info("R1001")[PriorityAPI.PartInfoType.Model_name]);
        }

        [Theory]
        [InlineData("R1002", "software model zero was received")]
        [InlineData("R1003", "unrecognized software model")]
        [InlineData("R9999", "error was received")]
        public void Mainboard_replacement_of_a_bad_record_is_refused_without_a_write(string robot, string message)
        {
            List<string> robot_models = GlobalVariables.Robot_models_table;
            // Only three model names are known during the call, and the saved table is restored in
            // the finally.
            GlobalVariables.Robot_models_table = new List<string>() { "None", "Garden 1", "Garden 2" };
            string result;
            try
            {
                result = PriorityAPI.Update_priority_parameters(robot, 3, 6, "MB-NEW", PriorityAPI.PriorityUpadateParamsProcedure.Mainboard_replacement);
            }
            finally
            {
                GlobalVariables.Robot_models_table = robot_models;
            }
            Assert.StartsWith("Replacement procedure was: Unsuccessful", result);
            Assert.Contains(message, result);
            // The serial counts as null when the record has no MainboardSN, as for an unknown
            // robot, so the assert still shows MB-NEW was not written.
            Assert.NotEqual("MB-NEW", PriorityAPI.Get_robot_info_details(robot).TryGetValue(Info.MainboardSN, out string serial) ? serial : null);
        }
    }
}
