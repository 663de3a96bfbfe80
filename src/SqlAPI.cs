/*
 * Supplies DatabaseAPI with SQL Server connections. The local flag, fixed at construction, decides
 * the data source: Database_initial_catalog with integrated security, or Database_path with SQL
 * credentials. Every connection gives up connecting after CONNECT_TIMEOUT seconds.
 */
using System.Data.Common;
using System.Data.SqlClient;

namespace Server
{
    /// <summary>
    /// SQL Server through System.Data.SqlClient. Local: the LocalDB instance named by
    /// Database_initial_catalog alone.
    /// </summary>
    public class SqlAPI : DatabaseAPI
    {
        public const int CONNECT_TIMEOUT = 5;
        readonly bool local;

        public SqlAPI(bool local = false)
        {
            this.local = local;
        }

        protected override DbConnection Create_connection()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder() { ConnectTimeout = CONNECT_TIMEOUT };
            if (local)
            {
                builder.DataSource = Database_initial_catalog;
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.DataSource = Database_path;
                // Null credentials are written as empty strings. An empty catalog is left unset,
                // so the login's default database is used.
                builder.UserID = Database_username ?? string.Empty;
                builder.Password = Database_password ?? string.Empty;
                if (!string.IsNullOrEmpty(Database_initial_catalog))
                    builder.InitialCatalog = Database_initial_catalog;
            }
            return new SqlConnection(builder.ConnectionString);
        }
    }
}
