// Stand-in for System.Data.OracleClient's OracleCommand, OracleParameter and OracleDataAdapter:
// turns Oracle calls into MariaDB ones (":name" binds, ALTER SESSION, stored procedures and functions).
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.OracleClient
{
    public class OracleCommand : DbCommand
    {
        // string literals and quoted names are kept; ":name" becomes "@name " (MySqlConnector would read on past a dot); words that MariaDB reserves and Oracle does not get quoted;
        // "sysdate + n" adds n days
        static readonly Regex Tokens = new Regex(@"'(?:[^']|'')*'|""[^""]*""|:(\w+)|\b(sql)\b|\bsysdate\s*\+\s*([\w.:]+(?:\s*[*/]\s*[\w.:]+)*)",
            RegexOptions.IgnoreCase);
        static readonly Regex AlterSession = new Regex(@"^\s*alter\s+session\s+set\s+(\w+)\s*=\s*(.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        readonly OracleParameterCollection parameters = new OracleParameterCollection();

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public override bool DesignTimeVisible { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameters;
        protected override DbParameter CreateDbParameter() => new OracleParameter();
        /// <summary>
        /// Cancel does nothing in this stub, unlike System.Data.OracleClient, whose Cancel tries to
        /// stop a running command.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }

        public override object ExecuteScalar() => Build().ExecuteScalar();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Build().ExecuteReader(behavior);

        public override int ExecuteNonQuery()
        {
            MySqlCommand command = Build();
            if (CommandType != CommandType.StoredProcedure) return command.ExecuteNonQuery();
            // the last result set holds the ReturnValue and Output values, in the order of OutParameters
            List<DbParameter> outs = OutParameters.ToList();
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                do
                {
                    // Output and ReturnValue parameters get values only from a result set with
                    // exactly as many columns as there are such parameters, whereas the real
                    // OracleCommand fills them from the call itself.
                    if (outs.Count > 0 && reader.FieldCount == outs.Count && reader.Read())
                        for (int i = 0; i < outs.Count; i++) outs[i].Value = reader.GetValue(i);
                } while (reader.NextResult());
            }
            return -1;
        }

        IEnumerable<DbParameter> OutParameters =>
            parameters.Items.Where(p => p.Direction == ParameterDirection.ReturnValue)
                .Concat(parameters.Items.Where(p => p.Direction == ParameterDirection.Output || p.Direction == ParameterDirection.InputOutput));

        MySqlCommand Build()
        {
            var command = new MySqlCommand { Connection = ((OracleConnection)Connection).Inner, CommandTimeout = CommandTimeout };
            foreach (DbParameter p in parameters.Items)
            {
                if (p.Direction == ParameterDirection.Input || p.Direction == ParameterDirection.InputOutput)
                    command.Parameters.AddWithValue("@" + p.ParameterName, p.Value ?? DBNull.Value);
            }
            command.CommandText = CommandType == CommandType.StoredProcedure ? ProcedureCall() : Translate(CommandText);
            return command;
        }

        /// <summary>
        /// Only binds, the word sql, sysdate arithmetic and ALTER SESSION are rewritten; all other
        /// Oracle syntax reaches MariaDB unchanged.
        /// </summary>
        static string Translate(string sql)
        {
            Match alter = AlterSession.Match(sql);
            if (alter.Success) return $"CALL set_session_value('{alter.Groups[1].Value}', {alter.Groups[2].Value})";
            return Tokens.Replace(sql, m => m.Groups[1].Success ? "@" + m.Groups[1].Value + " " : m.Groups[2].Success ? "\"" + m.Value + "\""
                // Oracle's DATE keeps whole seconds
                : m.Groups[3].Success ? $"sysdate + interval round(({Translate(m.Groups[3].Value)}) * 86400) second" : m.Value);
        }

        // a function (with a ReturnValue parameter) is selected; a procedure is called, its Output parameters read back from user variables
        string ProcedureCall()
        {
            string Arg(DbParameter p) => p.Direction == ParameterDirection.Input ? "@" + p.ParameterName : "@out_" + p.ParameterName;
            List<DbParameter> args = parameters.Items.Where(p => p.Direction != ParameterDirection.ReturnValue).ToList();
            string call = CommandText + "(" + string.Join(", ", args.Select(Arg)) + ")";
            if (parameters.Items.Any(p => p.Direction == ParameterDirection.ReturnValue)) return "SELECT " + call + " FROM dual";
            List<DbParameter> outs = args.Where(p => p.Direction != ParameterDirection.Input).ToList();
            string sets = string.Concat(outs.Select(p => $"SET {Arg(p)} = " + (p.Direction == ParameterDirection.InputOutput ? "@" + p.ParameterName : "NULL") + "; "));
            return sets + "CALL " + call + (outs.Count > 0 ? "; SELECT " + string.Join(", ", outs.Select(Arg)) + " FROM dual" : "");
        }
    }

    public class OracleParameter : DbParameter
    {
        DbType? dbType;

        // a DbType that was not set is taken from the Value
        public override DbType DbType { get => dbType ?? FromValue(Value); set => dbType = value; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() => dbType = null;

        static DbType FromValue(object value) => value switch
        {
            int _ => DbType.Int32, long _ => DbType.Int64, decimal _ => DbType.Decimal, double _ => DbType.Double,
            DateTime _ => DbType.DateTime, byte[] _ => DbType.Binary, _ => DbType.AnsiString,
        };
    }

    public class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }
    }

    /// <summary>
    /// This collection is internal here and offers only the DbParameterCollection members, without
    /// the typed Add overloads of the real OracleParameterCollection.
    /// </summary>
    class OracleParameterCollection : DbParameterCollection
    {
        internal readonly List<DbParameter> Items = new List<DbParameter>();

        public override int Count => Items.Count;
        public override object SyncRoot => Items;
        public override int Add(object value) { Items.Add((DbParameter)value); return Items.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() => Items.Clear();
        public override bool Contains(object value) => Items.Contains(value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => Items.GetEnumerator();
        public override int IndexOf(object value) => Items.IndexOf((DbParameter)value);
        public override int IndexOf(string parameterName) => Items.FindIndex(p => p.ParameterName == parameterName);
        public override void Insert(int index, object value) => Items.Insert(index, (DbParameter)value);
        public override void Remove(object value) => Items.Remove((DbParameter)value);
        public override void RemoveAt(int index) => Items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => Items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => Items[index];
        protected override DbParameter GetParameter(string parameterName) => Items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => Items[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => Items[IndexOf(parameterName)] = value;
    }
}
