/*
 * Checks SQLLib against the SQL Server test server for bind rewriting, id generation, transactions
 * and hierarchy reads. Each test fills its own table through Servers.Items, so the tests share no
 * rows. Results are read back with the Ids, Params and Lines helpers imported from JobsTests.
 */
using System.Data;
using System.Linq;
using cz.belletix.db;
using Xunit;
using static DBLib.Tests.JobsTests;

namespace DBLib.Tests
{
    // Where SQLLib's code differs from OracleLib's, against the SQL Server stand-in.
    public class SqlServerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test opens its own connection.
        /// </summary>
        readonly cz.belletix.db.DBLib db = Servers.Open("MSSQL");

        [Fact]
        public void RewritesColonBindsAndArrays()
        {
            Assert.IsType<SQLLib>(db);
            Servers.Items(db, "ms_read", (1, "a", null), (2, "b", null), (3, "c", null));
            var pc = new ParameterCollection(db);
            pc.AddArray("ids", 1L, 3L);
            pc.Add("name", "c");
            // Ids 1 and 3 match the array, and name <> 'c' drops 3, leaving only 1.
            Assert.Equal(new[] { 1L }, Ids(db, "select id from ms_read where id in (:ids) and name <> :name", pc));
            // The colon inside the literal '12:30' must come back unchanged while :name is still
            // bound.
            Assert.Equal("12:30", db.GetResult("select '12:30' from ms_read where name = :name", Params(db, "name", "c")));
        }

        [Fact]
        public void GetsNewIds()
        {
            long first = db.IdGen("ms_items", "Item");
            Assert.True(db.IdGen("ms_items", null) > first);
        }

        [Fact]
        public void RollsBackAndCommitsChanges()
        {
            Servers.Items(db, "ms_change");
            db.BeginTransaction();
            db.ExecuteNonQuery("insert into ms_change (id, name) values (1, 'rolled back')");
            db.RollbackTransaction();
            db.BeginTransaction();
            ParameterCollection pc = Params(db, "id", 2L);
            pc.Add("name", "kept");
            Assert.Equal(1, db.ExecuteNonQuery("insert into ms_change (id, name) values (@id, @name)", pc));
            db.CommitTransaction();
            Assert.Equal("kept", db.GetResult("select name from ms_change", null));

            db.BeginTransaction();
            // Id 2 was committed above, so this insert fails. The test expects the failure to
            // leave no transaction open and the committed row in place.
            var ex = Assert.Throws<DBLibException>(() => db.ExecuteNonQuery("insert into ms_change (id) values (2)"));
            Assert.Contains("duplicate key", ex.Message);
            Assert.False(db.IsTransactionOpen);
            Assert.Equal(1, db.GetLongResult("select count(*) from ms_change", null));
        }

        [Fact]
        public void ReadsTreeFromStartValue()
        {
            Servers.Items(db, "ms_tree", (1, "root", null), (2, "b", 1), (3, "a", 1), (4, "b1", 2), (5, "other", null));
            // Starting at id 1, root is level 1 and its children follow by name, so a comes before
            // b, with b1 under b at level 3. Row 5 is another root and is never reached.
            DataTable tree = db.GetHierarchy("select id, name, parent_id from ms_tree", null, "order by name", "id", "parent_id", 1L);
            Assert.Equal(new[] { "1 root", "2 a", "2 b", "3 b1" }, Lines(tree));
        }
    }
}
