/*
 * Published when the connected robot changes, holding the robot's type and how it is connected.
 */
using static Server.GlobalVariables;

namespace Server.Events
{
    public class ConnectedRobotChangeEvent
    {
        public RobotType Robot_type;
        public ConnectionType Connection_type;

        public ConnectedRobotChangeEvent(RobotType robot_type, ConnectionType connection_type)
        {
            Robot_type = robot_type;
            Connection_type = connection_type;
        }
    }
}
