using static Server.GlobalVariables;

namespace Server
{
    /// <summary> The RS robot family. One instance is shared through Instance; a direct construction replaces it. </summary>
    public class RsAPI : RobotAPI
    {
        static RsAPI instance;

        public static RsAPI Instance(ConnectionType connection_type, string com_port = null)
        {
            return Shared_instance(ref instance, () => new RsAPI(connection_type, com_port));
        }

        public enum MenuButtonsIndex
        {
            button_cancel = 0x03,
        }

        public RsAPI(ConnectionType connection_type, string com_port = null)
            : base(connection_type, DeviceType.Robot, RobotType.RS_robot, com_port)
        {
            instance = this;
        }
    }
}
