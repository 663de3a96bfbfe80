/*
 * Reads a multimeter's display over a serial port and keeps the latest reading for each unit. A
 * background thread waits on the event handed to the port, walks the port's ring buffer, and
 * frames a 14-byte packet after each marker byte. Analyze_Incoming_communication_packet turns the
 * segment codes into a number, a unit and a prefix, then stores the value in a slot per Units_Id.
 * The public getters read those slots, and Measurement_clear marks them all unread so fresh
 * readings can be told apart. The readings are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using static Server.GlobalVariables;

namespace Server
{
    public class MultimeterAPI : DeviceTypeAPI
    {
        /// <summary>
        /// Slot numbers into Measurement and Measurement_valid. The arrays are sized Units_Size +
        /// 1, so slots 0 to 8 exist.
        /// </summary>
        enum Units_Id
        {
            None            = 0,
            Ampere          = 1,
            mAmpere         = 2,
            uAmpere         = 3,
            Celsius         = 4,
            Hz              = 5,
            Ohm             = 6,
            Volt            = 7,
            Units_Size      = 8,
        }
        public static List<GlobalVariables.ApiMessageCommandType> ApiMessages;

        public CommunicationType Communication_device;

        /// <summary>
        /// Last decoded value, unit and prefix. Every packet overwrites them, whatever its unit.
        /// </summary>
        static double Measurement_number  = 0;
        static string Measurement_units   = String.Empty;
        static string Measurement_units_resolution = String.Empty;
        /// <summary>
        /// Indexed by Units_Id. The valid flags tell a stored reading apart from the untouched
        /// default of 0.
        /// </summary>
        static double[] Measurement       = new double[(int)Units_Id.Units_Size + 1];
        static bool[]   Measurement_valid = new bool[(int)Units_Id.Units_Size + 1];

        static ConnectionType Multimeter_connection_type;
        public AutoResetEvent Incoming_byte_auto_reset_event;
        Thread incoming_communication_buffer_handler_thread;

        public MultimeterAPI(GlobalVariables.ConnectionType connection_type, string com_port = null) : base(connection_type, DeviceType.Mulitimeter, RobotType.None)
        {
            // Created signalled and then reset at once, so the handler thread blocks until the
            // port signals.
            this.Incoming_byte_auto_reset_event = new AutoResetEvent(true);
            this.Incoming_byte_auto_reset_event.Reset();
            Multimeter_connection_type = connection_type;
            // The port holds the same event that the handler thread waits on.
            this.Communication_device = new ComPort(this.Incoming_byte_auto_reset_event);
            this.Communication_device.Dtr_enable(true);
            if(com_port != null)
            {
                this.Communication_device.Update_port_parameters(com_port, this.Device_type, this.Robot_type);
                // The port is opened only when a name is given. Without one, the thread still
                // starts and simply waits on the event.
                this.Communication_device.Open(5, false);
            }
            if (incoming_communication_buffer_handler_thread != null)
                incoming_communication_buffer_handler_thread.Abort();
            // A background thread, so it does not keep the process alive. It runs the decode loop
            // without end.
            incoming_communication_buffer_handler_thread = new Thread(new ThreadStart(Incoming_communication_handler)) { IsBackground = true, Name = "Multimeter Api Incomming thread" };
            incoming_communication_buffer_handler_thread.Start();

            // Runs after the thread starts. With no port name, it reapplies the meter's parameters
            // to the current port name.
            this.Set_Connection_Type(connection_type, com_port);
        }

        /// <summary>
        /// The meter has no API commands, so the list is empty. It is static and replaced on each
        /// call.
        /// </summary>
        public override List<GlobalVariables.ApiMessageCommandType> Build_api_messages()
        {
            ApiMessages = new List<GlobalVariables.ApiMessageCommandType>();

            return ApiMessages;
        }

        public void Set_Connection_Type(GlobalVariables.ConnectionType connection_type, string com_port = null)
        {
            // The meter's rate stays on its port however the port is chosen later
            this.Communication_device.Update_port_parameters(com_port ?? this.Communication_device.Get_port_name(), this.Device_type, this.Robot_type);
        }

        /// <summary>
        /// State 0 skips bytes until one whose high nibble is 14 (0xE0 to 0xEF), and that marker is
        /// not stored. State 1 stores the next 14 bytes, so the buffer handed to the analyser holds
        /// exactly 14, indexes 0 to 13.
        /// </summary>
        public override void Incoming_communication_handler()
        {
            byte decoder_state = 0;
            Int16 fields = 0;
            bool packet_valid = false;
            List<byte> incomming_communication_buffer = new List<byte>();
            byte incomming_byte = 0;
            int cyclic_index = 0;
            while (true)
            {
                if (Incoming_byte_auto_reset_event != null)
                {
                    // One signal can cover many bytes, so the inner loop drains everything up to
                    // the port's write index.
                    Incoming_byte_auto_reset_event.WaitOne();
                    // Reads the port's ring buffer until it catches up with the write index.
                    while (Communication_device.Receive_buffer_cyclic_index != cyclic_index)
                    {
                        incomming_byte = this.Communication_device.Incomming_buffer[cyclic_index];
                        // Wraps at INCOMMING_BUFFER_SIZE, the same length as the port's ring.
                        cyclic_index = (cyclic_index + 1) % CommunicationType.INCOMMING_BUFFER_SIZE;

                        switch (decoder_state)
                        {
                            case 0:
                                if ((incomming_byte >> 4) == 14)
                                    decoder_state = 1;
                                break;
                            case 1:
                                incomming_communication_buffer.Add(incomming_byte);
                                fields++;
                                if (fields >= 14)
                                {
                                    packet_valid = true;
                                    decoder_state = 0;
                                }
                                break;
                        }
                        if (packet_valid)
                        {
                            packet_valid = false;
                            // When more than 28 bytes are waiting in the port, Discard_in_buffer
                            // runs before this packet is analysed.
                            if (Communication_device.Bytes_to_read() > 28)
                                Communication_device.Discard_in_buffer();
                            Analyze_Incoming_communication_packet(incomming_communication_buffer);
                            // Cleared together with the counter, so the next marker starts a fresh
                            // 14-byte packet.
                            incomming_communication_buffer.Clear();
                            fields = 0;
                        }
                    }
                }
            }
        }
        public static void Analyze_Incoming_communication_packet(List<byte> incomming_communication_buffer)
        {
            List<byte> digits = new List<byte>();
            List<bool> decimal_points = new List<bool>();
            // Each digit's seven-bit segment code spans two bytes. The low three bits of bytes 1,
            // 3, 5 and 7 give bits 4 to 6, and the low nibble of the following byte gives bits 0
            // to 3. Bit 3 of byte 1 is the sign, and bit 3 of bytes 3, 5 and 7 are the decimal
            // points. For example, 0x07 then 0x0F give 0x7F, which Digit_get maps to 8.
            int sign                            =  ((incomming_communication_buffer[1] >> 3) & 0x01);
            int first_digit                     = ((incomming_communication_buffer[2] & 0x0F) | ((incomming_communication_buffer[1] & 0x07) << 4));
            int first_digit_decimal_point       =  ((incomming_communication_buffer[3] >> 3) & 0x01);
            int second_digit                    = ((incomming_communication_buffer[4] & 0x0F) | ((incomming_communication_buffer[3] & 0x07) << 4));
            int second_digit_decimal_point      =  ((incomming_communication_buffer[5] >> 3) & 0x01);
            int third_digit                     = ((incomming_communication_buffer[6] & 0x0F) | ((incomming_communication_buffer[5] & 0x07) << 4));
            int third_digit_decimal_point       =  ((incomming_communication_buffer[7] >> 3) & 0x01);
            int fourth_digit                    = ((incomming_communication_buffer[8] & 0x0F) | ((incomming_communication_buffer[7] & 0x07) << 4));
            // Each selector joins two low nibbles, bytes 9 and 11 high and bytes 10 and 12 low.
            // Selector 1 picks the prefix and selector 2 the unit, and only a single set bit
            // matches a name.
            int units_resolution_selector_1     =  (incomming_communication_buffer[10] & 0x0F) | ((incomming_communication_buffer[ 9] & 0x0F) << 4);
            int units_resolution_selector_2     =  (incomming_communication_buffer[12] & 0x0F) | ((incomming_communication_buffer[11] & 0x0F) << 4);

            digits.AddRange(new byte[] {
                Digit_get((byte)first_digit),
                Digit_get((byte)second_digit),
                Digit_get((byte)third_digit),
                Digit_get((byte)fourth_digit)
            });
            // A display that is not a number, such as an overload, gives no reading
            if (digits.Contains(10))
                return;
            decimal_points.AddRange(new bool[] {
                Convert.ToBoolean(first_digit_decimal_point),
                Convert.ToBoolean(second_digit_decimal_point),
                Convert.ToBoolean(third_digit_decimal_point)
            });
            // The sign and the three decimal points are applied to the four digits here.
            Measurement_number = Display_get_number(digits, Convert.ToBoolean(sign), decimal_points);
            Measurement_units   = Units_get((byte)units_resolution_selector_2);
            Measurement_units_resolution   = Units_resolution_get((byte)units_resolution_selector_1);

            int current_position = 0;
            // The lookup key is prefix plus unit, e.g. "m" + "A" = "mA". Combinations not listed,
            // such as "kOhms" or "H", go to the None slot.
            switch (Measurement_units_resolution + Measurement_units)
            {
                case "A":
                    current_position = (int)Units_Id.Ampere;
                    break;
                case "mA":
                    current_position = (int)Units_Id.mAmpere;
                    break;
                case "uA":
                    current_position = (int)Units_Id.uAmpere;
                    break;
                case "Ohms":
                    current_position = (int)Units_Id.Ohm;
                    break;
                case "C":
                    current_position = (int)Units_Id.Celsius;
                    break;
                case "V":
                    current_position = (int)Units_Id.Volt;
                    break;
                case "Hz":
                    current_position = (int)Units_Id.Hz;
                    break;
                default:
                    current_position = (int)Units_Id.None;
                    break;
            }
            // Only the slot named by the unit changes. The other slots keep their last value and
            // flag, and an unchanged value in a valid slot is not rewritten.
            if ((Measurement_valid[current_position]==false) || (Measurement[current_position] != Measurement_number))
            {
                Measurement[current_position] = Measurement_number;
                Measurement_valid[current_position] = true;
            }
        }
        /// <summary>
        /// Builds the four-digit integer, then divides by 1000, 100 or 10 when point 0, 1 or 2 is
        /// lit, which puts the point after the first, second or third digit. For example, digits 1,
        /// 2, 3, 4 with point 1 lit give 1234 / 100 = 12.34, or -12.34 with the sign set. Each
        /// further lit point divides again.
        /// </summary>
        static double Display_get_number(List<byte> digits, bool sign, List<bool> decimal_points)
        {
            int sign_value              = sign ? -1      : 1;
            double decimal_1_value      = decimal_points[2] ? 10.0   : 1.0;
            double decimal_10_value     = decimal_points[1] ? 100.0  : 1.0;
            double decimal_100_value    = decimal_points[0] ? 1000.0 : 1.0;
            return ((1000 * digits[0] + 100 * digits[1] + 10 * digits[2] + digits[3]) / decimal_1_value / decimal_10_value / decimal_100_value * sign_value);
        }
        /// <summary>
        /// A blank digit reads as 0; a segment code not in the table returns 10, and the display
        /// then gives no reading.
        /// </summary>
        static byte Digit_get(byte bit_code)
        {
            switch (bit_code)
            {
                case (0x00):    return 0;
                case (0x05):    return 1;
                case (0x5B):    return 2;
                case (0x1F):    return 3;
                case (0x27):    return 4;
                case (0x3E):    return 5;
                case (0x7E):    return 6;
                case (0x15):    return 7;
                case (0x7F):    return 8;
                case (0x3F):    return 9;
                case (0x7D):    return 0;
            }
            return 10;
        }
        /// <summary>
        /// Zero or several set bits give an empty string, which leaves only the prefix in the
        /// lookup key.
        /// </summary>
        static string Units_get(byte bit_code)
        {
            switch (bit_code)
            {
                case (0x02): return "Hz";
                case (0x04): return "V";
                case (0x08): return "A";
                case (0x10): return "H";
                case (0x20): return "REL";
                case (0x40): return "Ohms";
                case (0x80): return "F";
            }
            return String.Empty;
        }
        /// <summary>
        /// An unmatched value gives an empty string, so a plain unit such as V or A is looked up by
        /// itself.
        /// </summary>
        static string Units_resolution_get(byte bit_code)
        {
            switch (bit_code)
            {
                case (0x01): return "X";
                case (0x02): return  "M";
                case (0x04): return  "%";
                case (0x08): return  "m";
                case (0x10): return  "d";
                case (0x20): return  "k";
                case (0x40): return  "n";
                case (0x80): return  "u";
            }
            return String.Empty;
        }
        /// <summary>
        /// Returns -1.0 for a slot without a reading since the last clear. The matching
        /// Measurement_valid method tells whether the value is real.
        /// </summary>
        double Measurement_get(Units_Id units_id)
        {
            return (Measurement_valid[(int)units_id]) ? Measurement[(int)units_id] : -1.0;
        }
        /*
		 * Ampere
		 */
        public double Measurement_get_ampere()
        {
            return Measurement_get(Units_Id.Ampere);
        }
        static bool Measurement_valid_get(Units_Id units_id)
        {
            return Measurement_valid[(int)units_id];
        }
        public bool Measurement_valid_ampere()
        {
            return Measurement_valid_get(Units_Id.Ampere);
        }
        /*
		 * Voltage
		 */
        public bool Measurement_valid_voltage()
        {
            return Measurement_valid_get(Units_Id.Volt);
        }
        /// <summary>
        /// Wraps the double result, so it is never null, and an unread voltage comes back as -1.0.
        /// </summary>
        public double? Measurement_get_voltage()
        {
            return Measurement_get(Units_Id.Volt);
        }
        /// <summary>
        /// True when any slot other than the given one holds a reading, the None slot included; the
        /// given slot's own flag is ignored. For Ampere, a stored volt reading makes it true.
        /// </summary>
        bool Measurement_invalid_setup(Units_Id units_id)
        {
            for (int cyclic_index = (Measurement_valid.Count() - 1); cyclic_index >= 0; cyclic_index--)
            {
                if(cyclic_index== (int)units_id)
                    continue;
                if (Measurement_valid[cyclic_index])
                    return true;
            }
            return false;
        }
        public bool Measurement_invalid_setup_ampere()
        {
            return Measurement_invalid_setup(Units_Id.Ampere);
        }
        /// <summary>
        /// Only the flags are cleared. Stored values stay, and the next packet marks its own slot
        /// valid again.
        /// </summary>
        public void Measurement_clear()
        {
            for (int cyclic_index = (Measurement_valid.Count() - 1); cyclic_index >= 0; cyclic_index--)
                Measurement_valid[cyclic_index] = false;
        }
    }
}
