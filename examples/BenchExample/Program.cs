/*
 * Runs a bench check through the server library. It starts the server as a production client,
 * opens the docking station and the multimeter on the serial ports given on the command line, and
 * prints their replies. It then waits for a robot and prints one telemetry value. Each device is
 * tried in turn, and a device that does not answer is reported without stopping the later steps.
 */
using System;
using System.Threading;
using Server;
using Server.Events;

using static Server.GlobalVariables;

namespace BenchExample
{
    /// <summary>
    /// A client's part: connects the docking station and the multimeter on the ports given, lets
    /// the server search for the robot, and prints what each device answers.
    /// Usage: BenchExample.exe STATION_PORT MULTIMETER_PORT
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // Starts unsignalled; the handler below sets it once a robot type other than None is
            // reported, and the last step waits on it.
            ManualResetEvent robot_found = new ManualResetEvent(false);
            // Subscribed before the server is started and the robot search begun, so a robot
            // change published during those calls still reaches this handler.
            Manager.Server_event += e =>
            {
                if (e is ConnectedRobotChangeEvent change && change.Robot_type != RobotType.None)
                {
                    Console.WriteLine("robot: " + change.Robot_type + ", mainboard serial " + Manager.Robot_info.Mainboard_serial_number);
                    robot_found.Set();
                }
            };
            Manager.Client_up(ClientType.Production, "BenchExample", "1.0.0", 1);

            Manager.Add_new_device(DeviceType.Docking_station, ConnectionType.Serial_port, RobotType.None, args[0]);
            if (Manager.Docking_station_api.Get_docking_station_parameters())
                foreach (DockingStationAPI.DockingStationParameters parameter in Enum.GetValues(typeof(DockingStationAPI.DockingStationParameters)))
                    Console.WriteLine("docking station " + parameter + ": " + Manager.Docking_station_api.Response_info[(int)DockingStationAPI.ApiMessageId.Miscellaneous].api_parameters[(int)parameter].parameter);
            else
                Console.WriteLine("docking station did not answer on " + args[0]);

            Manager.Add_new_device(DeviceType.Mulitimeter, ConnectionType.Serial_port, RobotType.None, args[1]);
            // Polls at most 20 times, 100 ms apart, so the multimeter gets about 2 s to produce a
            // valid reading before it is reported as silent.
            for (int i = 0; i < 20 && !Manager.Multimeter_api.Measurement_valid_ampere(); i++)
                Thread.Sleep(100);
            if (Manager.Multimeter_api.Measurement_valid_ampere())
                Console.WriteLine("multimeter: " + Manager.Multimeter_api.Measurement_get_ampere() + " A");
            else
                Console.WriteLine("multimeter did not answer on " + args[1]);

            Manager.Find_robot(true, "Auto");
            TestDeviceType robot = new TestDeviceType() { Device_type = DeviceType.Robot };
            // WaitOne allows 15 s for a robot; telemetry is requested only when it returns true,
            // with a LONG_TIME_FOR_ROBOT_RESPONSE (1000 ms) timeout.
            if (robot_found.WaitOne(15000) && Manager.Telemetry_send(robot, false, LONG_TIME_FOR_ROBOT_RESPONSE))
                Console.WriteLine("robot telemetry 0: " + Manager.Get_telemetry_result(robot, 0));
            else
                Console.WriteLine("robot did not answer");
        }
    }
}
