using System.Collections.Generic;

namespace Server.Events
{
    /// <summary> The serial port names found on this computer </summary>
    public class PortNamesEvent
    {
        public List<string> Port_names;

        public PortNamesEvent(List<string> port_names)
        {
            Port_names = port_names;
        }
    }
}
