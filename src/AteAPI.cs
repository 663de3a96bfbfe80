using static Server.GlobalVariables;

namespace Server
{
    /// <summary> The test jig (ATE); it speaks the robot's framed protocol </summary>
    public class AteAPI : RobotAPI
    {
        public AteAPI(ConnectionType connection_type, string com_port = null)
            : base(connection_type, DeviceType.Ate, RobotType.None, com_port)
        {
        }
    }
}
