/*
 * Holds the shared state of built-in tests and production procedures: the test list, the BIT
 * results, the collected error messages and bit numbers, and volatile wait flags that are read
 * across threads.
 */
using System.Collections.Generic;

namespace Server
{
    public static partial class Manager
    {
        public static List<Test> Test_list = new List<Test>();
        public static List<BIT> BIT_table = new List<BIT>();
        public static bool Is_bit_test = false;
        public static volatile bool Wait_for_bit_result = false;
        public static volatile bool Wait_for_production_procedure_result = false;
        public static List<string> Bit_errors_messages = new List<string>();
        public static List<int> Bit_test_errors_bit = new List<int>();
    }
}
