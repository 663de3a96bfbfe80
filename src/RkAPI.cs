using static Server.GlobalVariables;

namespace Server
{
    /// <summary> The RK robot family. One instance is shared through Instance; a direct construction replaces it. </summary>
    public class RkAPI : RobotAPI
    {
        static RkAPI instance;

        public static RkAPI Instance(ConnectionType connection_type, string com_port = null)
        {
            return Shared_instance(ref instance, () => new RkAPI(connection_type, com_port));
        }

        public enum FakeButtonPressType
        {
            button_stop = 0x02,
        }

        public RkAPI(ConnectionType connection_type, string com_port = null)
            : base(connection_type, DeviceType.Robot, RobotType.RK_robot, com_port)
        {
            instance = this;
        }
    }
}
