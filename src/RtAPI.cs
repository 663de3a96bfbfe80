using static Server.GlobalVariables;

namespace Server
{
    /// <summary> The RT robot family. One instance is shared through Instance; a direct construction replaces it. </summary>
    public class RtAPI : RobotAPI
    {
        static RtAPI instance;

        public static RtAPI Instance(ConnectionType connection_type, string com_port = null)
        {
            return Shared_instance(ref instance, () => new RtAPI(connection_type, com_port));
        }

        public enum FakeButtonPressType
        {
            button_stop = 0x02,
        }

        public RtAPI(ConnectionType connection_type, string com_port = null)
            : base(connection_type, DeviceType.Robot, RobotType.RT_robot, com_port)
        {
            instance = this;
        }
    }
}
