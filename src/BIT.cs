/*
 * Holds one built-in test's identity, robot type, kind, pass result and reported error codes.
 */
using System.Collections.Generic;

using static Server.GlobalVariables;

namespace Server
{
    /// <summary> A built-in test of the robot </summary>
    public class BIT
    {
        public int Bit_id;
        public string Bit_name;
        public RobotType Robot_type;
        public BITType Bit_type = BITType.Normal;
        public byte Test_type;
        public bool Bit_test_pass;
        /// <summary>
        /// Starts as an empty list, so errors can be added without a null check.
        /// </summary>
        public List<int> Bit_errors = new List<int>();
    }
}
