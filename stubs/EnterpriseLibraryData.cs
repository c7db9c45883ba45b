// Stand-in for the Enterprise Library data classes, which NuGet here does not serve: only the
// members that Util calls, doing their work through plain ADO.NET. The default database is the
// connection string that <dataConfiguration defaultDatabase="..."/> names in web.config; its
// providerName picks the provider from DbProviderFactories.
using System.Collections;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        public static Database CreateDatabase()
        {
            IDictionary dataConfiguration = (IDictionary)ConfigurationManager.GetSection("dataConfiguration");
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[(string)dataConfiguration["defaultDatabase"]];

            return new Database(DbProviderFactories.GetFactory(settings.ProviderName), settings.ConnectionString);
        }
    }

    public class Database
    {
        private readonly DbProviderFactory factory;
        private readonly string connectionString;

        public Database(DbProviderFactory factory, string connectionString)
        {
            this.factory = factory;
            this.connectionString = connectionString;
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            DbCommand cmd = factory.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = storedProcedureName;

            return cmd;
        }

        public void AddInParameter(DbCommand cmd, string name, DbType dbType, object value)
        {
            DbParameter parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Value = value;
            cmd.Parameters.Add(parameter);
        }

        public object ExecuteScalar(DbCommand cmd)
        {
            using (cmd.Connection = Open())
                return cmd.ExecuteScalar();
        }

        public int ExecuteNonQuery(DbCommand cmd)
        {
            using (cmd.Connection = Open())
                return cmd.ExecuteNonQuery();
        }

        private DbConnection Open()
        {
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = connectionString;
            connection.Open();

            return connection;
        }
    }
}
