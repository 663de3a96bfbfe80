/*
 * xUnit tests of robot commands sent through Manager to a StandIn robot. They cover EEPROM values
 * and strings, factory defaults, telemetry, A2d and miscellaneous results, and the stop button
 * each robot family gets on cancel. Start_robot stops any search and releases the old link before
 * it creates the StandIn and adds a robot of the named family on that link, so each test begins
 * with one robot on the chosen port.
 */
using System.Collections.Generic;
using System.Linq;
using Server.Events;
using Xunit;

using static Server.GlobalVariables;

namespace Server.Tests
{
    public class RobotCommandTests
    {
        static readonly TestDeviceType robot = new TestDeviceType() { Device_type = DeviceType.Robot };

        public static StandIn Start_robot(string family, string link)
        {
            Manager.Find_robot(false);
            Manager.Release_device(DeviceType.Robot, ConnectionType.Serial_port);
            StandIn stand_in = new StandIn("robot --family " + family + " --link " + link);
            // The family string must be a RobotType name, since Enum.Parse throws otherwise.
            Manager.Add_new_device(DeviceType.Robot, ConnectionType.Serial_port, (RobotType)System.Enum.Parse(typeof(RobotType), family), link);
            return stand_in;
        }

        [Fact]
        public void Eeprom_values_and_strings_are_set_read_back_and_defaulted()
        {
            using (StandIn stand_in = Start_robot("RX_robot", "/dev/ttyUSB8"))
            {
                // The set value 0x55 differs from the default 0x0F, so the later factory default
                // step can show the value changing.
                Assert.True(Manager.Eeprom_param_set(robot, 41, 0x55, true));
                Assert.True(Manager.Eeprom_param_get(robot, 41, false, 1000));
                Assert.Equal(0x55, Manager.Get_eeprom_param_result(robot, 41));
                // the defaults of parameter 41 on: a ushort parameter id, then a uint count
                Assert.True(Manager.Device_send_api_message(robot, Manager.Get_api_message_id("Eeprom_param_get_default"), new List<byte>() { 41, 0, 1, 0, 0, 0 }));
                // The default is kept apart from the current value, which stays 0x55 as the next
                // assert shows.
                Assert.Equal(0x0F, Manager.Get_default_eeprom_param_result(robot, 41));
                // Start_robot_communication must publish exactly one EepromParameterResponseEvent,
                // carrying the current value rather than the default.
                Assert.Equal(0x55, StandIn.Published<EepromParameterResponseEvent>(Manager.Start_robot_communication).Single().Parameter_value);

                Assert.True(Manager.Eeprom_string_set(robot, 2, "2.5.1"));
                Assert.Equal("2.5.1", Manager.Eeprom_string_get(robot, 2));

                // After the full factory default, the parameter and the string read back as 0x0F
                // and 1.0.0.
                Assert.True(Manager.Factory_defualt(robot, (int)RobotAPI.FactoryDefaultType.All, true));
                Assert.True(Manager.Eeprom_param_get(robot, 41, false, 1000));
                Assert.Equal(0x0F, Manager.Get_eeprom_param_result(robot, 41));
                Assert.Equal("1.0.0", Manager.Eeprom_string_get(robot, 2));

                // a reply for another index does not end the wait
                stand_in.Send("answer 40");
                // The StandIn is told to answer for index 40, so the 500 ms wait for 41 runs out
                // and the get reports false.
                Assert.False(Manager.Eeprom_param_get(robot, 41, false, 500));
            }
        }

        [Fact]
        public void Telemetry_configuration_a2d_and_miscellaneous_results()
        {
            using (StandIn stand_in = Start_robot("RX_robot", "/dev/ttyUSB8"))
            {
                // Values 7, 8 and 9 are queued, so telemetry result index 1 is 8.
                stand_in.Send("telemetry 7 8 9");
                Assert.True(Manager.Telemetry_send(robot, false, 1000));
                Assert.Equal(8, Manager.Get_telemetry_result(robot, 1));
                Assert.True(Manager.Device_send_api_message(robot, Manager.Get_api_message_id("A2d"), new List<byte>()));
                // An A2d request with no data still fills the results, giving 1023 at index 1.
                Assert.Equal(1023, Manager.Get_A2d_result(robot, 1));

                stand_in.Send("notify 5");
                Assert.True(Manager.Miscellaneous_send(robot, (int)RobotAPI.MiscellaneousType.get_notifications, null, true));
                Assert.Equal(5, Manager.Get_miscellaneous_result(robot, 0));
                // Only one notification value was sent, so index 1 returns -1.
                Assert.Equal(-1, Manager.Get_miscellaneous_result(robot, 1));
            }
            // With the StandIn disposed no robot answers, so commands fail within their timeouts.
            // After the release the get and the button press fail as well.
            Assert.False(Manager.Eeprom_param_set(robot, 41, 1, true));
            Assert.False(Manager.Telemetry_send(robot, false, 300));
            Manager.Release_device(DeviceType.Robot, ConnectionType.Serial_port);
            Assert.False(Manager.Eeprom_param_get(robot, 41, false, 300));
            Assert.False(Manager.Robot_fake_button_press(1));
        }

        [Theory]
        [InlineData("RC_robot", "17 5 ")]
        [InlineData("RS_robot", "17 3 ")]
        [InlineData("RX_robot", "17 2 ")]
        [InlineData("RK_robot", "17 2 ")]
        public void Cancel_sends_the_family_stop_button(string family, string button)
        {
            using (StandIn stand_in = Start_robot(family, "/dev/ttyUSB8"))
            {
                // Cancel must send exactly one message 17 beginning with the family's button
                // fields. Only the RX family also sends message 18.
                Manager.Cancel_diagnostic_process();
                Assert.True(StandIn.Wait_until(() => stand_in.Received(17).Count == 1));
                Assert.StartsWith("RX " + button, stand_in.Received(17)[0]);
                if (family == "RX_robot")
                    Assert.True(StandIn.Wait_until(() => stand_in.Received(18).Count == 1));
                else
                    Assert.Empty(stand_in.Received(18));
            }
        }
    }
}
