/*
 * Base for a device's API. It records how the device is reached and what kind of device it is,
 * requires a list of the API messages the device supports, and offers an incoming-communication
 * handler that does nothing unless overridden.
 */
using System.Collections.Generic;

using static Server.GlobalVariables;

namespace Server
{
    public abstract class DeviceTypeAPI
    {
        public ConnectionType Connection_type;
        public DeviceType Device_type;
        public RobotType Robot_type;

        protected DeviceTypeAPI(ConnectionType connection_type, DeviceType device_type, RobotType robot_type)
        {
            Connection_type = connection_type;
            Device_type = device_type;
            Robot_type = robot_type;
        }

        public abstract List<ApiMessageCommandType> Build_api_messages();

        public virtual void Incoming_communication_handler()
        {
        }
    }
}
