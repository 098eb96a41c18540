using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using cz.belletix.db;
using cz.belletix.db.Condition;
using Xunit;
using static DBLib.Tests.JobsTests;

namespace DBLib.Tests
{
    // The rules the jobs rest on, on the Oracle provider against the MariaDB stand-in.
    public class RulesTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own connection object.
        /// </summary>
        readonly cz.belletix.db.DBLib db = Servers.Open("ORACLE");

        [Fact]
        public void ParametersAreTypedAndMinimumOrEmptyValuesAreNull()
        {
            var pc = new ParameterCollection(db);
            // Minimum values, empty strings, "\0", null and text the typed adders cannot parse all
            // have to reach the server as DBNull.
            DbParameter[] nulls =
            {
                pc.Add("i", int.MinValue), pc.Add("l", long.MinValue), pc.Add("d", DateTime.MinValue), pc.Add("s", ""), pc.Add("z", "\0"),
                pc.Add("c", '\0'), pc.Add("m", decimal.MinValue), pc.Add("f", double.MinValue), pc.Add("o", (object)null), pc.Add("b", (byte[])null),
                pc.AddInt("ti", "x"), pc.AddLong("tl", null), pc.AddDecimal("tm", ""), pc.AddDouble("tf", "?"), pc.AddDateTime("td", "never"),
            };
            Assert.All(nulls, p => Assert.Equal(DBNull.Value, p.Value));
            // AddLong parses the text, so "12" becomes an Int64 of 12.
            Assert.Equal((DbType.Int64, (object)12L), Typed(pc.AddLong("x", "12")));
            Assert.Equal((DbType.Int32, (object)7), Typed(pc.Add("x", (object)7)));
            Assert.Equal((DbType.Decimal, (object)1.5m), Typed(pc.Add("x", (object)1.5m)));
            Assert.Equal((DbType.Double, (object)2.5), Typed(pc.Add("x", (object)2.5)));
            // A char is bound as a one-character string.
            Assert.Equal("a", pc.Add("x", (object)'a').Value);
            // Assert.Throws needs the exact type, so Add must throw a plain Exception for a bool,
            // not a subtype.
            Assert.Throws<Exception>(() => pc.Add("x", (object)true));

            Servers.Items(db, "rule_nulls", (1, "kept", null));
            DataRow row = db.GetDataTable("select * from rule_nulls", null).Rows[0];
            row["name"] = "";
            ParameterCollection fromRow = ParameterCollection.CreateFromDataTable(db, row, "ID");
            // The key column is left out although it is given here as "ID" and the table has "id".
            Assert.Equal(new[] { "name", "amount", "created", "parent_id", "data" }, fromRow.Parameters.Cast<DbParameter>().Select(p => p.ParameterName));
            db.InsertOrUpdateRecord("rule_nulls", "row", "id", 1, fromRow);
            Assert.Equal(1, db.GetLongResult("select count(*) from rule_nulls where name is null and data is null", null));

            var empty = new ParameterCollection(db);
            // An empty array must still give valid SQL, which matches no rows.
            empty.AddArray("ids", new long[0]);
            Assert.Empty(db.GetDataTable("select * from rule_nulls where id in (@ids)", empty).Rows);
        }

        static (DbType, object) Typed(DbParameter p) => (p.DbType, p.Value);

        [Fact]
        public void SerializedParametersComeBackWithTypesValuesAndDirections()
        {
            var pc = new ParameterCollection(db);
            pc.Add("bytes", new byte[] { 1, 2, 255 });
            // The UTC and the unspecified time are compared with their Kind, which must come back
            // unchanged.
            pc.Add("time", new DateTime(2026, 5, 6, 7, 8, 9, DateTimeKind.Utc));
            pc.Add("local", new DateTime(2026, 5, 6, 7, 8, 9));
            pc.Add("long", 1L << 40);
            pc.Add("int", -3);
            pc.Add("double", 0.25);
            pc.Add("decimal", 10.01m);
            pc.Add("text", "<&\"'>").Direction = ParameterDirection.InputOutput;
            pc.Add("none", "");
            pc.AddArray("multi", 1L, "two", 3.5m);
            var copy = new ParameterCollection(db);
            copy.FillFromSerialized(pc.GetSerialized());
            Assert.Equal(pc.Parameters.Cast<DbParameter>().Select(p => (p.ParameterName, p.Value, (p.Value as DateTime?)?.Kind)),
                copy.Parameters.Cast<DbParameter>().Select(p => (p.ParameterName, p.Value, (p.Value as DateTime?)?.Kind)));
            Assert.Equal(ParameterDirection.InputOutput, copy.Parameters.Cast<DbParameter>().Single(p => p.ParameterName == "text").Direction);
            Assert.Equal(new object[] { 1L, "two", 3.5m }, ((DBMultiParameter)copy.Parameters.Cast<DbParameter>().Last()).Values);

            var unknown = new ParameterCollection(db);
            // The Guid replaces the char value, and the serializer has no type for it, so it
            // throws.
            unknown.Add("c", 'x').Value = Guid.Empty;
            Assert.Throws<Exception>(() => unknown.GetSerialized());
        }

        [Fact]
        public void HierarchyPutsChildrenUnderTheirParentInNodeOrder()
        {
            // Start rows are 3 ("b") and 6 ("z"). Siblings sorted by name desc put z before b, and
            // each child follows its parent one level deeper: 1 z, 2 y, 1 b, 2 a, 3 d.
            Servers.Items(db, "rule_tree", (1, "r", null), (2, "c", 1), (3, "b", 1), (4, "a", 3), (5, "d", 4), (6, "z", null), (7, "y", 6));
            string sql = "select id, name, parent_id from rule_tree";
            var start = new ParameterCollection(db);
            start.Add("first", 3L);
            start.Add("second", 6L);
            DataTable tree = db.GetHierarchy(sql, null, "order by name desc", "id", "parent_id", "select @first from dual union select @second from dual", start);
            Assert.Equal(new[] { "1 z", "2 y", "1 b", "2 a", "3 d" }, Lines(tree));
            // A start id with no row gives an empty table, not an error.
            Assert.Empty(db.GetHierarchy(sql, null, "", "id", "parent_id", 99L).Rows);
        }

        [Fact]
        public void FailingCallRollsBackTheOpenTransaction()
        {
            Servers.Items(db, "rule_tx");
            var journal = new System.Collections.Generic.List<cz.belletix.db.DBLib.JournalEventType>();
            db.OnJournalEvent += (sender, type, sql, pc) => journal.Add(type);
            Action[] failing =
            {
                () => db.ExecuteNonQuery("insert into rule_tx (id) values (1)", null),
                () => db.ExecuteProcedure("no_such_procedure", null),
                () => db.FillDataTable(new DataTable(), "select nothing from rule_tx", null),
                () => db.GetObject("select nothing from rule_tx", null),
            };
            // Each call first inserts a row inside a transaction. A count of 0 afterwards proves
            // that row was rolled back and not only the failing statement. The first call fails on
            // the duplicate id 1.
            foreach (Action call in failing)
            {
                db.BeginTransaction();
                db.ExecuteNonQuery("insert into rule_tx (id) values (1)");
                Assert.Throws<DBLibException>(call);
                Assert.False(db.IsTransactionOpen);
                Assert.Equal(0, db.GetLongResult("select count(*) from rule_tx", null));
            }
            Assert.Equal(cz.belletix.db.DBLib.JournalEventType.Rollback, journal.Last());
        }

        [Fact]
        public void ConditionTermsNameEachParameterOnce()
        {
            var equals = new cz.belletix.db.Condition.Equals("id", "pid", 5);
            Assert.Equal(" (id=@pid) ", equals.GetFullTerm(false));
            var between = new Between("id", 1, 2);
            var notIn = new NotIn("name", new[] { "a", "b" });
            var and = new And(between, new Or(notIn, new AlwaysFalse()));
            var pc = new ParameterCollection(db);
            and.AddParameters(pc);
            string[] names = pc.Parameters.Cast<DbParameter>().Select(p => p.ParameterName).ToArray();
            // minid, maxid, name_0 and name_1 must be four distinct names. AlwaysFalse adds none.
            Assert.Equal(4, names.Distinct().Count());
            Assert.All(names, n => Assert.Contains("@" + n, and.GetFullTerm(false)));
            // The numeric suffixes vary, so they are matched by pattern. AlwaysFalse renders as
            // 1=0.
            Assert.Matches(@"^ \(\( \(id between @minid\d+ and @maxid\d+\)  and  \(\( \(name not in \(@name_0_\d+,@name_1_\d+\)\)  or  \(1=0\) \)\) \)\) $", and.GetFullTerm(true));

            // An empty And renders as always true, and an empty Or renders as nothing.
            Assert.Equal(" (1=1) ", new And().GetFullTerm(true));
            Assert.Equal("", new Or().GetFullTerm(false));
            // The SubSelect text goes before the term, and its parentheses are closed after it.
            equals.SubSelect = "id in (select parent_id from t where ";
            Assert.Equal(" (id in (select parent_id from t where id=@pid)) ", equals.GetFullTerm(false));
        }

        [Fact]
        public void PagesStartAtRowOne()
        {
            Servers.Items(db, "rule_page", (1, "a", null), (2, "b", null), (3, "c", null));
            // from is 1-based: 1 and 2 give the first two rows.
            Assert.Equal(new[] { 1L, 2L }, Ids(db, "select id from rule_page", null, 1, 2));
            // A count past the end returns only the rows that are left.
            Assert.Equal(new[] { 3L }, Ids(db, "select id from rule_page", null, 3, 5));
            Assert.Empty(Ids(db, "select id from rule_page", null, 4, 1));
        }

        static long[] Ids(cz.belletix.db.DBLib db, string sql, ParameterCollection pc, int from, int count) =>
            cz.belletix.db.DBLib.GetArray(db.GetDataTable(sql, pc, "id", from, count), "id");
    }
}
