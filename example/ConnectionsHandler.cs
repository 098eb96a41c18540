/*
 * Writes one plain-text line per connection getter: a fixed label, then what a small query or call
 * returns through that connection. That result is the session's NLS_SORT, the row count of trace,
 * or the value of IdGen. A second GetConnectionDB call is compared by reference with the first, so
 * the output shows whether the same object comes back twice in one request. The handler closes
 * nothing, and it builds and writes each line in turn, so an exception in one line stops all the
 * lines after it.
 */
using System.Web;
using cz.belletix.isor.Frame;
using Oracle.DataAccess.Client;

namespace Example
{
    // Gets each of Frame.Db's connections in the request, reads something through it, and writes what came back.
    public class ConnectionsHandler : IHttpHandler
    {
        const string NlsSort = "select sys_context('USERENV', 'NLS_SORT') from dual";
        const string TraceRows = "select count(*) from trace";

        /// <summary>
        /// False makes ASP.NET create a new handler for each request instead of reusing this
        /// instance.
        /// </summary>
        public bool IsReusable => false;

        public void ProcessRequest(HttpContext context)
        {
            HttpResponse r = context.Response;
            r.Write("ESSRCB   GetConnection:    NLS_SORT = " + new OracleCommand(NlsSort, Db.GetConnection()).ExecuteScalar() + "\n");
            cz.belletix.db.DBLib db = Db.GetConnectionDB();
            r.Write("ESSRCB   GetConnectionDB:  NLS_SORT = " + db.GetResult(NlsSort, null) + ", DBLib " + db.InstanceId
                + (Db.GetConnectionDB() == db ? " (kept for the request)" : " (not kept)") + "\n");
            r.Write("ISOR_RTL GetConnectionRtl: trace rows = " + new OracleCommand(TraceRows, Db.GetConnectionRtl()).ExecuteScalar() + "\n");
            r.Write("ISOR_TS  GetConnectionTS:  trace rows = " + new OracleCommand(TraceRows, Db.GetConnectionTS()).ExecuteScalar() + "\n");
            r.Write("ISORDM   GetConnectionDWH: " + Db.GetConnectionDWH().GetType().Name + ", next id = " + Db.GetConnectionDWH().IdGen("example", "page") + "\n");
            r.Write("WF       GetConnectionWF:  " + Db.GetConnectionWF().GetType().Name + ", next id = " + Db.GetConnectionWF().IdGen("example", "page") + "\n");
            r.Write("ISOR_KZ  GetConnectionKZ:  " + Db.GetConnectionKZ().GetType().Name + ", trace rows = " + Db.GetConnectionKZ().GetLongResult(TraceRows, null) + "\n");
            r.Write("ISOR_COV GetConnectionCOV: " + Db.GetConnectionCOV().GetType().Name + ", trace rows = " + Db.GetConnectionCOV().GetLongResult(TraceRows, null) + "\n");
        }
    }
}
