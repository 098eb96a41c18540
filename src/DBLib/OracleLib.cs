/*
 * Oracle provider for DBLib. It creates Oracle connections, commands, parameters and adapters, and
 * rewrites @-style parameter markers to Oracle's :-style before execution. Array parameters are
 * expanded into marker lists, results are paged with rownum, and ids come from the id_gen
 * procedure while server time comes from dual. Whenever the connection opens, the handler reports
 * the user id and the module and action names to the session through DBMS_APPLICATION_INFO.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;

namespace cz.belletix.db {
    public class OracleLib : DBLib {


        protected override void InitConnection(string connectionString) {
            Connection = new OracleConnection(connectionString);
            // Because the handler stays subscribed, the session info is set again on every reopen,
            // not just on the first open.
            Connection.StateChange += Connection_StateChange;
        }

        public void Connection_StateChange(object sender, StateChangeEventArgs e) {
            // Reacts only to the Closed-to-Open transition, so the procedure calls run on the
            // connection that has just opened.
            if (e.OriginalState == ConnectionState.Closed && e.CurrentState == ConnectionState.Open) {
                // Users with an id of zero or less are not reported.
                if (IDUser > 0) {
                    ParameterCollection pc = new ParameterCollection(this);
                    pc.AddString("client_info", IDUser);
                    ExecuteProcedureInternal("DBMS_APPLICATION_INFO.SET_CLIENT_INFO", pc);
                }
                // Module and action are sent together when either is set. An empty one goes
                // through AddString, which binds it as NULL.
                if (!string.IsNullOrEmpty(ModuleName) || !string.IsNullOrEmpty(ActionName)) {
                    var pc = new ParameterCollection(this);
                    pc.AddString("module_name", ModuleName);
                    pc.AddString("action_name", ActionName);
                    ExecuteProcedureInternal("DBMS_APPLICATION_INFO.SET_MODULE", pc);
                }
            }
        }

        /// <summary>
        /// Runs a stored procedure on a fresh command. The state-change handler uses it to issue
        /// the DBMS_APPLICATION_INFO calls.
        /// </summary>
        private void ExecuteProcedureInternal(string name, ParameterCollection pc) {
            DbCommand cmd = CreateCommand();
            PrepareCommand(cmd);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = name;
            if (pc != null)
                FillCommandParameters(cmd, pc);
            cmd.ExecuteNonQuery();
        }

        protected override DbCommand CreateCommand() {
            return new OracleCommand();
        }

        protected override DbDataAdapter GetDataAdapter(DbCommand command) {
            return new OracleDataAdapter(command as OracleCommand);
        }

        public override DbParameter CreateParameter() {
            return new OracleParameter();
        }

        public override DataTable GetDataTable(string sql, ParameterCollection pc,
                                               string orderby, int rowFrom, int rowCount) {
            // rownum is assigned in sortedQ after originalQ has been ordered, which is why the
            // extra nesting exists; filtering on rownum in the same level as the order by would
            // number rows before sorting.
            string s = "select * from (select rownum rn,sortedQ.* from " +
                "(select * from (" + sql +
                ") originalQ order by " + orderby + ") sortedQ) where rn between @aRowFrom and @aRowTo order by rn";
            if (pc == null) pc = new ParameterCollection(this);
            pc.Add("aRowFrom", rowFrom);
            // The upper bound is inclusive: rowFrom 11 and rowCount 10 give rows 11 to 20. The
            // caller's collection, or a new one when null, receives both paging parameters.
            pc.Add("aRowTo", rowFrom + rowCount - 1);

            return GetDataTable(s, pc);
        }

        public override void FillCommandParameters(DbCommand command, ParameterCollection pc) {
            string sql = command.CommandText; //ke stringu prejmenujeme

            // SQL may be written with @name markers; they become :name here. For that reason the
            // multi-parameter search below looks for the colon form.
            sql = ReplaceOutsideLiterals(sql, "@", ":");

            foreach (DbParameter p in pc.Parameters) {
                if (p is DBMultiParameter) {
                    DBMultiParameter multi = p as DBMultiParameter;
                    // Swaps the array's single marker for the list produced by GetInString(":"),
                    // then binds each element parameter separately.
                    sql = sql.Replace(":" + multi.ParameterName, multi.GetInString(":"));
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
            return Convert.ToDateTime(GetObject("select current_timestamp from dual", null));
        }

        public override long IdGen(string EntityName, string ObjectName) {
            ParameterCollection pc = new ParameterCollection(this);
            pc.Add("aEntity", EntityName);
            if (string.IsNullOrEmpty(ObjectName)) {
                // An empty object name and a null both end up bound as database NULL, because the
                // string overload maps empty to NULL anyway.
                ObjectName = null;
            }
            pc.Add("aObject", ObjectName); //Atribut
            // long.MinValue is the Int64 NULL sentinel, so the parameter starts as NULL. The
            // procedure's return value is read from it after ExecuteProcedure.
            DbParameter retParam = pc.Add("pId", long.MinValue);
            retParam.Direction = ParameterDirection.ReturnValue;

            ExecuteProcedure("id_gen", pc);
            return Convert.ToInt64(retParam.Value);
        }


        [Obsolete("Vyzaduje externi funkci, neposkytuje nic, co DBLib nenabizi. Pouzijte radeji parametry.")]
        public override string GetSYSDATE() {
            return "sysdate";
        }

        [Obsolete("Pouzijte radeji parametry.")]
        public override string GetDateStringFormat(DateTime dt) {
            // The .NET format string and the Oracle mask describe the same layout: day.month.year
            // and a 24-hour time with seconds.
            return "to_date('" + dt.ToString("dd.MM.yyyy HH:mm:ss") + "', 'dd.mm.yyyy hh24:mi:ss')";
        }
    }
}
