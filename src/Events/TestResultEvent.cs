/*
 * Holds the result of one test run: the test, whether it passed or was canceled, and its error
 * messages.
 */
using System.Collections.Generic;

namespace Server.Events
{
    public class TestResultEvent
    {
        public Test Test;
        public bool Passed;
        public bool Canceled;
        public List<string> Errors;

        public TestResultEvent(Test test, bool passed, bool canceled, List<string> errors)
        {
            Test = test;
            Passed = passed;
            Canceled = canceled;
            Errors = errors;
        }
    }
}
