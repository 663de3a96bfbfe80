/*
 * Holds a reply for a set of EEPROM parameters with their values and strings, plus flags for
 * whether default values were given, whether the request succeeded and whether the robot had
 * disconnected.
 */
using System.Collections.Generic;

using static Server.GlobalVariables;

namespace Server.Events
{
    public class EepromParametersResponseEvent
    {
        public List<APIParametersType> Eeprom_parameters;
        public List<string> Eeprom_strings;
        public bool Default_values;
        public bool Success;
        public bool Robot_disconnected;

        public EepromParametersResponseEvent(List<APIParametersType> eeprom_parameters, List<string> eeprom_strings, bool default_values, bool success, bool robot_disconnected)
        {
            Eeprom_parameters = eeprom_parameters;
            Eeprom_strings = eeprom_strings;
            Default_values = default_values;
            Success = success;
            Robot_disconnected = robot_disconnected;
        }
    }
}
