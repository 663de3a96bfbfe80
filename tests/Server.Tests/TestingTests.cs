using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Server.Events;
using Xunit;

using static Server.GlobalVariables;

namespace Server.Tests
{
    public class TestingTests
    {
        /// <summary>
        /// Every bit gets RX_robot and test type 1, so a Test varies only by its id and its bit
        /// ids.
        /// </summary>
        static Test Test_of(int test_id, params int[] bit_ids)
        {
            Test test = new Test() { Test_id = test_id, Test_name = "test " + test_id };
            foreach (int bit_id in bit_ids)
                test.Bits.Add(new BIT() { Bit_id = bit_id, Robot_type = RobotType.RX_robot, Test_type = 1 });
            return test;
        }

        /// <summary> Runs the test and returns its published result; during sets what happens while it runs </summary>
        static TestResultEvent Run(Test test, System.Action<object> on_event = null, CancellationToken token = default(CancellationToken))
        {
            TestResultEvent result = null;
            // Keeps the last TestResultEvent published; if none comes, Run returns null and the
            // caller's first use of result throws.
            System.Action<object> listener = e => { if (e is TestResultEvent r) result = r; on_event?.Invoke(e); };
            Manager.Server_event += listener;
            try
            {
                // Start_test returns a task; the assertion fails if it has not finished within 15
                // s, and finally still detaches the listener.
                Assert.True(Manager.Start_test(test, token).Wait(15000));
            }
            finally
            {
                Manager.Server_event -= listener;
            }
            return result;
        }

        [Fact]
        public void A_test_passes_only_when_every_bit_passes()
        {
            using (StandIn robot = RobotCommandTests.Start_robot("RX_robot", "/dev/ttyUSB9"))
            {
                // After this command the assertions expect BIT 1 to pass and BIT 2 to fail with
                // errors 4 and 5, so the whole test fails.
                robot.Send("fail 2 4 5");
                List<BIT> bits = new List<BIT>();
                TestResultEvent result = Run(Test_of(100, 1, 2), e => { if (e is BIT b) bits.Add(b); });
                Assert.False(result.Passed);
                Assert.Equal(new[] { "BIT 2 error 4", "BIT 2 error 5" }, result.Errors);
                Assert.Equal(new[] { true, false }, bits.ConvertAll(b => b.Bit_test_pass));
                // Both bits were started, so the failing BIT 2 did not stop BIT 1 from running
                // first.
                Assert.Equal(2, robot.Received((int)RobotAPI.ApiMessageId.Bit_start).Count);
                Assert.True(Run(Test_of(101, 1)).Passed);

                // Adding a temporary test with an id already listed replaces it: the second one,
                // with two bits, is the only test 300 left.
                Manager.Add_temp_test(Test_of(300, 1));
                Manager.Add_temp_test(Test_of(300, 1, 2));
                Assert.Equal(2, Manager.Test_list.FindAll(t => t.Test_id == 300)[0].Bits.Count);
                Assert.Single(Manager.Test_list.FindAll(t => t.Test_id == 300));
            }
        }

        [Fact]
        public void A_bit_asks_the_user_and_reports_after_the_answer()
        {
            using (StandIn robot = RobotCommandTests.Start_robot("RX_robot", "/dev/ttyUSB9"))
            {
                robot.Send("ask 3 Is the blade spinning?");
                string question = null;
                TestResultEvent result = Run(Test_of(102, 3), e =>
                {
                    if (e is BITUserMessage message)
                    {
                        question = message.Message;
                        // Answering inside the handler delivers the response while the bit is
                        // still waiting for it, and the bit then passes.
                        Manager.User_response_ready(DialogsUserButton.Yes);
                    }
                });
                Assert.Equal("Is the blade spinning?", question);
                Assert.True(result.Passed);
            }
        }

        [Fact]
        public void A_test_ends_on_system_failure_and_on_cancel()
        {
            using (StandIn robot = RobotCommandTests.Start_robot("RX_robot", "/dev/ttyUSB9"))
            {
                robot.Send("silent 1");
                // Fires 300 ms into the run; the expected error shows the run was still in
                // progress at that point.
                Task.Delay(300).ContinueWith(_ => Manager.Stop_test_by_system_failure("power lost"));
                TestResultEvent result = Run(Test_of(103, 1));
                Assert.False(result.Passed);
                Assert.Contains("power lost", result.Errors);

                Task.Delay(300).ContinueWith(_ => Manager.Cancel_diagnostic_process());
                Assert.True(Run(Test_of(103, 1, 2)).Canceled);
                Assert.True(StandIn.Wait_until(() => robot.Received((int)RobotAPI.ApiMessageId.Fake_button_press).Count == 1));

                // The source cancels its own token after 300 ms, ending the run through the token
                // instead of through Manager.
                CancellationTokenSource cancel = new CancellationTokenSource(300);
                Assert.True(Run(Test_of(103, 1), null, cancel.Token).Canceled);
            }
        }

        [Fact]
        public void Bits_of_the_robot_and_the_production_procedure_result()
        {
            List<BIT> bit_table = Manager.BIT_table;
            using (StandIn robot = RobotCommandTests.Start_robot("RX_robot", "/dev/ttyUSB9"))
            {
                // Two RX_robot bits 1 and 2 plus an RS_robot bit 1: Get_bit() is expected to
                // return two of the three rows, and only one row matches bit 1 with RS_robot.
                Manager.BIT_table = new List<BIT>(Test_of(0, 1, 2).Bits) { new BIT() { Bit_id = 1, Robot_type = RobotType.RS_robot } };
                try
                {
                    Assert.Equal(2, Manager.Get_bit().Count);
                    Assert.Equal(2, Manager.Get_bit(2)[0].Bit_id);
                    Assert.Single(Manager.Get_bit(1, RobotType.RS_robot));
                }
                finally
                {
                    // Restores the shared table even when an assertion fails, since later tests
                    // use the same Manager.
                    Manager.BIT_table = bit_table;
                }

                Manager.Wait_for_production_procedure_result = true;
                // The predicate p => true waits for any procedure event, and Single asserts that
                // exactly one was published.
                ProductionProcedureTestEvent procedure = StandIn.Published<ProductionProcedureTestEvent>(() => robot.Send("procedure 4 1 10 20"), p => true).Single();
                Assert.False(Manager.Wait_for_production_procedure_result);
                Assert.Equal(4, procedure.Procedure_id);
                Assert.True(procedure.Passed);
                Assert.Equal(new List<long>() { 10, 20 }, procedure.Results);
            }
        }
    }
}
