/*
 * Holds the outcome of one production procedure: its id, whether it passed and its results as long
 * integers.
 */
using System.Collections.Generic;

namespace Server.Events
{
    public class ProductionProcedureTestEvent
    {
        public int Procedure_id;
        public bool Passed;
        public List<long> Results;

        public ProductionProcedureTestEvent(int procedure_id, bool passed, List<long> results)
        {
            Procedure_id = procedure_id;
            Passed = passed;
            Results = results;
        }
    }
}
