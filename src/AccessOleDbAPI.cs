using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;

namespace Server
{
    /// <summary> The local Access database file in Database_path, through OLE DB (Windows only) </summary>
    public class AccessOleDbAPI : DatabaseAPI
    {
        protected override DbConnection Create_connection()
        {
            OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder() { Provider = "Microsoft.ACE.OLEDB.12.0", DataSource = Database_path };
            if (!string.IsNullOrEmpty(Database_username))
                builder["User Id"] = Database_username;
            if (!string.IsNullOrEmpty(Database_password))
                builder["Jet OLEDB:Database Password"] = Database_password;
            return new OleDbConnection(builder.ConnectionString);
        }

        /// <summary> One column of a schema table of the database, e.g. the names of its tables </summary>
        public List<string> Get_schema_names(Guid schema, string column_name, object[] restrictions = null)
        {
            using (OleDbConnection connection = (OleDbConnection)Create_connection())
            {
                connection.Open();
                return connection.GetOleDbSchemaTable(schema, restrictions).Rows.Cast<DataRow>()
                    .Select(row => row[column_name].ToString()).ToList();
            }
        }
    }
}
