// Stand-in for Oracle's ODP.NET (Oracle.DataAccess.Client): the classes Frame.Db uses, on the OracleClient stand-in.
namespace Oracle.DataAccess.Client
{
    public class OracleConnection : System.Data.OracleClient.OracleConnection
    {
        public OracleConnection(string connectionString) : base(connectionString) { }
    }

    public class OracleCommand : System.Data.OracleClient.OracleCommand
    {
        public OracleCommand(string cmdText, OracleConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }
    }
}
