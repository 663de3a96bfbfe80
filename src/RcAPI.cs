using static Server.GlobalVariables;

namespace Server
{
    /// <summary> The RC robot family. One instance is shared through Instance; a direct construction replaces it. </summary>
    public class RcAPI : RobotAPI
    {
        static RcAPI instance;

        public static RcAPI Instance(ConnectionType connection_type, string com_port = null)
        {
            return Shared_instance(ref instance, () => new RcAPI(connection_type, com_port));
        }

        public enum FakeButtonPressType
        {
            button_stop_cancel = 0x05,
        }

        public RcAPI(ConnectionType connection_type, string com_port = null)
            : base(connection_type, DeviceType.Robot, RobotType.RC_robot, com_port)
        {
            instance = this;
        }
    }
}
