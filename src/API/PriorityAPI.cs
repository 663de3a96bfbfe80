/*
 * Reads and writes robot records held by a remote ERP service through HTTP GET requests. One path
 * sends a checksummed query, parses the short '&'-separated reply into the shared
 * Priority_robot_params, and lets Update_priority_mainboard_version compare the stored mainboard
 * version before and after a write. The write path reads the full robot record, parses it by
 * position into the shared Priority_result_dictionary, validates it, stamps new values into it,
 * rebuilds a 'Key=value&...' message and checks the reply's error number. Each shared static field
 * is replaced by the read that fills it, so later steps act on the most recent read. Enum member
 * order decides which key each reply field gets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Server.API
{
    public static class PriorityAPI
    {
        /// <summary>
        /// Queried only by Get_robot_parameters_from_priority, which adds a checksummed query
        /// string to it.
        /// </summary>
        private const string SOFTWARE_VERSION_MANAGER_URL = @"http://sql-server.synodor.example:8081/Software/Software%20Version%20Manager/SoftwareVersionManager.aspx";
        /// <summary>
        /// Target of every MsgID request in this class, both reads and writes.
        /// </summary>
        private const string ROSS_URL = @"http://testersmain.synodor.example/RossTesters/default.aspx";
        private const string ROSS_URL_STAGE = @"http://test.rosstesters.synodor.example/Default.aspx";
        /// <summary>
        /// Shared result of the last parameter read.
        /// Insert_priority_result_to_priority_robot_params swaps in a new instance on each parse,
        /// so callers read it only after calling Get_robot_parameters_from_priority.
        /// </summary>
        public static PriorityRobotParams Priority_robot_params = new PriorityRobotParams();
        /// <summary>
        /// Working copy of the robot record for Update_priority_parameters. It must be filled by
        /// Parse_priority_robot_info before the validation, change, build and response steps use
        /// it.
        /// </summary>
        private static Dictionary<RobotInfoType, string> Priority_result_dictionary;

        /*============================================= Update Mainboard Version =============================================*/
        public static string Update_priority_mainboard_version(string robot_sn, int robot_family_id, string mainboard_serial_number, int robot_mainboard_version)
        {
            // The read runs before the zero check, so Priority_robot_params is refreshed even when
            // the call goes on to return "Zero Mainboard Version".
            string priority_response = Get_robot_parameters_from_priority(robot_sn, robot_family_id);
            if (robot_mainboard_version != 0)
            {
                // A failed read leaves mainboard_version at its default 0. Since
                // robot_mainboard_version is non-zero here, that case also takes the update path.
                if (Priority_robot_params.mainboard_version != robot_mainboard_version)
                {
                    string update_result = Update_priority_parameters(robot_sn, robot_family_id, robot_mainboard_version, mainboard_serial_number, PriorityUpadateParamsProcedure.Update_Software_Version);
                    // Reads again so the comparison below checks what the ERP actually stored, not
                    // what the write reported.
                    priority_response = Get_robot_parameters_from_priority(robot_sn, robot_family_id);
                    if (Priority_robot_params.mainboard_version != robot_mainboard_version)
                    {
                        string error = update_result;
                        try
                        {
                            // Drops the first 9 characters of the second '&' field. If that field
                            // is missing or shorter, error keeps what the write returned.
                            error = priority_response.Split('&')[1].Substring(9);
                        }
                        catch { }
                        return "The RoboTools is unable to update the mainboard version in the ERP (Priority) : " + error;
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    // The stored version already matches, so the reply's "Ack=" text is the only
                    // sign that this read really reached the server.
                    if (!string.IsNullOrEmpty(priority_response) && priority_response.Contains("Ack="))
                        return string.Empty;
                    else
                        return "there is no connection to priority";
                }
            }
            else
            {
                return "Zero Mainboard Version";
            }
        }

        public static string Get_robot_parameters_from_priority(string robot_sn, int robot_family_id)
        {
            if (robot_sn != string.Empty)
            {
                string full_url = string.Format("robot={0}&robot_family_id={1}", robot_sn, robot_family_id);
                // Passes the UTF-8 bytes and the string length plus one. For robot "AB12" and
                // family 3 the query "robot=AB12&robot_family_id=3" has 28 characters, so 29 is
                // passed.
                string sum = GlobalFunctions.Check_sum(Encoding.UTF8.GetBytes(full_url), full_url.Length + 1).ToString();
                string result = HttpAPI.Get_command(SOFTWARE_VERSION_MANAGER_URL + "?" + full_url + "&code=" + sum);
                // Parsing rebuilds the shared Priority_robot_params on every call, and the raw
                // reply is still returned for callers that inspect its text.
                Insert_priority_result_to_priority_robot_params(result);
                return result;
            }
            else
                return null;
        }
        /// <summary>
        /// Returns the raw '&amp;'-separated reply fields, or null for an empty serial number
        /// without sending a request.
        /// </summary>
        public static string[] Check_stolen_robot_flag(string robot_sn)
        {
            if (robot_sn != string.Empty)
            {
                return HttpAPI.Get_command_ross(ROSS_URL, "msgid=GetIsStolenRobot&robot=" + robot_sn).Split('&');
            }
            else
                return null;
        }
        /// <summary>
        /// Reads reply fields by position: 0 is the path, 1 the software version, 2 the adaptor
        /// flag, 3 the test version and 4 the mainboard version. It returns false if any of these
        /// is malformed, but keeps every value it did parse.
        /// </summary>
        public static bool Insert_priority_result_to_priority_robot_params(string priority_result)
        {
            try
            {
                bool valid_result = true;
                // A new instance is created first, so values from an earlier read never survive a
                // bad or partial reply.
                Priority_robot_params = new PriorityRobotParams();
                string[] parse_results = priority_result.Split('&');
                // Field 0 is used only if it contains the host name. The first 6 characters are
                // dropped and the host is swapped for the literal address.
                if (parse_results[0].Contains("sw.synodor.example"))
                    Priority_robot_params.software_verion_path = parse_results[0].Substring(6).Replace("sw.synodor.example", "203.0.113.10");
                if (!int.TryParse(parse_results[1], out Priority_robot_params.software_verion))
                    valid_result = false;
                // Only "0" and "1" are accepted. Any other text leaves the flag false and marks
                // the result invalid.
                if (parse_results[2] == "0")
                    Priority_robot_params.rs_2013_adaptor = false;
                else if (parse_results[2] == "1")
                    Priority_robot_params.rs_2013_adaptor = true;
                else
                    valid_result = false;
                if (!int.TryParse(parse_results[3], out Priority_robot_params.software_test_verion))
                    valid_result = false;
                if (!int.TryParse(parse_results[4], out Priority_robot_params.mainboard_version))
                    valid_result = false;
                return valid_result;
            }
            catch (Exception e)
            {
                Manager.Catch_exception(e, "Insert_priority_result_to_priority_robot_params");
                return false;
            }
        }

        /// <summary>
        /// Runs read, parse, validate, change, build, send and check in that order, all on the
        /// shared Priority_result_dictionary. On success it returns the record's Model value. On
        /// failure it returns an error text, and any exception becomes its message.
        /// </summary>
        public static string Update_priority_parameters(string robot_serial_number, int robot_family_id, int mainboard_version, string mainboard_serial_number, PriorityUpadateParamsProcedure priority_upadate_params_procedure)
        {
            try
            {
                string update_priority_result = string.Empty;
                string all_respond_data = string.Empty;
                string priority_message = string.Empty;

                List<string> result = Get_all_robot_data_from_priority(robot_serial_number);
                Priority_result_dictionary = Parse_priority_robot_info(result);
                // A failed validation stops only the Mainboard_replacement procedure.
                // Update_Software_Version still goes on to write the record with the values that
                // were read.
                if (Check_for_priority_get_all_data_validation(ref update_priority_result, robot_serial_number, robot_family_id) == false && priority_upadate_params_procedure == PriorityUpadateParamsProcedure.Mainboard_replacement)
                    return update_priority_result;
                Change_param_in_priority_result_dictionary(mainboard_version, mainboard_serial_number, priority_upadate_params_procedure.ToString());
                priority_message = Build_priority_message_to_send(Priority_result_dictionary);
                all_respond_data = Send_robot_data_to_priority(priority_message);
                // The reply text is replaced with an error message when its first field is not
                // "ErrorNumber=0".
                if (Check_for_priority_set_data_validation(ref all_respond_data) == false) return all_respond_data;
                return Build_mainboard_replacement_response();
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public static Dictionary<PriorityAPI.RobotInfoType, string> Get_robot_info_details(string robot_serial_number, int? timeout = null)
        {
            // Unlike Get_all_robot_data_from_priority, empty fields are kept. An empty reply gives
            // one field with no '=', and the parser throws on it.
            List<string> result = HttpAPI.Get_command_ross(ROSS_URL, "MsgID=GetRobotInfoDetails&Robot=" + robot_serial_number, timeout).Split('&').ToList();
            return Parse_priority_robot_info(result);
        }
        /// <summary>
        /// Reads the current record, overlays the given values by key, and writes the whole record
        /// back with a fixed timeout of 10000. Keys missing from the read are added.
        /// </summary>
        public static List<string> Set_robot_info_details(string robot_serial_number, Dictionary<PriorityAPI.RobotInfoType, string> parameters, int? timeout = null)
        {
            Dictionary<PriorityAPI.RobotInfoType, string> result_dictionary = Get_robot_info_details(robot_serial_number, timeout);
            foreach (var parameter in parameters)
            {
                result_dictionary[parameter.Key] = parameter.Value;
            }
            string priority_message = Build_priority_message_to_send(result_dictionary);
            return HttpAPI.Get_command_ross(ROSS_URL, "MsgID=SetRobotInfoDetails&" + priority_message, 10000).Split('&').ToList();
        }

        public static Dictionary<PriorityAPI.PartInfoType, string> Get_part_info(string robot_serial_number, int? timeout = null)
        {
            List<string> result = HttpAPI.Get_command_ross(ROSS_URL, "MsgID=GetPartInfo&Robot=" + robot_serial_number, timeout).Split('&').ToList();
            return Parse_priority_part_info(result);
        }

        /// <summary>
        /// Positions in the returned list map to RobotInfoType members once
        /// Parse_priority_robot_info runs over it.
        /// </summary>
        public static List<string> Get_all_robot_data_from_priority(string robot_serial_number, int? timeout = null)
        {
            // An empty reply gives no fields, so a failed read is reported as a connection error
            return HttpAPI.Get_command_ross(ROSS_URL, "MsgID=GetRobotInfo&Robot=" + robot_serial_number, timeout).Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        public static string Send_robot_data_to_priority(string priority_message)
        {
            return HttpAPI.Get_command_ross(ROSS_URL, "MsgID=SetRobotInfo&" + priority_message);
        }

        private static string Build_mainboard_replacement_response()
        {
            // Throws KeyNotFoundException if the record has no Model entry.
            // Update_priority_parameters returns the message of that exception.
            return Priority_result_dictionary[RobotInfoType.Model];
        }


        /// <summary>
        /// Writes entries as 'Key=value' pairs joined by '&amp;', using the enum names as keys.
        /// </summary>
        public static string Build_priority_message_to_send(Dictionary<RobotInfoType, string> result_dictionary)
        {
            string priority_message = string.Empty;
            // The loop starts at index 3, the value of RobotInfoType.Robot, counting in the
            // dictionary's enumeration order. For a record parsed in enum order this skips
            // ErrorNumber, ErrorMsg and Ack. With 35 entries it writes entries 3 to 34, so 32
            // pairs.
            for (int i = (int)RobotInfoType.Robot; i < result_dictionary.Count; i++)
            {
                priority_message += result_dictionary.Keys.ElementAt(i).ToString() + "=" + result_dictionary.Values.ElementAt(i) + "&";
            }
            // Removes the '&' left after the last pair. An empty dictionary gives an empty string.
            if (priority_message.EndsWith("&"))
                priority_message = priority_message.Remove(priority_message.Length - 1);
            return priority_message;
        }
        /// <summary>
        /// Keys are assigned by position, not by the name before '='. The value is the text between
        /// the first and second '='. For "ErrorNumber=0&amp;ErrorMsg=&amp;Ack=1" the result is
        /// ErrorNumber "0", ErrorMsg "" and Ack "1". A field without '=' throws.
        /// </summary>
        public static Dictionary<PriorityAPI.RobotInfoType, string> Parse_priority_robot_info(List<string> priority_result)
        {
            Dictionary<PriorityAPI.RobotInfoType, string> result_dictionary = new Dictionary<RobotInfoType, string>();
            for (int i = 0; i < priority_result.Count(); i++)
            {
                result_dictionary.Add((RobotInfoType)i, priority_result[i].Split('=')[1]);
            }
            return result_dictionary;
        }
        /// <summary>
        /// Works the same way as Parse_priority_robot_info, but maps positions onto PartInfoType.
        /// </summary>
        public static Dictionary<PriorityAPI.PartInfoType, string> Parse_priority_part_info(List<string> priority_result)
        {
            Dictionary<PriorityAPI.PartInfoType, string> result_dictionary = new Dictionary<PriorityAPI.PartInfoType, string>();
            for (int i = 0; i < priority_result.Count(); i++)
            {
                result_dictionary.Add((PriorityAPI.PartInfoType)i, priority_result[i].Split('=')[1]);
            }
            return result_dictionary;
        }
        /// <summary>
        /// Checks the record in a fixed order and stops at the first failure, appending its message
        /// to update_priority_result. The model must parse as an integer from 1 up to
        /// Robot_models_table.Count minus one. For example, "abc" gives invalid_sw_model and "0"
        /// gives zero_sw_model.
        /// </summary>
        public static bool Check_for_priority_get_all_data_validation(ref string update_priority_result, string robot_serial_number, int robot_family_id)
        {
            string result = string.Empty;
            if (Priority_result_dictionary.Count == 0)
            {
                Handle_mainboard_replacement_result(ref update_priority_result, UpdatePriorityParamState.server_connection_error, robot_family_id);
                return false;
            }
            // A missing ErrorNumber entry is treated the same as a non-zero error number.
            if (!Priority_result_dictionary.TryGetValue(RobotInfoType.ErrorNumber, out result) || result != "0")
            {
                Handle_mainboard_replacement_result(ref update_priority_result, UpdatePriorityParamState.serial_number_read_error, robot_family_id);
                return false;
            }
            if (!Priority_result_dictionary.TryGetValue(RobotInfoType.Model, out result))
            {
                Handle_mainboard_replacement_result(ref update_priority_result, UpdatePriorityParamState.parse_error, robot_family_id);
                return false;
            }
            int sw_model;
            if (!int.TryParse(result, out sw_model))
            {
                Handle_mainboard_replacement_result(ref update_priority_result, UpdatePriorityParamState.invalid_sw_model, robot_family_id);
                return false;
            }
            if (sw_model >= GlobalVariables.Robot_models_table.Count)
            {
                Handle_mainboard_replacement_result(ref update_priority_result, UpdatePriorityParamState.unrecognized_sw_model, robot_family_id);
                return false;
            }
            if (sw_model == 0)
            {
                Handle_mainboard_replacement_result(ref update_priority_result, UpdatePriorityParamState.zero_sw_model, robot_family_id);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Only a reply whose first field is exactly "ErrorNumber=0" passes. A reply such as
        /// "ErrorNumber=5&amp;ErrorMsg=x" becomes "Priority Server Error Number = 5". A first field
        /// with no '=' throws.
        /// </summary>
        public static bool Check_for_priority_set_data_validation(ref string update_priority_result)
        {
            List<string> err_num = update_priority_result.Split('&').ToList();
            if (err_num.Count == 0 || err_num[0] != "ErrorNumber=0")
            {
                update_priority_result = "Priority Server Error Number = " + err_num[0].Split('=')[1];
                return false;
            }
            return true;
        }
        /// <summary>
        /// Stamps the local date as ddMMyy and the time as HHmm, so 14:07 becomes "1407". A zero
        /// version or null serial leaves the value that was read. Spare5 receives the procedure
        /// name and Spare4 always receives the app version. Assigning through the indexer adds a
        /// key that is missing.
        /// </summary>
        public static void Change_param_in_priority_result_dictionary(int mainboard_version = 0, string mainboard_serial_number = null, string procedure = null)
        {
            Priority_result_dictionary[RobotInfoType.TestDate] = DateTime.Now.ToString("ddMMyy");
            Priority_result_dictionary[RobotInfoType.TestTime] = DateTime.Now.ToString("HHmm");
            if (mainboard_version != 0)
                Priority_result_dictionary[RobotInfoType.MainboardVersion] = mainboard_version.ToString();
            if (mainboard_serial_number != null)
                Priority_result_dictionary[RobotInfoType.MainboardSN] = mainboard_serial_number;
            if (procedure != null)
                Priority_result_dictionary[RobotInfoType.Spare5] = procedure;
            Priority_result_dictionary[RobotInfoType.Spare4] = Manager.App_version;
        }

        /// <summary>
        /// Appends the message for the state to any text already present. It then puts an
        /// "Unsuccessful" header in front and appends the state's ordinal. For example,
        /// zero_sw_model ends the text with "(error = 7)". The done state adds no message but is
        /// still wrapped the same way.
        /// </summary>
        private static void Handle_mainboard_replacement_result(ref string update_result, UpdatePriorityParamState state, int robot_family_id, int error_number = 0)
        {
            switch (state)
            {
                case UpdatePriorityParamState.server_connection_error:
                    update_result += "server connection problem - Check your network connection";
                    break;
                case UpdatePriorityParamState.serial_number_read_error:
                    update_result += "error was received - Insert robot serial number again(case sensitive)";
                    break;
                case UpdatePriorityParamState.set_eeprom_problem:
                    update_result += "eeprom set problem - Check communication with robot";
                    break;
                case UpdatePriorityParamState.parse_error:
                    update_result += "parser error - Contact Synodor costumer service";
                    break;
                case UpdatePriorityParamState.invalid_sw_model:
                    update_result += "invalid software model received - Contact Synodor costumer service";
                    break;
                case UpdatePriorityParamState.get_eeprom_problem:
                    update_result += "eeprom get problem - Check communication with robot";
                    break;
                case UpdatePriorityParamState.unrecognized_sw_model:
                    update_result += "unrecognized software model - Contact Synodor costumer service";
                    break;
                case UpdatePriorityParamState.zero_sw_model:
                    update_result += "software model zero was received - Contact Synodor costumer service";
                    break;
                case UpdatePriorityParamState.priority_server_error:
                    // error_number is read only in this case and defaults to 0 when not passed.
                    update_result += "Priority Server Error Number = " + error_number;
                    break;
                case UpdatePriorityParamState.done:
                    break;
                default:
                    update_result += "unrecognized error - Contact Synodor costumer services";
                    break;
            }
            update_result = "Replacement procedure was: Unsuccessful" + Environment.NewLine +
                update_result + Environment.NewLine;
            update_result += "(error = " + (int)state + ")";
        }

        /// <summary>
        /// The ToString() name of the member is stored in the record's Spare5 field, so renaming a
        /// member changes the value that is written.
        /// </summary>
        public enum PriorityUpadateParamsProcedure
        {
            Mainboard_replacement,
            Update_Software_Version
        }

        /// <summary>
        /// Member order must match the order of the GetPartInfo reply fields, because
        /// Parse_priority_part_info maps them by position.
        /// </summary>
        public enum PartInfoType
        {
            ErrorNumber,
            ErrorMsg,
            Ack,
            Robot,
            Part_number,
            Model_name,
            Software_id,
            Model_id,
            Brand_id,
            Backup_battery,
            Gsm_region,
            Gps
        }

        /// <summary>
        /// Member order must match the order of the GetRobotInfo fields. Robot's ordinal 3 also
        /// marks where Build_priority_message_to_send starts writing.
        /// </summary>
        public enum RobotInfoType
        {
            ErrorNumber,
            ErrorMsg,
            Ack,
            Robot,
            PRD,
            MainboardSN,
            BatterySN,
            Model,
            SwVersion,
            MainboardVersion,
            TestDate,
            TestTime,
            TestResult,
            TestFailResult,
            Spare1,
            Spare2,
            Spare3,
            Spare4,
            Spare5,
            BLEVer,
            DSSWVer,
            MonitorSWMain,
            MonitorSWTest,
            UISWMain,
            UISWTest,
            FrontBoard,
            DockingStation,
            DSMACAddress,
            DriveMotorLeft,
            DriveMotorRight,
            MowingMotorLeft,
            MowingMotorRight,
            GSM,
            SIMID,
            IMEI
        };
        /// <summary>
        /// The numeric value of each state appears in the "(error = N)" text, so reordering the
        /// members changes the codes that are reported.
        /// </summary>
        private enum UpdatePriorityParamState
        {
            server_connection_error,
            serial_number_read_error,
            set_eeprom_problem,
            parse_error,
            invalid_sw_model,
            get_eeprom_problem,
            unrecognized_sw_model,
            zero_sw_model,
            priority_server_error,
            invlid_error,
            done
        }

        /// <summary>
        /// Filled from the five positional fields of the parameter reply. Any field that fails to
        /// parse keeps its default, for example mainboard_version stays 0.
        /// </summary>
        public class PriorityRobotParams
        {
            public string software_verion_path;
            public int mainboard_version;
            public int software_verion;
            public int software_test_verion;
            public bool rs_2013_adaptor;
        }
    }
}
