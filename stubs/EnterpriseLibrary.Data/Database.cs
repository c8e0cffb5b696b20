// Stand-in for Enterprise Library's Data Access Application Block, which no package registry here serves.
// Only the members ElleVia WA calls, over MySqlConnector and MariaDB (the db/ schema).
using System;
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        /// <summary>The database of the Web.config connection string of that name.</summary>
        public static Database CreateDatabase(string name)
        {
            return new Database(ConfigurationManager.ConnectionStrings[name].ConnectionString);
        }
    }

    public class Database
    {
        private readonly string connectionString;

        public Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>Calls the procedure with its values by position (null as NULL); every result set becomes a table.</summary>
        public DataSet ExecuteDataSet(string storedProcedureName, params object[] parameterValues)
        {
            DataSet ds = new DataSet();
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            using (MySqlCommand cmd = conn.CreateCommand())
            {
                string[] names = new string[parameterValues.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    names[i] = "@p" + i;
                    // Values bind by position as @p0, @p1 and so on. Unlike Enterprise Library,
                    // nothing checks their count against the procedure's parameters.
                    cmd.Parameters.AddWithValue(names[i], parameterValues[i] ?? DBNull.Value);
                }
                cmd.CommandText = "CALL " + storedProcedureName + "(" + string.Join(", ", names) + ")";
                new MySqlDataAdapter(cmd).Fill(ds);
            }
            return ds;
        }
    }
}
