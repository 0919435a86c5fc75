/*
 * Three static helpers that each run one command text on a fresh connection: ExecuteDataset
 * returns every result set, ExecuteNonQuery the affected row count and ExecuteScalar the first
 * cell. They keep no state between calls.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace AlwaysOnSyncronizer
{
    /// <summary>
    /// Runs one command on its own connection, which is opened and closed for that call.
    /// Exceptions go to the caller.
    /// </summary>
    public static class SqlClient
    {
        public static DataSet ExecuteDataset(string connection_string, CommandType command_type, string command_text)
        {
            using (SqlConnection connection = new SqlConnection(connection_string))
            using (SqlCommand command = new SqlCommand(command_text, connection))
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                command.CommandType = command_type;
                DataSet ds = new DataSet();
                // Fill opens the closed connection itself and closes it again, so no Open call is
                // needed here; each result set the command returns becomes one table of the
                // DataSet, in order.
                adapter.Fill(ds);
                return ds;
            }
        }

        public static DataSet ExecuteDataset(string connection_string, string command_text)
        {
            return ExecuteDataset(connection_string, CommandType.Text, command_text);
        }

        public static int ExecuteNonQuery(string connection_string, CommandType command_type, string command_text)
        {
            using (SqlConnection connection = new SqlConnection(connection_string))
            using (SqlCommand command = new SqlCommand(command_text, connection))
            {
                command.CommandType = command_type;
                connection.Open();
                // Gives the rows affected, or -1 for statements such as CREATE that report no
                // count.
                return command.ExecuteNonQuery();
            }
        }

        public static object ExecuteScalar(string connection_string, CommandType command_type, string command_text)
        {
            using (SqlConnection connection = new SqlConnection(connection_string))
            using (SqlCommand command = new SqlCommand(command_text, connection))
            {
                command.CommandType = command_type;
                connection.Open();
                // Null when the command returns no rows; a SQL NULL in the first cell comes back
                // as DBNull.Value.
                return command.ExecuteScalar();
            }
        }
    }
}
