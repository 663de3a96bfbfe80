/*
 * Runs queries against a database whose connection a subclass creates. Every call opens a fresh
 * connection, runs one command and loads all the rows into a DataTable before the connection is
 * disposed. Plain queries and stored procedures share Run_command, which adds each dictionary
 * entry as a parameter whose name gets an @ prefix.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Server
{
    /// <summary> A database the server reads its tables from </summary>
    public abstract class DatabaseAPI
    {
        public string Database_path;
        public string Database_username;
        public string Database_password;
        public string Database_initial_catalog;

        protected abstract DbConnection Create_connection();

        /// <summary> Opens and closes a connection; false when it cannot be opened </summary>
        public bool Check_connection()
        {
            try
            {
                // The connection is disposed as soon as it opens; only whether Open succeeds is
                // reported.
                using (DbConnection connection = Create_connection())
                    connection.Open();
                return true;
            }
            catch (System.Exception e)
            {
                Manager.Catch_exception(e, GetType().Name + ".Check_connection");
                return false;
            }
        }

        public DataTable Get_table(string table_name)
        {
            return Run_query("SELECT * FROM [" + table_name + "]");
        }

        /// <summary> Runs a query whose values come as parameters </summary>
        public DataTable Run_query(string query, Dictionary<string, object> parameters = null)
        {
            return Run_command(query, CommandType.Text, parameters);
        }

        public DataTable Run_stored_procedure(string procedure_name, Dictionary<string, object> parameters)
        {
            return Run_command(procedure_name, CommandType.StoredProcedure, parameters);
        }

        DataTable Run_command(string text, CommandType command_type, Dictionary<string, object> parameters)
        {
            using (DbConnection connection = Create_connection())
            {
                connection.Open();
                DbCommand command = connection.CreateCommand();
                command.CommandText = text;
                command.CommandType = command_type;
                if (parameters != null)
                    foreach (KeyValuePair<string, object> parameter in parameters)
                    {
                        DbParameter db_parameter = command.CreateParameter();
                        // Keys are given without the @, for example key "table_type" becomes
                        // @table_type in the query text.
                        db_parameter.ParameterName = "@" + parameter.Key;
                        db_parameter.Value = parameter.Value;
                        command.Parameters.Add(db_parameter);
                    }
                DataTable table = new DataTable();
                using (DbDataReader reader = command.ExecuteReader())
                    table.Load(reader);
                return table;
            }
        }
    }
}
