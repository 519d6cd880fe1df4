using System;
using System.Data.SqlClient;

namespace ProductUpload.Utility
{
    public static class ConnectionStringHelper
    {
        /// <summary>
        /// True when the data source is the SQL Server Express instance on this machine, the one
        /// the management server installs; any other is an external database.
        /// </summary>
        public static bool IsEmbeddedDatabase(SqlConnectionStringBuilder connectionString)
        {
            string[] parts = connectionString.DataSource.Trim().Split('\\');
            if (parts.Length != 2 || !string.Equals(parts[1], "SQLEXPRESS", StringComparison.OrdinalIgnoreCase))
                return false;
            string server = parts[0];
            return server == "." || string.Equals(server, "(local)", StringComparison.OrdinalIgnoreCase)
                || string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(server, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The connection string without its password.
        /// </summary>
        public static string LoggableConnectionString(SqlConnectionStringBuilder connectionString)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString.ConnectionString);
            builder.Remove("Password");
            return builder.ConnectionString;
        }
    }
}
