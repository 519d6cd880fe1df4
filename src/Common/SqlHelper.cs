/*
 * Runs one SQL Server command per call, each on a connection it opens from the given string.
 * CreateCommand binds the text, the command type and the parameters to that connection.
 * ExecuteReader then hands the open connection over to the reader it returns, while
 * ExecuteNonQuery closes its connection before returning the count.
 */
using System.Data;
using System.Data.SqlClient;

namespace ProductUpload.Utility
{
    public static class SqlHelper
    {
        /// <summary>
        /// Runs the command; the reader closes its connection when it is disposed.
        /// </summary>
        public static SqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            // No using here: the connection must outlive this method, and CloseConnection ties its
            // closing to the reader's disposal.
            SqlConnection connection = new SqlConnection(connectionString);
            try
            {
                connection.Open();
                return CreateCommand(connection, commandType, commandText, commandParameters)
                    .ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                // If Open or ExecuteReader throws, no reader exists to close the connection, so it
                // is disposed before the exception goes on.
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Runs the command and returns the number of rows it affected.
        /// </summary>
        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                return CreateCommand(connection, commandType, commandText, commandParameters).ExecuteNonQuery();
            }
        }

        private static SqlCommand CreateCommand(SqlConnection connection, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlCommand command = new SqlCommand(commandText, connection);
            command.CommandType = commandType;
            if (commandParameters != null)
                command.Parameters.AddRange(commandParameters);
            return command;
        }
    }
}
