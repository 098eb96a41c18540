/*
 * Hands out database connections that live for one web request. Each getter looks in
 * HttpContext.Current.Items under its own key, creates and caches a connection on first use, and
 * returns the cached one on later calls in the same request. Three getters open raw
 * OracleConnection objects from strings loaded by InitConnectionString; the others build
 * cz.belletix.db.DBLib objects, either from the main string or from named config entries. Each
 * getter has a matching Close method for the end of the request. InitConnectionString must run
 * before the raw Oracle getters, since their string fields start empty.
 */
using System;
using System.Configuration;
using Oracle.DataAccess.Client;
using System.Web;
using System.Data;

namespace cz.belletix.isor.Frame 
{
    public class Db 
    {
        /// <summary>
        /// Keys into HttpContext.Current.Items; each getter and its Close method share one key, so
        /// the Close method finds the object its getter cached.
        /// </summary>
        private const string ItemDbConn = "DbConnection";
        private const string ItemDbConnRtl = "DbConnectionRtl";
        private const string ItemDbConnTS = "DbConnectionTS";
        private const string ItemDbConnDWH = "DbConnectionDWH";
        private const string ItemDbConnWF = "DbConnectionWF";
        private const string ItemDbConnDB = "DbConnectionDBLib";
        private const string ItemDbConnKZ = "DbConnectionKZ";
        private const string ItemDbConnCOV = "DbConnectionCOV";

        /// <summary>
        /// Copies the ESSRCB, ISOR_RTL and ISOR_TS config entries into static fields shared by all
        /// requests; a missing entry makes the indexer return null and the .ConnectionString access
        /// throw NullReferenceException.
        /// </summary>
        public static void InitConnectionString()
        {
            connectionString = ConfigurationManager.ConnectionStrings["ESSRCB"].ConnectionString;
            connectionStringRtl = ConfigurationManager.ConnectionStrings["ISOR_RTL"].ConnectionString;
            connectionStringTS = ConfigurationManager.ConnectionStrings["ISOR_TS"].ConnectionString;
        }

        /// <summary>
        /// The direct cast throws InvalidCastException if some other object sits under the key,
        /// unlike the 'as' lookups in the DBLib getters below.
        /// </summary>
        public static OracleConnection GetConnection() {
            OracleConnection conn = (OracleConnection)HttpContext.Current.Items[ItemDbConn];
            if (conn == null) {
                conn = new OracleConnection(connectionString);
                conn.Open();
				// Runs once, right after opening, so sorting on this session follows the
				// XCZECH_PUNCTUATION linguistic order for the rest of the request.
				OracleCommand cmd = new OracleCommand("ALTER SESSION SET NLS_SORT = 'XCZECH_PUNCTUATION'", conn);
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
                // Cached only after the open and the ALTER SESSION both succeed, so a failure
                // leaves nothing under the key.
                HttpContext.Current.Items[ItemDbConn] = conn;
            }
            return conn;
        }

        public static cz.belletix.db.DBLib GetConnectionDB() {
			try
			{
				cz.belletix.db.DBLib conn = (cz.belletix.db.DBLib)HttpContext.Current.Items[ItemDbConnDB];
				if (conn == null)
				{
					// The ALTER SESSION text is handed to CreateDBLib instead of being run here.
					conn = cz.belletix.db.DBLib.CreateDBLib("Oracle", "ALTER SESSION SET NLS_SORT = 'XCZECH_PUNCTUATION'", connectionString);
					HttpContext.Current.Items[ItemDbConnDB] = conn;
				}
				return conn;
			}
			catch (NullReferenceException)
			{
				// Reached when the Items lookup throws, as when HttpContext.Current is null
				// outside a web request; the strings are loaded and a fresh, uncached DBLib is
				// returned, which CloseConnectionDB will not see.
				InitConnectionString();

				return cz.belletix.db.DBLib.CreateDBLib("Oracle", "ALTER SESSION SET NLS_SORT = 'XCZECH_PUNCTUATION'", connectionString);
			}
		}

        /// <summary>
        /// Same as GetConnection on the Rtl string but without the ALTER SESSION step, so this
        /// session keeps its default NLS_SORT.
        /// </summary>
        public static OracleConnection GetConnectionRtl()
        {
            OracleConnection conn = (OracleConnection)HttpContext.Current.Items[ItemDbConnRtl];
            if (conn == null)
            {
                conn = new OracleConnection(connectionStringRtl);
                conn.Open();
                HttpContext.Current.Items[ItemDbConnRtl] = conn;
            }
            return conn;
        }

        public static OracleConnection GetConnectionTS()
        {
            OracleConnection conn = (OracleConnection)HttpContext.Current.Items[ItemDbConnTS];
            if (conn == null)
            {
                conn = new OracleConnection(connectionStringTS);
                conn.Open();
                HttpContext.Current.Items[ItemDbConnTS] = conn;
            }
            return conn;
        }

        /// <summary>
        /// The 'as' cast yields null for a missing or foreign entry, which triggers creation; the
        /// ISORDM entry supplies both the provider name and the string, and a missing entry throws
        /// at config.ProviderName.
        /// </summary>
        public static cz.belletix.db.DBLib GetConnectionDWH()
        {
            cz.belletix.db.DBLib conn = HttpContext.Current.Items[ItemDbConnDWH] as cz.belletix.db.DBLib;
            if (conn == null)
            {
                ConnectionStringSettings config = ConfigurationManager.ConnectionStrings["ISORDM"];
                conn = cz.belletix.db.DBLib.CreateDBLib(config.ProviderName, "", config.ConnectionString);
                HttpContext.Current.Items[ItemDbConnDWH] = conn;
            }
            return conn;
        }

        /// <summary>
        /// Same pattern as GetConnectionDWH, from the WF entry.
        /// </summary>
        public static cz.belletix.db.DBLib GetConnectionWF()
        {
            cz.belletix.db.DBLib conn = HttpContext.Current.Items[ItemDbConnWF] as cz.belletix.db.DBLib;
            if (conn == null)
            {
                ConnectionStringSettings config = ConfigurationManager.ConnectionStrings["WF"];
                conn = cz.belletix.db.DBLib.CreateDBLib(config.ProviderName, "", config.ConnectionString);
                HttpContext.Current.Items[ItemDbConnWF] = conn;
            }
            return conn;
        }

        /// <summary>
        /// Same pattern as GetConnectionDWH, from the ISOR_KZ entry.
        /// </summary>
        public static cz.belletix.db.DBLib GetConnectionKZ()
        {
            cz.belletix.db.DBLib conn = HttpContext.Current.Items[ItemDbConnKZ] as cz.belletix.db.DBLib;
            if (conn == null)
            {
                ConnectionStringSettings config = ConfigurationManager.ConnectionStrings["ISOR_KZ"];
                conn = cz.belletix.db.DBLib.CreateDBLib(config.ProviderName, "", config.ConnectionString);
                HttpContext.Current.Items[ItemDbConnKZ] = conn;
            }
            return conn;
        }

        /// <summary>
        /// Same pattern as GetConnectionDWH, from the ISOR_COV entry.
        /// </summary>
        public static cz.belletix.db.DBLib GetConnectionCOV()
        {
            cz.belletix.db.DBLib conn = HttpContext.Current.Items[ItemDbConnCOV] as cz.belletix.db.DBLib;
            if (conn == null)
            {
                ConnectionStringSettings config = ConfigurationManager.ConnectionStrings["ISOR_COV"];
                conn = cz.belletix.db.DBLib.CreateDBLib(config.ProviderName, "", config.ConnectionString);
                HttpContext.Current.Items[ItemDbConnCOV] = conn;
            }
            return conn;
        }

        /// <summary>
        /// Does nothing when no connection was created in this request; otherwise closes it only if
        /// still open, then disposes it.
        /// </summary>
        public static void CloseConnection() {
			OracleConnection conn = (OracleConnection)HttpContext.Current.Items[ItemDbConn];
			if (conn != null)
			{
				if (conn.State == ConnectionState.Open)
					conn.Close();
				conn.Dispose();
			}
        }

        /// <summary>
        /// Only Dispose is called here; no State check is made as for the raw connections.
        /// </summary>
        public static void CloseConnectionDB() {
			 object conn = HttpContext.Current.Items[ItemDbConnDB];
			 if (conn != null)
			 {
				 ((cz.belletix.db.DBLib)conn).Dispose();
			 }
        }

        public static void CloseConnectionRtl()
        {
			OracleConnection conn = (OracleConnection)HttpContext.Current.Items[ItemDbConnRtl];
			if (conn != null)
			{
				if (conn.State == ConnectionState.Open)
					conn.Close();
				conn.Dispose();
			}
        }

        public static void CloseConnectionTS()
        {
			OracleConnection conn = (OracleConnection)HttpContext.Current.Items[ItemDbConnTS];
			if (conn != null)
			{
				if (conn.State == ConnectionState.Open)
					conn.Close();
				conn.Dispose();
			}
        }

        /// <summary>
        /// The 'as' lookup makes a missing or non-DBLib entry a no-op.
        /// </summary>
        public static void CloseConnectionDWH()
        {
            cz.belletix.db.DBLib conn = HttpContext.Current.Items[ItemDbConnDWH] as cz.belletix.db.DBLib;
            if (conn != null)
            {
                conn.Dispose();
            }
        }

        public static void CloseConnectionWF()
        {
            cz.belletix.db.DBLib conn = HttpContext.Current.Items[ItemDbConnWF] as cz.belletix.db.DBLib;
            if (conn != null)
            {
                conn.Dispose();
            }
        }

        public static void CloseConnectionKZ()
        {
            cz.belletix.db.DBLib conn = HttpContext.Current.Items[ItemDbConnKZ] as cz.belletix.db.DBLib;
            if (conn != null)
            {
                conn.Dispose();
            }
        }

        public static void CloseConnectionCOV()
        {
            cz.belletix.db.DBLib conn = HttpContext.Current.Items[ItemDbConnCOV] as cz.belletix.db.DBLib;
            if (conn != null)
            {
                conn.Dispose();
            }
        }

        private static string connectionString = "";
        private static string connectionStringRtl = "";
        private static string connectionStringTS = "";
    }
}
