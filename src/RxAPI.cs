using static Server.GlobalVariables;

namespace Server
{
    /// <summary> The RX robot family. One instance is shared through Instance; a direct construction replaces it. </summary>
    public class RxAPI : RobotAPI
    {
        static RxAPI instance;

        public static RxAPI Instance(ConnectionType connection_type, string com_port = null)
        {
            return Shared_instance(ref instance, () => new RxAPI(connection_type, com_port));
        }

        public enum FakeButtonPressType
        {
            button_stop = 0x02,
        }

        public RxAPI(ConnectionType connection_type, string com_port = null)
            : base(connection_type, DeviceType.Robot, RobotType.RX_robot, com_port)
        {
            instance = this;
        }
    }
}
