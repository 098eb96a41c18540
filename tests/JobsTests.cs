using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using cz.belletix.db;
using cz.belletix.db.Condition;
using cz.belletix.db.Mapping;
using Xunit;
using Equals = cz.belletix.db.Condition.Equals;

namespace DBLib.Tests
{
    [Table("ora_items", "id")]
    public class Item
    {
        [Column("name")] public string Name { get; set; }
        [Column("amount")] public decimal? Amount { get; set; }
        [Column("created")] public DateTime? Created { get; set; }
    }

    // One test for each job, on the Oracle provider against the MariaDB stand-in (some on both providers).
    public class JobsTests
    {
        [Fact]
        public void OpensByProviderNameWithInitCommand()
        {
            using (var db = cz.belletix.db.DBLib.CreateDBLib("oracle", "ALTER SESSION SET NLS_SORT = 'XCZECH'", Servers.Oracle))
            {
                Assert.IsType<OracleLib>(db);
                Assert.Equal("XCZECH", db.GetResult("select sys_context('USERENV', 'NLS_SORT') from dual", null));
                Assert.Equal("XCZECH", db.GetResult("select sys_context('USERENV', 'NLS_SORT') from dual", null));
            }
            Assert.IsType<OracleLibSeq>(Servers.Open("ORACLESEQ"));
            Assert.Equal("global_seq", new OracleLibSeq(Servers.Oracle, "global_seq").SequenceName);
            using (var db = cz.belletix.db.DBLib.CreateDBLib("DBLib.dll, cz.belletix.db.OracleLibSeq", "", Servers.Oracle))
            {
                Assert.Equal("cz.belletix.db.OracleLibSeq", db.GetType().FullName);
                Assert.Equal(1, db.GetLongResult("select 1 from dual", null));
            }
            Assert.Throws<Exception>(() => cz.belletix.db.DBLib.CreateDBLib("DB2", "", Servers.Oracle));
        }

        [Fact]
        public void ReadsRowsWithNamedAndArrayParameters()
        {
            var db = Servers.Open("ORACLE");
            Servers.Items(db, "ora_read", (1, "a", null), (2, "b", null), (3, "c", null), (4, "d", null));
            var pc = new ParameterCollection(db);
            pc.AddArray("ids", 1L, 3L, 4L);
            pc.Add("name", "d");
            DataTable dt = db.GetDataTable("items", "select name from ora_read where id in (@ids) and name <> :name order by id", pc);
            Assert.Equal("items", dt.TableName);
            Assert.Equal(new[] { "a", "c" }, dt.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
            var filled = new DataTable("filled");
            db.FillDataTable(filled, "select * from ora_read", null);
            Assert.Equal(4, filled.Rows.Count);
            Assert.Single(db.GetDataTable("select * from ora_read where id = @id", Params(db, "id", 2L)).Rows);
            Assert.Equal("b@b.cz", db.GetResult("select name || '@b.cz' from ora_read where id = @id", Params(db, "id", 2L)));
        }

        [Theory, InlineData("ORACLE"), InlineData("MSSQL")]
        public void ReadsOnePage(string provider)
        {
            var db = Servers.Open(provider);
            Servers.Items(db, "page_" + provider, (1, "e", null), (2, "d", null), (3, "c", null), (4, "b", null), (5, "a", null));
            DataTable page = db.GetDataTable("select id, name from page_" + provider, null, "name", 2, 3);
            Assert.Equal(new[] { "b", "c", "d" }, page.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
        }

        [Fact]
        public void ReadsOneValue()
        {
            var db = Servers.Open("ORACLE");
            Assert.Equal("abc", db.GetObject("select 'abc' from dual", null));
            Assert.Equal("42", db.GetResult("select @v from dual", Params(db, "v", 42)));
            Assert.Equal(42L, db.GetLongResult("select 42 from dual", null));
            Assert.Equal(long.MinValue, db.GetLongResult("select 'x' from dual", null));
            Assert.Equal(12.5m, db.GetDecimalResult("select 12.5 from dual", null));
            Assert.Equal(string.Empty, db.GetResult("select null from dual where 1 = 0", null));
        }

        [Fact]
        public void ChangesDataInTransactionsAndJournalsThem()
        {
            var db = Servers.Open("ORACLE");
            Servers.Items(db, "ora_change");
            var journal = new List<cz.belletix.db.DBLib.JournalEventType>();
            db.OnJournalEvent += (sender, type, sql, pc) => journal.Add(type);

            Assert.True(db.BeginTransaction());
            Assert.True(db.IsTransactionOpen);
            db.ExecuteNonQuery("insert into ora_change (id, name) values (1, 'rolled back')");
            db.RollbackTransaction();
            Assert.False(db.IsTransactionOpen);
            Assert.Equal(1, db.ExecuteNonQuery("insert into ora_change (id, name) values (2, 'single')", null));
            db.BeginTransaction();
            db.ExecuteNonQuery("update ora_change set name = 'committed' where id = 2");
            db.CommitTransaction();
            db.TryRollbackTransaction();

            Assert.Equal("committed", db.GetResult("select name from ora_change where id = 2", null));
            Assert.Equal(1, db.GetLongResult("select count(*) from ora_change", null));
            Assert.Equal(new[] { "BeginTransaction", "ExecuteNonQuery", "Rollback", "BeginTransaction", "ExecuteNonQuery", "Commit",
                "BeginTransaction", "ExecuteNonQuery", "Commit" }, journal.Select(j => j.ToString()));
        }

        [Fact]
        public void CallsStoredProcedure()
        {
            var db = Servers.Open("ORACLE");
            Servers.Items(db, "ora_proc");
            db.ExecuteNonQuery("create or replace procedure ora_add_item(p_id number, p_name varchar2) as begin insert into ora_proc (id, name) values (p_id, p_name); end;");
            var pc = new ParameterCollection(db);
            pc.Add("p_id", 7L);
            pc.Add("p_name", "seven");
            db.ExecuteProcedure("ora_add_item", pc);
            Assert.Equal("seven", db.GetResult("select name from ora_proc where id = 7", null));
        }

        [Fact]
        public void GetsNewIds()
        {
            var db = Servers.Open("ORACLE");
            long first = db.IdGen("ora_items", "Item");
            Assert.True(db.IdGen("ora_items", "") > first);
            var seq = Servers.Open("ORACLESEQ");
            long next = seq.IdGen("any", "any");
            Assert.Equal(next + 1, seq.GetLongResult("select global_seq.nextval from dual", null));
        }

        [Fact]
        public void SavesAndLoadsRecords()
        {
            var db = Servers.Open("ORACLE");
            Servers.Items(db, "ora_items");
            var created = new DateTime(2026, 3, 4, 5, 6, 7);
            long id = db.InsertOrUpdateRecord(new Item { Name = "mapped", Amount = 1.25m, Created = created }, 0, false);
            var loaded = new Item();
            db.LoadRecord(loaded, id);
            Assert.Equal(("mapped", 1.25m, created), (loaded.Name, loaded.Amount, loaded.Created));

            var pc = new ParameterCollection(db);
            pc.Add("name", "renamed");
            Assert.Equal(id, db.InsertOrUpdateRecord("ora_items", "Item", "id", id, pc));
            DataRow row = db.GetDataTable("select * from ora_items where id = @id", Params(db, "id", id)).Rows[0];
            Assert.Equal("renamed", row["name"]);
            long copy = db.InsertOrUpdateRecord("ora_items", "Item", "id", 0, true, row);
            Assert.NotEqual(id, copy);
            db.LoadRecord(loaded, copy);
            Assert.Equal(("renamed", 1.25m, created), (loaded.Name, loaded.Amount, loaded.Created));
            Assert.Throws<Exception>(() => db.LoadRecord(loaded, -1));
        }

        [Fact]
        public void ReadsTreeInHierarchicalOrder()
        {
            var db = Servers.Open("ORACLE");
            Servers.Items(db, "ora_tree", (1, "root", null), (2, "b", 1), (3, "a", 1), (4, "b1", 2), (5, "other", null), (6, "a1", 3));
            DataTable all = db.GetHierarchy("select id, name, parent_id from ora_tree", null, "order by name", "id", "parent_id", DBNull.Value);
            Assert.Equal(new[] { "1 other", "1 root", "2 a", "3 a1", "2 b", "3 b1" }, Lines(all));
            DataTable fromTwo = db.GetHierarchy("select id, name, parent_id from ora_tree", null, "order by name", "id", "parent_id", 2L);
            Assert.Equal(new[] { "1 b", "2 b1" }, Lines(fromTwo));
            DataTable rooted = db.GetHierarchy("select id, name, parent_id from ora_tree where parent_id is null", new ParameterCollection(db),
                "select id, name, parent_id from ora_tree", new ParameterCollection(db), "id", "parent_id");
            Assert.Equal(new[] { "1 root", "2 b", "3 b1", "2 a", "3 a1", "1 other" }, Lines(rooted));
        }

        [Theory, InlineData("ORACLE"), InlineData("MSSQL")]
        public void DatabaseTimeStaysTheSameInTransaction(string provider)
        {
            var db = Servers.Open(provider);
            Assert.True(Math.Abs((db.GetDatabaseTime() - DateTime.Now).TotalMinutes) < 5);
            db.BeginTransaction();
            DateTime first = db.GetDatabaseTime();
            System.Threading.Thread.Sleep(1100);
            Assert.Equal(first, db.GetDatabaseTime());
            db.CommitTransaction();
            Assert.True(db.GetDatabaseTime() > first);
        }

        [Fact]
        public void BuildsCopiesAndSerializesParameters()
        {
            var db = Servers.Open("ORACLE");
            db.LanguageCode = "cs";
            var pc = new ParameterCollection(db);
            pc.Add("n", 5);
            pc.Add("empty", "");
            pc.AddArray("ids", 1L, 2L);
            pc.AddLanguageCode("lang");
            pc.AddDatabaseTime("now");
            pc.Add("m", 3.25m);
            pc.Add("d", 2.5d);
            pc.Add("bytes", new byte[] { 1, 2 });
            pc.Add("c", 'c');
            pc.Add("out", "").Direction = ParameterDirection.InputOutput;
            pc.Add("sized", "s").Size = 10;
            Assert.Equal("n|Int32|5", pc.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)[0]);
            string sql = "select concat_ws(',', @n, coalesce(@empty, 1), @ids, @lang, case when @now is not null then 1 end) from dual";
            Assert.Equal("5,1,1,2,cs,1", db.GetResult(sql, pc));
            Assert.Equal(pc.GetSerialized(), pc.Clone().GetSerialized());
            var copy = new ParameterCollection(db);
            copy.FillFromSerialized(pc.GetSerialized());
            Assert.Equal(pc.GetSerialized(), copy.GetSerialized());
            Assert.Equal(pc.ToString(), copy.ToString());
            Assert.Equal("5,1,1,2,cs,1", db.GetResult(sql, copy));
        }

        [Fact]
        public void QueriesWithConditions()
        {
            var db = Servers.Open("ORACLE");
            Servers.Items(db, "ora_cond", (1, "Žluťoučký", null), (2, "kůň", 1), (3, "pěl", 1), (4, "ódy", 2), (5, null, 2));
            var where = new And(new GreaterEqual("t.id", 1), new Lower("id", 5), new LowerEqual("id", 4), new NotEquals("id", 3),
                new Or(new Equals("parent_id", 1L), new Like("name", "ó%"), new AlwaysFalse()),
                new In("t.id", new long[] { 1, 2, 4 }), new NotIn("t.id", 9L), new Between("t.id", 2, 4), new AlwaysTrue());
            var pc = new ParameterCollection(db);
            where.AddParameters(pc);
            Assert.Equal(new[] { 2L, 4L }, Ids(db, "select id from ora_cond t where" + where.GetFullTerm(true) + "order by id", pc));

            var sub = new Greater("parent_id", 1L) { SubSelect = "id in (select parent_id from ora_cond where " };
            var normalized = new LikeNormalized("name", "Žluť%");
            var either = new Or(sub, normalized);
            pc = new ParameterCollection(db);
            either.AddParameters(pc);
            Assert.Equal(new[] { 1L, 2L }, Ids(db, "select id from ora_cond where" + either.GetFullTerm(true) + "order by id", pc));
            Assert.Equal(4, new And(sub, new Or(normalized, new AlwaysTrue())).AllConditions.Count);
        }

        [Fact]
        public void TimesSqlAsHtml()
        {
            var db = Servers.Open("ORACLE");
            db.IsSqlTrace = true;
            db.GetResult("select 1 from dual", null);
            db.GetDataTable("named", "select @x from dual", Params(db, "x", 3));
            string html = db.SqlTrace.ToHtml();
            Assert.Contains("<b>GetResult (", html);
            Assert.Contains("select 1 from dual<br/>", html);
            Assert.Contains("<b>named (", html);
            Assert.Contains("x|Int32|3<br/>", html);
            Assert.Contains("Total: <b>", html);
            Assert.True(db.SqlTrace.ElapsedTime >= TimeSpan.Zero);
        }

        [Fact]
        public void FailingCallTellsWhatFailed()
        {
            var db = Servers.Open("ORACLE");
            db.BeginTransaction();
            var ex = Assert.Throws<DBLibException>(() => db.GetDataTable("select * from no_such_table where id = @id", Params(db, "id", 1)));
            Assert.Contains("no_such_table", ex.Message);
            Assert.Equal("select * from no_such_table where id = @id", ex.Sql);
            Assert.Equal("id|Int32|1", ex.ParValues);
            Assert.False(db.IsTransactionOpen);
        }

        [Fact]
        public void TagsSessionWithUserModuleAndAction()
        {
            var db = Servers.Open("ORACLE");
            db.IDUser = 15;
            db.ModuleName = "orders";
            db.ActionName = "list";
            Assert.Equal("15|orders|list", db.GetResult("select sys_context('USERENV', 'CLIENT_INFO') || '|' || sys_context('USERENV', 'MODULE') || '|' || sys_context('USERENV', 'ACTION') from dual", null));
        }

#pragma warning disable 618
        [Theory, InlineData("ORACLE"), InlineData("MSSQL")]
        public void GivesProviderSqlPieces(string provider)
        {
            var db = Servers.Open(provider);
            bool oracle = db is OracleLib;
            string dual = oracle ? " from dual" : "";
            Servers.Items(db, "pieces_" + provider, (1, "Brno", null));
            Assert.Equal("Brno-Brno", db.GetResult("select " + db.GetConcatString("name", "'-'", "name") + " from pieces_" + provider, null));
            DataRow row = db.GetDataTable("select " + db.GetSYSDATE() + " now, " + db.GetSYSDATE(5) + " later, " + db.GetSYSDATE() + " + 1 tomorrow, "
                + db.GetDateStringFormat(new DateTime(2024, 2, 29, 13, 14, 15)) + " given, '" + db.ConvertToStringDB("it's") + "' quoted" + dual, null).Rows[0];
            DateTime now = (DateTime)row["now"];
            // T-SQL's 5/24/60/60 is 0 days
            Assert.InRange(((DateTime)row["later"] - now).TotalSeconds, oracle ? 5 : 0, oracle ? 6 : 1);
            Assert.InRange(((DateTime)row["tomorrow"] - now).TotalHours, 24, 24.001);
            Assert.Equal(new DateTime(2024, 2, 29, 13, 14, 15), row["given"]);
            Assert.Equal("it's", row["quoted"]);
        }
#pragma warning restore 618

        internal static ParameterCollection Params(cz.belletix.db.DBLib db, string name, object value)
        {
            var pc = new ParameterCollection(db);
            pc.Add(name, value);
            return pc;
        }

        internal static long[] Ids(cz.belletix.db.DBLib db, string sql, ParameterCollection pc) =>
            cz.belletix.db.DBLib.GetArray(db.GetDataTable(sql, pc), "id");

        internal static string[] Lines(DataTable tree) =>
            tree.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["level"]) + " " + r["name"]).ToArray();
    }
}
