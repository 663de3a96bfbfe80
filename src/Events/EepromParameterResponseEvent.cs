/*
 * Holds the id, value and name of one EEPROM parameter as a reply.
 */
namespace Server.Events
{
    public class EepromParameterResponseEvent
    {
        public short Parameter_id;
        public int Parameter_value;
        public string Parameter_name;

        public EepromParameterResponseEvent(short parameter_id, int parameter_value, string parameter_name)
        {
            Parameter_id = parameter_id;
            Parameter_value = parameter_value;
            Parameter_name = parameter_name;
        }
    }
}
