using System.Collections.Generic;

namespace Server
{
    /// <summary> A test: the BITs it runs, in order </summary>
    public class Test
    {
        public int Test_id;
        public string Test_name;
        public List<BIT> Bits = new List<BIT>();
    }
}
