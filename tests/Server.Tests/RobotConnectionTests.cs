/*
 * xUnit tests of finding and keeping a robot connection through Manager. They cover searching all
 * ports or one port, dropping a lost robot and finding it again, the connection test and startup
 * requests, a BLE robot, and the port commands with the saved list of last used ports. Connect
 * releases the old link, adds a robot of the family, starts the client and runs a search, then
 * waits until Robot_info shows that family connected. Manager is static, so tests stop the search,
 * close ports or restore settings before they end.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Server.Events;
using Xunit;

using static Server.GlobalVariables;

namespace Server.Tests
{
    public class RobotConnectionTests
    {
        /// <summary> Starts the client and searches until the robot of the stand-in is connected </summary>
        static void Connect(StandIn robot, RobotType family, string port = "Auto")
        {
            // Releasing first lets Add_new_device start from a closed link when a test connects
            // twice.
            Manager.Release_device(DeviceType.Robot, ConnectionType.Serial_port);
            Manager.Add_new_device(DeviceType.Robot, ConnectionType.Serial_port, family);
            Manager.Client_up(ClientType.Production, "tests", "1.2.3", 7);
            StandIn.Published<ConnectedRobotChangeEvent>(() =>
            {
                Manager.Find_robot(true, port);
                Assert.True(StandIn.Wait_until(() => Manager.Robot_info.Robot_type == family && Manager.Robot_info.Is_connected, 15000));
            }, e => e.Robot_type == family);
        }

        [Fact]
        public void Search_finds_the_robot_on_all_ports_and_on_one_port()
        {
            using (StandIn robot = new StandIn("robot --family RX_robot --serial MB-RX-1 --link /dev/ttyUSB3"))
            {
                Connect(robot, RobotType.RX_robot);
                Assert.IsType<RxAPI>(Manager.Robot_api);
                Assert.Equal("/dev/ttyUSB3", Manager.Get_com_setting());
                Assert.Equal("MB-RX-1", Manager.Robot_info.Mainboard_serial_number);
                // a new robot's configuration is read when it connects
                Assert.Equal((long)RobotType.RX_robot, Manager.Get_robot_configuration_result(new TestDeviceType() { Device_type = DeviceType.Robot }, 0));

                Connect(robot, RobotType.RX_robot, "/dev/ttyUSB3");
                // With a named port, the search list holds only that port.
                Assert.Equal(new List<string>() { "/dev/ttyUSB3" }, Manager.Search_robot_com_ports);

                // Stopping the search publishes one change to RobotType.None and turns
                // Search_robot_enable off.
                List<ConnectedRobotChangeEvent> events = StandIn.Published<ConnectedRobotChangeEvent>(() => Manager.Find_robot(false));
                Assert.Equal(RobotType.None, events.Single().Robot_type);
                Assert.False(Manager.Search_robot_enable);
            }
        }

        [Fact]
        public void A_lost_robot_is_dropped_and_found_again()
        {
            StandIn robot = new StandIn("robot --family RX_robot --serial MB-RX-2 --link /dev/ttyUSB4");
            Connect(robot, RobotType.RX_robot);
            // The check period is cut to 200 ms so the loss is noticed quickly. The finally puts
            // back 2000 and stops the search.
            Manager.Robot_Check_connection_time = 200;
            try
            {
                // Disposing the StandIn takes the robot away. Manager must drop it and search
                // again, then find the new StandIn on the same link.
                robot.Dispose();
                Assert.True(StandIn.Wait_until(() => Manager.Robot_info.Robot_type == RobotType.None && Manager.Search_robot_enable, 10000));
                using (robot = new StandIn("robot --family RX_robot --serial MB-RX-2 --link /dev/ttyUSB4"))
                    Assert.True(StandIn.Wait_until(() => Manager.Robot_info.Robot_type == RobotType.RX_robot && !Manager.Search_robot_enable, 15000));
            }
            finally
            {
                Manager.Robot_Check_connection_time = 2000;
                Manager.Find_robot(false);
            }
        }

        [Fact]
        public void Connection_test_and_start_of_robot_communication()
        {
            using (StandIn robot = new StandIn("robot --family RS_robot --serial MB-RS-1 --link /dev/ttyUSB5"))
            {
                // The search is stopped so that only the connection test opens the link.
                Manager.Find_robot(false);
                Manager.Add_new_device(DeviceType.Robot, ConnectionType.Serial_port, RobotType.RS_robot);
                Assert.True(Manager.Robot_connection_test(DeviceType.Robot, "/dev/ttyUSB5"));
                Assert.Equal("MB-RS-1", Manager.Robot_info.Mainboard_serial_number);

                Manager.Start_robot_communication();
                // the user messages request is the last one sent
                Assert.True(StandIn.Wait_until(() => robot.Received((int)RobotAPI.ApiMessageId.Miscellaneous)
                    .Exists(line => line.StartsWith("RX 22 " + (int)RobotAPI.MiscellaneousType.get_user_messages_enable + " "))));
                // Startup sends one telemetry request and an EEPROM get received as "RX 2 40 2".
                Assert.Single(robot.Received((int)RobotAPI.ApiMessageId.Telemetry));
                Assert.Contains("RX 2 40 2 ", robot.Received((int)RobotAPI.ApiMessageId.Eeprom_param_get));
                List<string> miscellaneous = robot.Received((int)RobotAPI.ApiMessageId.Miscellaneous);
                // Each of these miscellaneous requests must appear among the received lines,
                // matched by its request number after the "RX 22" prefix.
                foreach (RobotAPI.MiscellaneousType request in new[] { RobotAPI.MiscellaneousType.check_calibration_state, RobotAPI.MiscellaneousType.enable_keep_alive,
                    RobotAPI.MiscellaneousType.reset_sleep_counter, RobotAPI.MiscellaneousType.get_user_messages_enable })
                    Assert.Contains(miscellaneous, line => line.StartsWith("RX 22 " + (int)request + " "));
                Manager.Release_device(DeviceType.Robot, ConnectionType.Serial_port);
                // Robot_info is reset by hand so later tests do not see this robot as connected.
                Manager.Robot_info.Is_connected = false;
            }
        }

        [Fact]
        public void Ble_robot_connects_through_the_adapter()
        {
            using (StandIn robot = new StandIn("robot --family RX_robot --serial MB-BLE-1 --ble-name mower-7 --ble-port 9150"))
            {
                Manager.Client_up(ClientType.Production, "tests", "1.2.3", 7);
                Manager.Add_new_device(DeviceType.Robot, ConnectionType.Ble, RobotType.RX_robot);
                // For BLE the port argument is the robot's name, mower-7.
                StandIn.Published<ConnectedRobotChangeEvent>(() => Manager.Find_robot(true, "mower-7", ConnectionType.Ble), e => e.Robot_type == RobotType.RX_robot);
                Assert.Equal("MB-BLE-1", Manager.Robot_info.Mainboard_serial_number);
                Assert.True(Manager.Robot_check_connection(true));

                // Pointing the link at another name makes the connection check fail until mower-7
                // is set back.
                Manager.Change_com_port(DeviceType.Robot, "mower-8");
                Assert.False(Manager.Robot_check_connection(true));
                Manager.Change_com_port(DeviceType.Robot, "mower-7");
                Assert.True(Manager.Robot_check_connection(true));
                // Get_all_ports must list the one BLE name found.
                Assert.Equal(new List<string>() { "mower-7" }, StandIn.Published<PortNamesEvent>(() => Manager.Get_all_ports()).Single().Port_names);
                Manager.Find_robot(false);
                Manager.Close_com_port(true);
            }
            // The robot is put back on a serial link so later tests do not inherit BLE.
            Manager.Add_new_device(DeviceType.Robot, ConnectionType.Serial_port, RobotType.RX_robot);
        }

        [Fact]
        public void Port_handling_acts_on_the_robot_link_and_keeps_the_last_ports()
        {
            using (StandIn first = new StandIn("robot --family RX_robot --serial MB-PORT-1 --link /dev/ttyUSB6"))
            using (StandIn second = new StandIn("robot --family RX_robot --serial MB-PORT-2 --link /dev/ttyUSB7"))
            {
                Connect(first, RobotType.RX_robot, "/dev/ttyUSB6");
                Connect(second, RobotType.RX_robot, "/dev/ttyUSB7");
                // The settings are reached through reflection. The two last connections must
                // appear newest first, with no duplicates in the list.
                object settings = Type.GetType("Server.Properties.Settings, Server").GetProperty("Default").GetValue(null);
                StringCollection last_ports = (StringCollection)settings.GetType().GetProperty("Last_used_com_ports").GetValue(settings);
                Assert.Equal(new[] { "/dev/ttyUSB7", "/dev/ttyUSB6" }, last_ports.Cast<string>().Take(2));
                Assert.Equal(last_ports.Count, last_ports.Cast<string>().Distinct().Count());

                // An Auto search puts the last used ports at the front of its list, in the same
                // order.
                StandIn.Published<ConnectedRobotChangeEvent>(() => Manager.Find_robot(true, "Auto"), e => e.Robot_type == RobotType.RX_robot);
                Assert.Equal(new[] { "/dev/ttyUSB7", "/dev/ttyUSB6" }, Manager.Search_robot_com_ports.Take(2));

                // After Close_com_port(true) the check fails, and after Close_com_port(false) it
                // passes again.
                Manager.Close_com_port(true);
                Assert.False(Manager.Robot_check_connection(true));
                Manager.Close_com_port(false);
                Assert.True(Manager.Robot_check_connection(true));

                Manager.Change_com_port(DeviceType.Robot, "/dev/ttyUSB6");
                Assert.Equal("/dev/ttyUSB6", Manager.Get_com_setting());
                Assert.True(Manager.Robot_check_connection(true));

                Manager.Find_robot(false);
                Manager.Close_com_port(true);
                // Set_robot_params switches the API to RsAPI for the RS family and keeps the port.
                Manager.Set_robot_params(RobotType.RS_robot, "/dev/ttyUSB6");
                Assert.IsType<RsAPI>(Manager.Robot_api);
                Assert.Equal("/dev/ttyUSB6", Manager.Get_com_setting());
            }
        }
    }
}
