/*
 * Runs one ADO.NET command against SQL Server per call. Each call opens a new connection from the
 * given string, and the using block closes it when the call returns, even on error.
 */
using System.Data;
using System.Data.SqlClient;

namespace cyvaRa.Core
{
    /// <summary>
    /// 执行SQL语句的工具类
    /// </summary>
    public static class SqlHelper
    {
        private static SqlCommand CreateCommand(SqlConnection conn, CommandType commandType, string commandText, SqlParameter[] commandParameters)
        {
            SqlCommand cmd = new SqlCommand(commandText, conn) { CommandType = commandType };
            // A null parameter array is allowed and adds no parameters.
            if (commandParameters != null) cmd.Parameters.AddRange(commandParameters);
            return cmd;
        }

        public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                return CreateCommand(conn, commandType, commandText, commandParameters).ExecuteNonQuery();
            }
        }

        public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // Returns the first column of the first row, or null when the result has no rows.
                return CreateCommand(conn, commandType, commandText, commandParameters).ExecuteScalar();
            }
        }

        public static DataSet ExecuteDataset(string connectionString, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                DataSet ds = new DataSet();
                // No Open call is needed here: SqlDataAdapter.Fill opens the closed connection
                // itself and closes it again afterwards.
                new SqlDataAdapter(CreateCommand(conn, commandType, commandText, commandParameters)).Fill(ds);
                return ds;
            }
        }
    }
}
