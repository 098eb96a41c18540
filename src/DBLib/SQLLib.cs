/*
 * SQL Server provider for DBLib. It creates SqlClient connections, commands, parameters and
 * adapters, and converts :-style markers to @-style. Array parameters are expanded into marker
 * lists and results are paged with row_number(). Ids come from the id_gen procedure and server
 * time from getdate().
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace cz.belletix.db {
    public class SQLLib : DBLib {
        protected override void InitConnection(string connectionString) {
            Connection = new SqlConnection(connectionString);
        }

        protected override DbCommand CreateCommand() {
            return new SqlCommand();
        }

        public override DbParameter CreateParameter() {
            return new SqlParameter();
        }

        public override DataTable GetDataTable(string sql, ParameterCollection pc,
            string orderby, int rowFrom, int rowCount) {

            // row_number numbers the rows 1..n in orderby order; rowFrom 1 and rowCount 25 keep
            // rnum 1 to 25 inclusive. The caller's collection receives aRowFrom and aRowTo.
            string s = "select * from (select row_number() over (order by " + orderby + ") rnum," +
                "innerQ.* from (" + sql +
                ") innerQ) rows where rnum between @aRowFrom and @aRowTo order by rnum";
            if (pc == null) pc = new ParameterCollection(this);
            pc.Add("aRowFrom", rowFrom);
            pc.Add("aRowTo", rowFrom + rowCount - 1);

            return GetDataTable(s, pc);
        }

        protected override DbDataAdapter GetDataAdapter(DbCommand command) {
            return new SqlDataAdapter(command as SqlCommand);
        }

        public override void FillCommandParameters(DbCommand command, ParameterCollection pc) {
            string sql = command.CommandText; //ke stringu prejmenujeme

            // The reverse of the Oracle provider: colon markers become @, so the same SQL text can
            // run on both providers. The multi-parameter search then uses the @ form.
            sql = ReplaceOutsideLiterals(sql, ":", "@");

            foreach (DbParameter p in pc.Parameters) {
                if (p is DBMultiParameter) {
                    DBMultiParameter multi = p as DBMultiParameter;
                    sql = sql.Replace("@" + multi.ParameterName, multi.GetInString("@"));
                    DbParameter[] ep = multi.GetParameters();
                    foreach (DbParameter px in ep) {
                        command.Parameters.Add(px);
                    }
                } else {
                    command.Parameters.Add(p);
                }
            }
            command.CommandText = sql;
        }


        protected override DateTime GetDatabaseTimeInternal() {
            return Convert.ToDateTime(GetResult("select getdate()", null));
        }

        public override long IdGen(string EntityName, string ObjectName) {
            ParameterCollection pc = new ParameterCollection(this);
            pc.Add("aENTITY", EntityName);
            pc.Add("aOBJECT", ObjectName);
            // AddLong with null falls back to long.MinValue, so the return parameter starts as an
            // Int64 NULL and is read after the call.
            DbParameter retParam = pc.AddLong("aRet", null);
            retParam.Direction = ParameterDirection.ReturnValue;

            ExecuteProcedure("id_gen", pc);
            return Convert.ToInt64(retParam.Value);
        }

        [Obsolete("Vyzaduje externi funkci, neposkytuje nic, co DBLib nenabizi. Pouzijte radeji parametry.")]
        public override string GetSYSDATE() {
            return "getdate()";
        }

        [Obsolete("Pouzijte radeji parametry.")]
        public override string GetDateStringFormat(DateTime dt) {
            // Builds a convert() call whose literal is year-month-day with a 24-hour time and
            // seconds.
            return "convert(datetime,'" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "',102)";
        }
    }
}
