// Stand-in for System.Data.OracleClient.OracleConnection: a MariaDB session in sql_mode=ORACLE.
using System.Data.Common;
using MySqlConnector;

namespace System.Data.OracleClient
{
    public class OracleConnection : DbConnection
    {
        internal readonly MySqlConnection Inner;

        public OracleConnection(string connectionString)
        {
            var builder = new MySqlConnectionStringBuilder(connectionString) { AllowUserVariables = true, IgnoreCommandTransaction = true };
            Inner = new MySqlConnection(builder.ConnectionString);
        }

        /// <summary>
        /// Setting ConnectionString always throws here, whereas the real OracleConnection accepts a
        /// new one while the connection is closed.
        /// </summary>
        public override string ConnectionString { get => Inner.ConnectionString; set => throw new NotSupportedException(); }
        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;

        public override void Open()
        {
            Inner.Open();
            new MySqlCommand("SET SESSION sql_mode = 'ORACLE'", Inner).ExecuteNonQuery();
            OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
        }

        public override void Close()
        {
            if (Inner.State == ConnectionState.Closed) return;
            Inner.Close();
            OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
        }

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);
        protected override DbCommand CreateDbCommand() => new OracleCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
