using System.Data.Common;
using System.Data.OleDb;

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
    }
}
