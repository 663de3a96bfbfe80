/*
 * xUnit tests that drive Manager's docking station, multimeter and ATE links against StandIn
 * objects on serial ports. They check that replies are decoded into the values each StandIn was
 * told to report, and that released links stop answering. Manager and its device APIs are static
 * shared state, so each test adds its device, uses it and releases it again.
 */
using System.Collections.Generic;
using System.Threading;
using Server.Events;
using Xunit;

using static Server.GlobalVariables;

namespace Server.Tests
{
    public class DeviceLinkTests
    {
        static readonly TestDeviceType ate = new TestDeviceType() { Device_type = DeviceType.Ate };

        /// <summary>
        /// Reads a decoded value from the Miscellaneous slot of Response_info, indexed by the
        /// parameter's enum value. It holds whatever the last Get_docking_station_parameters reply
        /// stored.
        /// </summary>
        static long Station_value(DockingStationAPI.DockingStationParameters parameter)
        {
            return Manager.Docking_station_api.Response_info[(int)DockingStationAPI.ApiMessageId.Miscellaneous].api_parameters[(int)parameter].parameter;
        }

        [Fact]
        public void Docking_station_reports_its_parameters_and_keeps_the_signal_type()
        {
            using (StandIn station = new StandIn("station"))
            {
                Manager.Add_new_device(DeviceType.Docking_station, ConnectionType.Serial_port, RobotType.None, station.Port);
                Assert.True(Manager.Docking_station_api.Get_docking_station_parameters());
                Assert.Equal(0x0203, Station_value(DockingStationAPI.DockingStationParameters.software_version_release_id));
                Assert.Equal(350, Station_value(DockingStationAPI.DockingStationParameters.garden_length));
                Assert.Equal(8, Station_value(DockingStationAPI.DockingStationParameters.frequency_peak));

                // The new signal type is only visible after a fresh parameter read, which is why
                // the parameters are fetched again.
                Assert.True(Manager.Docking_station_api.Set_signal_type(DockingStationAPI.WireSignalType.B));
                Assert.True(Manager.Docking_station_api.Get_docking_station_parameters());
                Assert.Equal((long)DockingStationAPI.WireSignalType.B, Station_value(DockingStationAPI.DockingStationParameters.monitor_get_signal_type));
            }
            // Once the using block has disposed the StandIn the read fails. The device is then
            // released so later tests start without it.
            Assert.False(Manager.Docking_station_api.Get_docking_station_parameters());
            Manager.Release_device(DeviceType.Docking_station, ConnectionType.Serial_port);
        }

        [Fact]
        public void Multimeter_decodes_the_streamed_display()
        {
            // Two meters showing different displays let the test see that readings always come
            // from the port currently chosen.
            using (StandIn meter = new StandIn("multimeter --show \"1.234 A\""))
            using (StandIn other_meter = new StandIn("multimeter --show \"-12.34 V\""))
            {
                // the port chosen later, as from the UI's drop-down, runs at the meter's rate too
                Manager.Add_new_device(DeviceType.Mulitimeter, ConnectionType.Serial_port, RobotType.None);
                MultimeterAPI multimeter = Manager.Multimeter_api;
                // Cleared before any port is chosen, so the first valid reading must come from the
                // meter's stream.
                multimeter.Measurement_clear();
                Manager.Change_com_port(DeviceType.Mulitimeter, meter.Port);
                Assert.True(StandIn.Wait_until(() => multimeter.Measurement_valid_ampere()));
                Assert.Equal(1.234, multimeter.Measurement_get_ampere(), 3);
                Assert.False(multimeter.Measurement_invalid_setup_ampere());

                Manager.Change_com_port(DeviceType.Mulitimeter, other_meter.Port);
                Assert.True(StandIn.Wait_until(() => multimeter.Measurement_valid_voltage()));
                Assert.Equal(-12.34, multimeter.Measurement_get_voltage().Value, 3);
                // The volt display sets Measurement_invalid_setup_ampere, so the ampere value is
                // flagged while the meter shows volts.
                Assert.True(multimeter.Measurement_invalid_setup_ampere());

                // a blank leading digit adds nothing, and a display that is no number (an overload) gives no reading
                meter.Send("show 2.5 A");
                Manager.Change_com_port(DeviceType.Mulitimeter, meter.Port);
                // Waiting for the value to differ from 1.234 shows that the new display, not the
                // one read before the switch, has been decoded.
                Assert.True(StandIn.Wait_until(() => multimeter.Measurement_get_ampere() != 1.234));
                Assert.Equal(2.5, multimeter.Measurement_get_ampere(), 3);
                meter.Send("show 0L A");
                // With a 1000 ms limit Wait_until returns false, which shows the reading kept 2.5
                // instead of taking a value from the 0L display.
                Assert.False(StandIn.Wait_until(() => multimeter.Measurement_get_ampere() != 2.5, 1000));

                // With the port closed no new frames arrive, so after the clear both validity
                // checks stay false.
                multimeter.Communication_device.Close();
                multimeter.Measurement_clear();
                Assert.False(multimeter.Measurement_valid_ampere());
                Assert.False(multimeter.Measurement_valid_voltage());
            }
        }

        [Fact]
        public void Ate_acknowledges_miscellaneous_and_returns_parameters()
        {
            using (StandIn jig = new StandIn("ate"))
            {
                Manager.Add_new_device(DeviceType.Ate, ConnectionType.Serial_port, RobotType.None, jig.Port);
                Assert.True(Manager.Miscellaneous_send(ate, 7, new List<byte>() { 1 }, true));
                // the factory default goes to the device named, not to the robot
                Assert.True(Manager.Factory_defualt(ate, (int)RobotAPI.FactoryDefaultType.Eeprom_parameters));
                // Exactly one line received under the Factory_default message id shows that the
                // command reached the ATE link once.
                Assert.True(StandIn.Wait_until(() => jig.Received(Manager.Get_api_message_id("Factory_default")).Count == 1));

                // The readings are queued before the A2d request, so result index 1 reads the
                // second value, 22.
                jig.Send("readings 11 22 33");
                int a2d = Manager.Get_api_message_id("A2d");
                Assert.True(Manager.Device_send_api_message(ate, a2d, new List<byte>() { 1, 2 }));
                Assert.Equal(22, Manager.Get_A2d_result(ate, 1));
                Assert.True(StandIn.Wait_until(() => jig.Received(a2d).Count > 0));
                // The fifth space-separated field of the received line carries the payload, so the
                // data bytes 1 and 2 appear as 0102.
                Assert.Equal("0102", jig.Received(a2d)[0].Split(' ')[4]);

                Manager.Release_device(DeviceType.Ate, ConnectionType.Serial_port);
                // Releasing closes the port, and sends then fail until Device_open_port opens it
                // again for the listed devices.
                Assert.False(Manager.Ate_api.Communication_device.Is_open());
                Assert.False(Manager.Miscellaneous_send(ate, 7, null, true));
                Assert.True(Manager.Device_open_port(new List<TestDeviceType>() { ate }));
                Assert.True(Manager.Miscellaneous_send(ate, 7, null, true));

                // Get_all_ports must publish exactly one PortNamesEvent for the ATE.
                Assert.Single(StandIn.Published<PortNamesEvent>(() => Manager.Get_all_ports(DeviceType.Ate)));
                Manager.Release_device(DeviceType.Ate, ConnectionType.Serial_port);
            }
        }
    }
}
