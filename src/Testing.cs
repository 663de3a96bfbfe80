/*
 * Runs a test's BITs on the robot one at a time. Each BIT is sent, then polled until
 * Bit_result_handler clears Manager.Wait_for_bit_result, and one TestResultEvent is published at
 * the end. Bit_test_pass and Test_canceled are static and shared between the runner and the
 * handlers, so two concurrent runs would share them. The other handlers pass diagnostic results,
 * user messages and production procedure ends straight to Manager.Publish, and send the user's
 * dialog button back to the robot.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Server.Events;

using static Server.GlobalVariables;

namespace Server
{
    /// <summary> Runs the BITs of a test on the robot and hands their results on </summary>
    public static class Testing
    {
        public static bool Bit_test_pass = false;
        public static bool Test_canceled = false;

        public static async Task Start_test(Test test, CancellationToken cancellation_token)
        {
            // Reset here so that a cancel left over from an earlier run does not end this one.
            // Setting it to true from outside stops the loop within about 20 ms.
            Test_canceled = false;
            bool test_pass = true;
            List<string> errors = new List<string>();
            TestDeviceType robot = new TestDeviceType() { Device_type = DeviceType.Robot };
            foreach (BIT bit in test.Bits)
            {
                // Set before the send, so a reply that arrives before the wait loop starts still
                // clears the flag and is not lost.
                Manager.Wait_for_bit_result = true;
                Manager.Bit_send(robot, bit.Test_type, bit.Bit_id);
                // There is no timeout: a BIT whose result never arrives waits until the test is
                // canceled or the token fires.
                while (Manager.Wait_for_bit_result && !Test_canceled && !cancellation_token.IsCancellationRequested)
                    await Task.Delay(20);
                if (Test_canceled || cancellation_token.IsCancellationRequested)
                {
                    // A token cancellation is copied into Test_canceled, so the published event
                    // reports it the same way as a cancel from outside.
                    Test_canceled = true;
                    break;
                }
                if (!Bit_test_pass)
                {
                    test_pass = false;
                    errors.AddRange(Manager.Bit_errors_messages);
                }
            }
            // A canceled run is always reported as failed, even when every finished BIT passed. A
            // test with no BITs publishes a pass.
            Manager.Publish(new TestResultEvent(test, test_pass && !Test_canceled, Test_canceled, errors));
        }

        public static void Bit_result_handler(BIT bit)
        {
            Bit_test_pass = bit.Bit_test_pass;
            foreach (int error_bit in bit.Bit_errors)
            {
                Manager.Bit_test_errors_bit.Add(error_bit);
                Manager.Bit_errors_messages.Add("BIT " + bit.Bit_id + " error " + error_bit);
            }
            // The pass flag and the error lists are filled before the wait flag drops, so
            // Start_test reads complete results once it sees the flag cleared.
            Manager.Wait_for_bit_result = false;
        }

        public static void Diagnostic_bit_result_handler(BIT bit)
        {
            Manager.Publish(bit);
        }

        public static void Run_bit_internal_command(BITUserMessage bit_user_message)
        {
            Manager.Publish(bit_user_message);
        }

        public static void User_response_ready(DialogsUserButton user_selected_button)
        {
            Manager.Robot_api.Robot_send_message(RobotAPI.ApiMessageId.Bit_user_response, (int)user_selected_button);
        }

        public static void Production_procedure_end(ProductionProcedureTestEvent production_procedures)
        {
            Manager.Publish(production_procedures);
        }
    }
}
