/*
 * Checks that DatabaseTraceListener writes trace output from both providers into the trace table
 * of a second connection. One connection runs a query with tracing on while the listener,
 * registered in the process-wide Trace.Listeners, records into the other. After the listener is
 * removed, the test reads the rows back under a per-run name.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using cz.belletix.db;
using Xunit;
using static DBLib.Tests.JobsTests;

namespace DBLib.Tests
{
    // Trace listeners are shared by the whole process: these tests run alone.
    [CollectionDefinition("trace", DisableParallelization = true)]
    public class TraceCollection
    {
    }

    [Collection("trace")]
    public class TraceTests
    {
        [Theory, InlineData("ORACLE"), InlineData("MSSQL")]
        public void TracesIntoTraceTable(string provider)
        {
            var traced = Servers.Open(provider);
            var target = Servers.Open(provider);
            // The random suffix keeps rows from earlier runs and from the other provider out of
            // the query below.
            string name = provider + Guid.NewGuid().ToString("N").Substring(0, 8);
            var listener = new DatabaseTraceListener(target, name);
            Trace.Listeners.Add(listener);
            try
            {
                traced.IsTrace = true;
                traced.IDUser = 77;
                // Oracle needs from dual for a select without a table.
                traced.GetResult("select 'x,y'" + (provider == "MSSQL" ? "" : " from dual"), null);
                listener.WriteLine("free text");
                listener.WriteLine("one, two, three, four, five, six, seven, eight");
            }
            finally
            {
                // Removing it in finally keeps a failed test from leaving the listener in the
                // shared list.
                Trace.Listeners.Remove(listener);
            }
            DataRow[] rows = target.GetDataTable("select operation, iduser, sql, pc, message, created from trace where name = @name", Params(target, "name", name)).Rows.Cast<DataRow>().ToArray();
            Assert.Contains(rows, r => r["operation"].Equals("GetResult") && ((string)r["sql"]).StartsWith("select 'x,y'") && Convert.ToInt64(r["iduser"]) == 77);
            Assert.Contains(rows, r => r["operation"] == DBNull.Value && r["message"].Equals("free text") && r["created"] is DateTime);
            Assert.Contains(rows, r => r["operation"] == DBNull.Value && r["message"].Equals("one, two, three, four, five, six, seven, eight"));
            Assert.Contains(rows, r => r["operation"].Equals("OpenConnection") && r["pc"] == DBNull.Value);
        }
    }
}
