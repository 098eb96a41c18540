/*
 * Provides a provider-neutral base for database access: a subclass supplies the connection,
 * commands, adapters, id generation and paging, and this class runs queries, scalar reads,
 * statements and stored procedures over one shared connection and an optional transaction. Each
 * data call opens the connection, binds the command to the current transaction, traces it, and
 * closes the connection again unless a transaction is open. On failure it rolls back the open
 * transaction, logs, and rethrows as DBLibException. Only the caller whose BeginTransaction
 * returned true commits. Helpers build hierarchical tables and save or load records by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.IO;

using System.Text;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using cz.belletix.db.Mapping;

namespace cz.belletix.db {
	public abstract class DBLib: IDisposable {
		/// <summary>
		/// Kinds passed to OnJournalEvent; ExecuteNonQuery and ExecuteProcedure events carry the
		/// SQL text or procedure name with its parameters, while the transaction kinds carry an
		/// empty string and null.
		/// </summary>
		public enum JournalEventType {
			BeginTransaction,
			Commit,
			Rollback,
			ExecuteNonQuery,
			ExecuteProcedure
		}

		/// <summary>
		/// Created lazily by the SqlTrace property; read it through that property so it is never
		/// null.
		/// </summary>
		private SQLTrace mSqlTrace;

		public delegate void JournalEventHandler(DBLib sender, JournalEventType journalType, string sql, ParameterCollection pc);
		public event JournalEventHandler OnJournalEvent;
		/// <summary>
		/// Raised at BeginTransaction before the database transaction starts, at Commit before the
		/// commit is sent, at Rollback after it succeeds, and after each statement or procedure
		/// runs but before its local commit; an exception from a handler propagates like a database
		/// error.
		/// </summary>
		protected virtual void CallOnJournalEvent(JournalEventType journalType, string sql, ParameterCollection pc) {
			if (OnJournalEvent != null) OnJournalEvent(this, journalType, sql, pc);
		}

		/// <summary>
		/// Copied into every command by PrepareCommand.
		/// </summary>
		public virtual int CommandTimeout { get; set; }
		public virtual string LanguageCode { get; set; }

		/// <summary>
		/// Enables WriteTrace output for successful calls; failures are written whether or not it
		/// is set.
		/// </summary>
		public virtual bool IsTrace { get; set; }
		/// <summary>
		/// Forwards to SqlTrace.Enabled, creating the tracer on first access.
		/// </summary>
		public bool IsSqlTrace {
			get { return SqlTrace.Enabled; }
			set { SqlTrace.Enabled = value; }
		}

		public SQLTrace SqlTrace {
			get {
				if (mSqlTrace == null) mSqlTrace = new SQLTrace(this);
				return mSqlTrace;
			}
		}

		/// <summary>
		/// True while this instance has an open transaction; cleared after commit or rollback and
		/// when BeginTransaction finds the connection closed. Data methods check it to decide
		/// whether to close the connection.
		/// </summary>
		protected bool TransactionOpen = false;
		public virtual bool IsTransactionOpen {
			get { return TransactionOpen; }
		}

		/// <summary>
		/// Set to the creation time in ticks by CreateDBLib.
		/// </summary>
		protected long LastTicks = 0;

		/// <summary>
		/// One connection per instance; Transaction is null outside a transaction and after every
		/// reopen, and PrepareCommand copies it into each command.
		/// </summary>
		protected DbConnection Connection;
		protected DbTransaction Transaction;

		protected abstract void InitConnection(string connectionString);
		protected abstract DbCommand CreateCommand();
		protected abstract DbDataAdapter GetDataAdapter(DbCommand command);
		public abstract DbParameter CreateParameter();

		protected abstract DateTime GetDatabaseTimeInternal();

		[Obsolete("Vyzaduje externi funkci, neposkytuje nic, co DBLib nenabizi. Pouzijte radeji parametry.")]
		public abstract string GetSYSDATE();

		[Obsolete("Pouzijte radeji parametry.")]
		public abstract string GetDateStringFormat(DateTime dt);

		public abstract DataTable GetDataTable(string sql, ParameterCollection pc, string orderby, int rowFrom, int rowCount);

		public abstract long IdGen(string EntityName, string CodeName);

		public string InstanceId { get; private set; }

		/// <summary>
		/// Written into every trace line.
		/// </summary>
		public long IDUser { get; set; }
		public string ModuleName { get; set; }
		public string ActionName { get; set; }
		public object Context { get; set; }

		/// <summary>
		/// Database time cached for the current transaction; DateTime.MinValue means not yet read,
		/// and begin, commit and rollback reset it to that value.
		/// </summary>
		protected DateTime TransactionTime;

		readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		protected DBLib() {
			// A new GUID string per instance.
			InstanceId = Guid.NewGuid().ToString();
		}

		/// <summary>
		/// SQL run right after each physical open of the connection; empty means nothing is run.
		/// </summary>
		private string InitCommand = "";

		/// <summary>
		/// Chooses the implementation from provider case-insensitively: MSSQL, ORACLE and ORACLESEQ
		/// map to built-in classes; any other value must be "assemblyFile, TypeName", e.g.
		/// "Ext.dll, My.ExtLib" loads Ext.dll from the domain's search path or base directory and
		/// instantiates My.ExtLib, which must derive from DBLib. A wrong format, load failure,
		/// missing type or failed cast throws an Exception naming the provider and connection
		/// string.
		/// </summary>
		public static DBLib CreateDBLib(string provider, string initCommand, string connString) {
			DBLib DB;
			switch (provider.ToUpper()) {
			case "MSSQL":
				DB = new SQLLib();
				break;
			case "ORACLE":
				DB = new OracleLib();
				break;
			case "ORACLESEQ":
				DB = new OracleLibSeq();
				break;
			default:
				string[] parts = provider.Split(',');
				if (parts.Length != 2) throw new Exception("Unknown DB provider \"" + provider.ToUpper() + "\"" + connString);
				try {
					AppDomain CurrentDomain = System.AppDomain.CurrentDomain;
					// RelativeSearchPath is null unless the domain has a private bin path, hence
					// the fallback to BaseDirectory.
					string path = Path.Combine(CurrentDomain.RelativeSearchPath ?? CurrentDomain.BaseDirectory, parts[0].Trim());
					Assembly ass = Assembly.LoadFile(path);
					object o = ass.CreateInstance(parts[1].Trim());
					if (o == null) throw new Exception("Failed to create instance!");
					DB = (DBLib)o;
				} catch (Exception ex) {
					throw new Exception(string.Format("Failed to create instance of DB provider \"{0}\"{1} Exception: {2}",
						provider, connString, ex));
				}
				break;
			}
			// InitCommand is assigned after InitConnection, so it takes effect from the first
			// OpenConnection on.
			DB.InitConnection(connString);
			DB.InitCommand = initCommand;
			DB.LastTicks = DateTime.Now.Ticks;
			return DB;
		}

		/// <summary>
		/// Returns true only when this call started the transaction; when one is already open it
		/// returns false and changes nothing, so callers commit only what they began. A closed
		/// connection is opened first and the open flag cleared, since a transaction cannot outlive
		/// its connection.
		/// </summary>
		public virtual bool BeginTransaction() {
			if (Connection.State != ConnectionState.Open) {
				OpenConnection();
				TransactionOpen = false;
			}
			if (!TransactionOpen) {
				// Reset so GetDatabaseTime reads a fresh time for this transaction.
				TransactionTime = DateTime.MinValue;
				CallOnJournalEvent(JournalEventType.BeginTransaction, "", null);
				Transaction = Connection.BeginTransaction();
				WriteTrace(DateTime.Now, "BeginTransaction", "", null);
				return (TransactionOpen = true);
			}
			return false;
		}

		/// <summary>
		/// Does nothing without an open transaction. On success the flag is cleared and the
		/// connection closed; on failure the error is logged and rethrown with the flag still set.
		/// </summary>
		public virtual void RollbackTransaction() {
			if (!TransactionOpen) return;
			try {
				DateTime d = DateTime.Now;
				TransactionTime = DateTime.MinValue;
				Transaction.Rollback();
				CallOnJournalEvent(JournalEventType.Rollback, "", null);
				WriteTrace(d, "RollbackTransaction", "", null);
				TransactionOpen = false;
				CloseConnection();
			} catch (Exception ex) {
				log.ErrorFormat("RollbackTransaction failed: {0}", ex);
				throw;
			}
		}

		/// <summary>
		/// Like RollbackTransaction but logs and swallows any failure, for cleanup paths that must
		/// not throw.
		/// </summary>
		public virtual void TryRollbackTransaction() {
			try {
				RollbackTransaction();
			} catch (Exception ex) {
				log.ErrorFormat("TryRollbackTransaction failed: {0}", ex);
			}
		}

		/// <summary>
		/// Journals before committing; if the handler or the commit throws, the transaction stays
		/// marked open and the error is rethrown. After success the connection is closed.
		/// </summary>
		public virtual void CommitTransaction() {
			if (!TransactionOpen) return;
			try {
				CallOnJournalEvent(JournalEventType.Commit, "", null);
				DateTime d = DateTime.Now;
				TransactionTime = DateTime.MinValue;
				Transaction.Commit();
				TransactionOpen = false;
				WriteTrace(d, "CommitTransaction", "", null);
				CloseConnection();
			} catch (Exception ex) {
				log.ErrorFormat("CommitTransaction failed: {0}", ex);
				throw;
			}
		}

		public virtual DataTable GetDataTable(string sql, ParameterCollection pc) {
			return GetDataTable("GetDataTable", sql, pc);
		}

		/// <summary>
		/// Clears the caller's table and fills it through the provider's adapter; the table name
		/// labels the trace entries. Any failure rolls back the open transaction, including one the
		/// caller began, and is rethrown as DBLibException; the connection is closed afterwards
		/// unless a transaction is still open.
		/// </summary>
		public virtual void FillDataTable(DataTable dtRet, string sql, ParameterCollection pc) {
			DateTime dt = DateTime.Now;
			try {
				dtRet.Rows.Clear();
				DbCommand command = CreateCommand();
				OpenConnection();
				PrepareCommand(command);
				command.CommandText = sql;
				if (pc != null) FillCommandParameters(command, pc);
				SqlTrace.StartTrace(dtRet.TableName, sql, pc);
				DbDataAdapter adapter = GetDataAdapter(command);
				adapter.Fill(dtRet);
				SqlTrace.EndTrace();
				WriteTrace(dt, dtRet.TableName, sql, pc);
			} catch (Exception e) {
				RollbackTransaction();
				log.Error(string.Format("ERROR DBLib.FillDataTable: {0}\n{1}\n{2}", e.Message, sql, pc != null ? pc.ToString() : ""), e);
				WriteTrace(dt, "ERROR - " + dtRet.TableName, sql, pc, e);
				throw new DBLibException(sql, pc, e);
			} finally {
				if (!IsTransactionOpen) CloseConnection();
			}
		}

		public virtual DataTable GetDataTable(string name, string sql, ParameterCollection pc) {
			DataTable DT = new DataTable(name);
			FillDataTable(DT, sql, pc);
			return DT;
		}

		/// <summary>
		/// Reads one column of every row as long in row order, e.g. IDs 3 and 7 give {3, 7}; an
		/// empty table gives an empty array, and a DBNull cell makes Convert.ToInt64 throw.
		/// </summary>
		public static long[] GetArray(DataTable dt, string column) {
			long[] arr = new long[dt.Rows.Count];
			for (int i = 0; i < arr.Length; i++) {
				arr[i] = Convert.ToInt64(dt.Rows[i][column]);
			}
			return arr;
		}

		public virtual DataTable GetHierarchy(string rootSql, ParameterCollection rootPc, string childSql, ParameterCollection childPc, string parentToChildColumn, string childToParentColumn) {
			string rootSqlQuery = "select @par_level \"level\",hiera.* from (" + rootSql + ") hiera ";
			rootPc.Add("par_level", 1);
			string childSqlQuery = "select @par_level \"level\",child.* from (" + childSql + ") child where " + childToParentColumn + " in (@par_roots) ";
			return GetHierarchyInt(rootSqlQuery, rootPc, childSqlQuery, childPc, parentToChildColumn, childToParentColumn);
		}
		/// <summary>
		/// Builds the tree level by level: roots first, then each pass queries the children of the
		/// previous pass's rows with the next level number and inserts each child directly after
		/// the first row whose parentToChildColumn equals its childToParentColumn, so every subtree
		/// follows its parent. The loop stops only when a pass returns no rows; children whose
		/// parent is not in the table are not inserted.
		/// </summary>
		private DataTable GetHierarchyInt(string rootSql, ParameterCollection rootPc, string childSql, ParameterCollection childPc, string parentToChildColumn, string childToParentColumn) {
			DataTable hirDT = GetDataTable(rootSql, rootPc);
			DataTable tmp = hirDT;
			int level = 2;
			do {
				// Parent ids come from the previous level only, so each row is asked for children
				// once.
				long[] arr = GetArray(tmp, parentToChildColumn);
				// A fresh clone per level keeps par_level and par_roots from piling up in childPc.
				ParameterCollection pcChild = childPc.Clone();
				pcChild.Add("par_level", level);
				pcChild.AddArray("par_roots", arr);
				tmp = GetDataTable(childSql, pcChild);
				level++;
				//zde se provadi zmena poradi DR, ktera je v tabulce ulozena
				for (int c = tmp.Rows.Count - 1; c >= 0; c--) {
					DataRow DR = tmp.Rows[c];
					for (int i = 0; i < hirDT.Rows.Count; i++) {
						// object.Equals on boxed values, so both columns must come back with the
						// same CLR type; a long never equals a decimal of the same number.
						if (DR[childToParentColumn].Equals(hirDT.Rows[i][parentToChildColumn])) {
							DataRow newDR = hirDT.NewRow();
							newDR.ItemArray = DR.ItemArray.Clone() as object[];
							hirDT.Rows.InsertAt(newDR, i + 1);
							break;
						}
					}
				}
				// Marks the inserted rows Unchanged so the returned table shows no pending
				// additions.
				hirDT.AcceptChanges();

			} while (tmp.Rows.Count > 0);
			return hirDT;
		}

		public virtual DataTable GetHierarchy(string sql, ParameterCollection pc, string nodeOrderBy, string parentToChildColumn, string childToParentColumn, object startsWith) {
			string startsWithQuery = "";
			ParameterCollection pcStartWith = new ParameterCollection(this);
			if (startsWith != null) {
				if (startsWith != DBNull.Value) {
					if (this is OracleLib) {
						startsWithQuery = "select @par_startsWith from dual";
					} else {
						startsWithQuery = "select @par_startsWith";
					}
					pcStartWith.Add("par_startsWith", startsWith);
				} else {
					if (this is OracleLib) {
						startsWithQuery = "NULL";
					} else {
						startsWithQuery = "NULL";
					}
				}
			}
			return GetHierarchy(sql, pc, nodeOrderBy, parentToChildColumn, childToParentColumn, startsWithQuery, pcStartWith);
		}

		/// <summary>
		/// Provede SQL dotaz, ktery vrati datovou tabulku v hierarchickem usporadani.
		/// Parent to Child column je jmeno sloupce s ID aktualniho radku.
		/// Child to Parent column je jmeno sloupce podrizeneho radku s ID radku nadrazenemu
		/// </summary>
		/// <param name="sql">SQL dotaz nad tabulkou, ktera obsahuje informace o hierarchii.</param>
		/// <param name="pc">Parametry pro SQL.</param>
		/// <param name="nodeOrderBy">Razeni jednotlivych uzlu ve stylu ORDER BY</param>
		/// <param name="parentToChildColumn">Jmeno sloupce podrizeneho uzlu polozky.</param>
		/// <param name="childToParentColumn">Jmeno sloupce, ktery ID nadrazeno uzlu.</param>
		/// <returns>Datova tabulka s lvl sloupcem na zacatku.</returns>
		public virtual DataTable GetHierarchy(string sql, ParameterCollection pc, string nodeOrderBy, string parentToChildColumn, string childToParentColumn, string startsWithQuery, ParameterCollection pcStartWith) {
			// A null pc is replaced so the clones below always have a base.
			if (pc == null) {
				pc = new ParameterCollection(this);
			}
			string addWhere = "";
			// pcChild feeds only the root query; the unchanged pc is the base that GetHierarchyInt
			// clones for each child level.
			ParameterCollection pcChild = pc.Clone();
			if (!string.IsNullOrEmpty(startsWithQuery)) {
				// "NULL" selects rows whose parent column is null; any other text is used as a
				// subquery of root ids, e.g. "select @par_startsWith" gives where
				// parentToChildColumn in (select @par_startsWith).
				if (startsWithQuery == "NULL") {
					addWhere = "where " + childToParentColumn + " is null ";
				} else {
					addWhere = "where " + parentToChildColumn + " in (" + startsWithQuery + ")";
					foreach (DbParameter par in pcStartWith.Clone().Parameters) {
						pcChild.AddParameter(par);
					}
				}
			}
			pcChild.Add("par_level", 1);
			string rootSql = "select @par_level \"level\",hiera.* from (" + sql + ") hiera " + addWhere + " " + nodeOrderBy;
			// nodeOrderBy is appended verbatim to both queries, ordering siblings within each
			// level.
			string childSql = "select @par_level \"level\",hiera.* from (" + sql + ") hiera where " + childToParentColumn + " in (@par_roots) " + nodeOrderBy;
			return GetHierarchyInt(rootSql, pcChild, childSql, pc, parentToChildColumn, childToParentColumn);
		}

		/// <summary>
		/// Returns the first column of the first row through ExecuteScalar, null when there is no
		/// row, with the same open, trace, rollback-on-error and close steps as FillDataTable.
		/// </summary>
		public virtual object GetObject(string sql, ParameterCollection pc) {
			DateTime dt = DateTime.Now;
			try {
				DbCommand command = CreateCommand();
				OpenConnection();
				PrepareCommand(command);
				command.CommandText = sql;
				if (pc != null) FillCommandParameters(command, pc);
				SqlTrace.StartTrace("GetResult", sql, pc);
				object ret = command.ExecuteScalar();
				SqlTrace.EndTrace();
				WriteTrace(dt, "GetResult", sql, pc);
				return ret;
			} catch (Exception e) {
				RollbackTransaction();
				log.Error(string.Format("ERROR DBLib.GetObject: {0}\n{1}\n{2}", e.Message, sql, pc != null ? pc.ToString() : ""), e);
				WriteTrace(dt, "ERROR - GetResult", sql, pc, e);
				throw new DBLibException(sql, pc, e);
			} finally {
				if (!IsTransactionOpen) CloseConnection();
			}
		}

		/// <summary>
		/// Both null (no row) and DBNull (null value) yield an empty string, since
		/// DBNull.ToString() is empty.
		/// </summary>
		public virtual string GetResult(string sql, ParameterCollection pc) {
			Object obj = GetObject(sql, pc);
			if (obj == null) return string.Empty;
			else return obj.ToString();
		}

		/// <summary>
		/// long.MinValue signals no row, a null value or text that does not parse as long, e.g.
		/// "12.5"; callers must test for it.
		/// </summary>
		public virtual long GetLongResult(string sql, ParameterCollection pc) {
			string res = GetResult(sql, pc);
			long result;
			if (long.TryParse(res, out result))
				return result;
			else
				return long.MinValue;
		}

		/// <summary>
		/// Decimal.MinValue plays the same role; parsing uses the current culture, as does the
		/// ToString in GetResult.
		/// </summary>
		public virtual decimal GetDecimalResult(string sql, ParameterCollection pc) {
			string res = GetResult(sql, pc);
			Decimal result;
			if (Decimal.TryParse(res, out result)) return result;
			else return Decimal.MinValue;
		}

		public void ExecuteNonQuery(string sql) {
			ExecuteNonQuery(sql, null);
		}

		/// <summary>
		/// Runs inside a transaction: its own if none is open, otherwise the caller's.
		/// </summary>
		public virtual int ExecuteNonQuery(string sql, ParameterCollection pc) {
			return ExecuteNonQuery(sql, pc, true);
		}

		/// <summary>
		/// When BeginTransaction returns true this call owns the transaction and commits it;
		/// otherwise the statement joins the open transaction and the commit is left to its owner.
		/// A failure rolls back even a transaction the caller began.
		/// </summary>
		private int ExecuteNonQuery(string sql, ParameterCollection pc, bool useTransaction) {
			DateTime dt = DateTime.Now;
			try {
				DbCommand command = CreateCommand();
				OpenConnection();
				bool localTransaction = false;
				if (useTransaction) localTransaction = BeginTransaction();
				PrepareCommand(command);
				command.CommandText = sql;
				if (pc != null) FillCommandParameters(command, pc);
				SqlTrace.StartTrace("ExecuteNonQuery", sql, pc);
				int retCount = command.ExecuteNonQuery();
				// Journaled only after the statement succeeds and before the local commit.
				CallOnJournalEvent(JournalEventType.ExecuteNonQuery, sql, pc);
				if (localTransaction) CommitTransaction();
				SqlTrace.EndTrace();
				WriteTrace(dt, "ExecuteNonQuery", sql, pc);
				return retCount;
			} catch (Exception e) {
				RollbackTransaction();
				log.Error(string.Format("ERROR DBLib.ExecuteNonQuery: {0}\n{1}\n{2}", e.Message, sql, pc != null ? pc.ToString() : ""), e);
				WriteTrace(dt, "ERROR - ExecuteNonQuery", sql, pc, e);
				throw new DBLibException(sql, pc, e);
			} finally {
				if (!IsTransactionOpen) CloseConnection();
			}
		}

		/// <summary>
		/// Starts or joins a transaction exactly as ExecuteNonQuery does and returns nothing.
		/// </summary>
		public virtual void ExecuteProcedure(string name, ParameterCollection pc) {
			DateTime dt = DateTime.Now;
			try {
				DbCommand command = CreateCommand();
				OpenConnection();
				bool localTransaction = BeginTransaction();
				PrepareCommand(command);
				// Set after PrepareCommand, which resets CommandType to Text.
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = name;
				if (pc != null) FillCommandParameters(command, pc);
				SqlTrace.StartTrace(name + "procedure", null, pc);
				command.ExecuteNonQuery();
				CallOnJournalEvent(JournalEventType.ExecuteProcedure, name, pc);
				if (localTransaction) CommitTransaction();
				SqlTrace.EndTrace();
				WriteTrace(dt, "ExecuteProcedure", name, pc);
			} catch (Exception e) {
				RollbackTransaction();
				log.Error(string.Format("ERROR DBLib.ExecuteProcedure: {0}\n{1}\n{2}", e.Message, name, pc != null ? pc.ToString() : ""), e);
				WriteTrace(dt, "ERROR - ExecuteProcedure", name, pc, e);
				throw new DBLibException(name, pc, e);
			} finally {
				if (!IsTransactionOpen) CloseConnection();
			}
		}

		/// <summary>
		/// Within a transaction the first read is cached in TransactionTime and returned on every
		/// later call, so all statements of one transaction see one timestamp; outside a
		/// transaction each call asks the database.
		/// </summary>
		public virtual DateTime GetDatabaseTime() {
			if (IsTransactionOpen) {
				// Pokud je otevrena transakce, tak se musi cas vratit jen jednou a stale stejny
				if (TransactionTime != DateTime.MinValue) return TransactionTime;
				return TransactionTime = GetDatabaseTimeInternal();
			} else {
				return GetDatabaseTimeInternal();
			}
		}

		/// <summary>
		/// Doubles single quotes for use inside a SQL literal, e.g. O'Neil becomes O''Neil.
		/// </summary>
		[Obsolete("Neposkytuje nic, co DBLib nenabizi v parametrech. Pouzijte radeji parametry.")]
		public string ConvertToStringDB(string p) {
			return p.Replace("'", "''");
		}

		/// <summary>
		/// Funkce slouci neokolik textovych parametru do jednoho textu s osetrenim na hodnotu NULL
		/// </summary>
		/// <param name="columns">Jednotlive sloupce k zretezeni, vcetne uveoveky '</param>
		/// <returns>Vraci string, ktery lze pouzit v SQL dotazu</returns>
		public string GetConcatString(params string[] columns) {
			// OracleLib joins with ||, e.g. (a, b) gives a||b. SQLLib wraps each column in
			// isnull(x,'') and puts + before every one, e.g. (a, b) gives
			// +isnull(a,'')+isnull(b,''). Any other implementation throws.
			if (this is OracleLib) {
				return string.Join("||", columns);
			} else if (this is SQLLib) {
				string ret = "";
				string sep = "+";
				foreach (string par in columns) {
					ret += sep + "isnull(" + par + ",'')";
					sep = "+";
				}
				return ret;
			} else {
				throw new Exception("Unimplemented");
			}
		}

		// replaces a bind prefix in the SQL; string literals stay as written
		protected static string ReplaceOutsideLiterals(string sql, string from, string to) {
			// The pattern matches either a whole quoted literal or the prefix, and only prefix
			// matches are rewritten, e.g. from "@" to ":" turns select '@a', @b into select '@a',
			// :b. A doubled quote splits a literal into two adjacent literals, which are kept just
			// the same.
			return Regex.Replace(sql, "'[^']*'|" + Regex.Escape(from), m => m.Value == from ? to : m.Value);
		}

		/// <summary>
		/// Binds a command to the shared connection and the current transaction, which is null
		/// outside one, and resets it to text with the configured timeout; callers set CommandText
		/// and parameters afterwards.
		/// </summary>
		internal void PrepareCommand(DbCommand cmd) {
			cmd.Connection = Connection;
			cmd.CommandType = CommandType.Text;
			cmd.CommandTimeout = CommandTimeout;
			cmd.Transaction = Transaction;
		}

		/// <summary>
		/// A DBMultiParameter is replaced by its per-value parameters named name_0, name_1 and so
		/// on; every other parameter object is added itself, not a copy.
		/// </summary>
		public virtual void FillCommandParameters(DbCommand command, ParameterCollection pc) {
			foreach (DbParameter p in pc.Parameters) {
				if (p is DBMultiParameter) {
					DbParameter[] pn = ((DBMultiParameter)p).GetParameters();
					foreach (var px in pn) command.Parameters.Add(px);
				} else command.Parameters.Add(p);
			}
		}

		protected void WriteTrace(DateTime start, string message, string sql, ParameterCollection pc) {
			WriteTrace(start, message, sql, pc, null);
		}

		/// <summary>
		/// Writes one comma-separated line: instance hash, current ticks, message, IDUser, elapsed
		/// seconds, SQL, parameters, error message. It writes only when IsTrace is on or an error
		/// is given, and only if a Trace listener exists. If building or writing the line throws,
		/// it is written again with PC TOO LONG in place of the parameters.
		/// </summary>
		private void WriteTrace(DateTime start, string message, string sql, ParameterCollection pc, Exception e) {
			if (!IsTrace && e == null) return;
			if (System.Diagnostics.Trace.Listeners.Count == 0) return;
			try {
				System.Diagnostics.Trace.WriteLine(string.Format("{0},{1},\"{2}\",{3},{4},\"{5}\",\"{6}\",\"{7}{8}",
						GetHashCode(), DateTime.Now.Ticks, message, IDUser, GetTimeSecondsDiff(start), sql, pc != null ? " " + pc.ToString() : "", e != null ? e.Message : "", '"'));
			} catch {
				// exception prevence
				System.Diagnostics.Trace.WriteLine(string.Format("{0},{1},\"{2}\",{3},{4},\"{5}\",\"PC TOO LONG\",\"{6}{7}",
						GetHashCode(), DateTime.Now.Ticks, message, IDUser, GetTimeSecondsDiff(start), sql, e != null ? e.Message : "", '"'));
			}
		}

		/// <summary>
		/// Invariant culture keeps a dot as decimal separator, e.g. 1.5 rather than 1,5, which
		/// would split a field of the comma-separated trace line.
		/// </summary>
		protected string GetTimeSecondsDiff(DateTime from) {
			return ((DateTime.Now - from).TotalSeconds).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Returns at once if already open, so InitCommand runs once per physical open rather than
		/// per call. Transaction is cleared because a freshly opened connection has none.
		/// </summary>
		protected virtual void OpenConnection() {
			if (Connection.State == ConnectionState.Open) return;
			Connection.Open();
			Transaction = null;
			WriteTrace(DateTime.Now, "OpenConnection", "", null);
			// pokud je InitCommand prazdny, nevykonava se
			if (!string.IsNullOrEmpty(InitCommand)) {
				DbCommand cmd = CreateCommand();
				PrepareCommand(cmd);
				cmd.CommandText = InitCommand;
				cmd.ExecuteNonQuery();
			}
		}

		protected virtual void CloseConnection() {
			if (Connection.State == ConnectionState.Open) Connection.Close();
		}

		/// <summary>
		/// Closes the connection and only logs failures, so no exception escapes the finalizer.
		/// </summary>
		~DBLib() {
			try {
				CloseConnection();
			} catch (Exception ex) {
				log.Error(ex);
			}
		}

		/// <summary>
		/// Appends p/24/60/60, p seconds as a fraction of a day, to the GetSYSDATE text, e.g. p =
		/// 30 adds +30/24/60/60.
		/// </summary>
		[Obsolete("Vyzaduje externi funkci, neposkytuje nic, co DBLib nenabizi. Pouzijte radeji parametry.")]
		public string GetSYSDATE(int p) {
			return GetSYSDATE() + "+" + p + "/24/60/60";
		}


		public virtual long InsertOrUpdateRecord(string tableName, string objectName, string idColumn, long idValue, ParameterCollection pc) {
			return InsertOrUpdateRecord(tableName, objectName, idColumn, idValue, false, pc);
		}
		/// <summary>
		/// Updates when idValue &gt; 0 and alwaysInsert is false; otherwise inserts, drawing a new
		/// id from IdGen only when idValue is 0, so a negative id is inserted as given. Parameter
		/// names double as column names, and the id used is returned. pc is changed: the id
		/// parameter is added and, on insert, every parameter is renamed.
		/// </summary>
		public virtual long InsertOrUpdateRecord(string tableName, string objectName, string idColumn, long idValue, bool alwaysInsert, ParameterCollection pc) {

			StringBuilder sb = new StringBuilder();
			if (!alwaysInsert && idValue > 0) {
				sb.Append("update " + tableName + " set ");
				string sep = "";

				foreach (DbParameter par in pc.Parameters) {
					sb.Append(sep + par.ParameterName + " = ");
					sb.Append("@" + par.ParameterName);
					sep = ", ";
				}
				sb.Append(" where " + idColumn + "= @" + idColumn);
				// Added after the set list is built, so the id appears only in the where clause.
				pc.Add(idColumn, idValue);
			} else {

				sb.Append("insert into " + tableName + " (");
				StringBuilder ss = new StringBuilder();
				string sep = "";
				if (idValue == 0) idValue = IdGen(tableName, objectName);
				pc.Add(idColumn, idValue);

				foreach (DbParameter par in pc.Parameters) {
					sb.Append(sep + par.ParameterName);
					// Renamed with an a prefix after its column name is written, so column NAME is
					// bound as @aNAME in the values list.
					par.ParameterName = "a" + par.ParameterName;
					ss.Append(sep + "@" + par.ParameterName);
					sep = ", ";
				}
				sb.Append(") values (");
				sb.Append(ss);
				sb.Append(")");
			}
			ExecuteNonQuery(sb.ToString(), pc);
			return idValue;
		}

		/// <summary>
		/// Ulozi datarow (datove radky) do tabulky se jmenem tableName.
		/// </summary>
		/// <param name="tableName">Jmeno tabulky</param>
		/// <param name="objectName">Jmeno objektu</param>
		/// <param name="idValue">ID volany do metody IdGen</param>
		/// <param name="DR">Datarow, ktery se ulozi do DB</param>
		/// <returns></returns>
		public virtual long InsertOrUpdateRecord(string tableName, string objectName, string idColumn, long idValue, DataRow DR) {

			ParameterCollection pc = ParameterCollection.CreateFromDataTable(this, DR, idColumn);
			return InsertOrUpdateRecord(tableName, objectName, idColumn, idValue, pc);
		}

		public virtual long InsertOrUpdateRecord(string tableName, string objectName, string idColumn, long idValue, bool alwaysInsert, DataRow DR) {

			ParameterCollection pc = ParameterCollection.CreateFromDataTable(this, DR, idColumn);
			return InsertOrUpdateRecord(tableName, objectName, idColumn, idValue, alwaysInsert, pc);
		}

		/// <summary>
		/// Maps the object's column-attributed properties to parameters, null becoming DBNull, and
		/// takes table and id column from its table attribute; the runtime type name is passed as
		/// objectName to IdGen.
		/// </summary>
		public long InsertOrUpdateRecord(object ToSave, long ID, bool AllwaysInsert) {
			Dictionary<string, PropertyInfo> dic = ColumnAttribute.GetColumnAttributes(ToSave);
			TableAttribute tblAttr = TableAttribute.GetTableAttribute(ToSave);
			ParameterCollection pc = new ParameterCollection(this);
			foreach (string key in dic.Keys) {
				var value = dic[key].GetValue(ToSave, null);
				value = value == null ? DBNull.Value : value;
				pc.Add(key, value);
			}
			return InsertOrUpdateRecord(tblAttr.TableName, ToSave.GetType().Name, tblAttr.IdColumn, ID, AllwaysInsert, pc);
		}

		/// <summary>
		/// Loads the row whose id column equals ID into the object's column-attributed properties,
		/// each dictionary key being the column read; zero or several rows throw with the count.
		/// </summary>
		public void LoadRecord(object ToLoad, long ID) {
			Dictionary<string, PropertyInfo> dic = ColumnAttribute.GetColumnAttributes(ToLoad);
			TableAttribute tblAttr = TableAttribute.GetTableAttribute(ToLoad);
			string sql = "select * from " + tblAttr.TableName + " where " + tblAttr.IdColumn + " = @idv";
			ParameterCollection pc = new ParameterCollection(this);
			pc.Add("idv", ID);
			DataTable dt = GetDataTable(ToLoad.GetType().Name, sql, pc);
			if (dt.Rows.Count != 1) {
				throw new Exception(string.Format("Object not loaded! {0}", dt.Rows.Count));
			}
			DataRow dr = dt.Rows[0];

			foreach (string prop in dic.Keys) {
				PropertyInfo pi = dic[prop];
				var o = dr[prop];
				// DBNull becomes null; for non-nullable targets Convert then gives defaults, so a
				// null column sets 0, an empty string or DateTime.MinValue.
				var value = o == DBNull.Value ? null : o;

				if (pi.PropertyType == typeof(Int64)) {
					pi.SetValue(ToLoad, Convert.ToInt64(value), null);
				} else if (pi.PropertyType == typeof(Int64?)) {
					pi.SetValue(ToLoad, value == null ? (Int64?)null : Convert.ToInt64(value), null);
				} else if (pi.PropertyType == typeof(String)) {
					pi.SetValue(ToLoad, Convert.ToString(value), null);
				} else if (pi.PropertyType == typeof(DateTime)) {
					pi.SetValue(ToLoad, Convert.ToDateTime(value), null);
				} else if (pi.PropertyType == typeof(DateTime?)) {
					pi.SetValue(ToLoad, value == null ? (DateTime?)null : Convert.ToDateTime(value), null);
				} else if (pi.PropertyType == typeof(Decimal)) {
					pi.SetValue(ToLoad, Convert.ToDecimal(value), null);
				} else if (pi.PropertyType == typeof(Decimal?)) {
					pi.SetValue(ToLoad, value == null ? (Decimal?)null : Convert.ToDecimal(value), null);
				} else if (pi.PropertyType == typeof(Double)) {
					pi.SetValue(ToLoad, Convert.ToDouble(value), null);
				} else if (pi.PropertyType == typeof(Double?)) {
					pi.SetValue(ToLoad, value == null ? (Double?)null : Convert.ToDouble(value), null);
				} else if (pi.PropertyType == typeof(Int32)) {
					pi.SetValue(ToLoad, Convert.ToInt32(value), null);
				} else if (pi.PropertyType == typeof(Int32?)) {
					pi.SetValue(ToLoad, value == null ? (Int32?)null : Convert.ToInt32(value), null);
				} else if (pi.PropertyType == typeof(Byte[])) {
					pi.SetValue(ToLoad, (Byte[])value, null);
				} else {
					// Any other property type stops the load with an exception; properties set
					// before it keep their new values.
					throw new Exception("Invalid type " + pi.PropertyType.Name);
				}
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Closes the connection and ignores failures; the instance still reopens it on its next
		/// data call.
		/// </summary>
		public void Dispose() {
			try {
				CloseConnection();
			} catch {
			}
		}

		void IDisposable.Dispose() {
			Dispose();
		}
		#endregion
	}

}
