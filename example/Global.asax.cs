using System.Web;
using cz.belletix.isor.Frame;

namespace Example
{
    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            Db.InitConnectionString();
        }

        /// <summary>
        /// Runs at the end of every request; if one of these calls throws, the calls after it do
        /// not run.
        /// </summary>
        protected void Application_EndRequest()
        {
            Db.CloseConnection();
            Db.CloseConnectionDB();
            Db.CloseConnectionRtl();
            Db.CloseConnectionTS();
            Db.CloseConnectionDWH();
            Db.CloseConnectionWF();
            Db.CloseConnectionKZ();
            Db.CloseConnectionCOV();
        }
    }
}
