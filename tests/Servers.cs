/*
 * Gives the tests connections to the local servers and tables to read. Open passes the SQL Server
 * string only for the provider "MSSQL" and the Oracle string for any other. Items drops and
 * recreates a table, choosing column types by whether the connection is an OracleLib, then inserts
 * each row with a fresh ParameterCollection.
 */
using cz.belletix.db;

namespace DBLib.Tests
{
    // The stand-in servers that stubs/start.sh starts on this machine.
    static class Servers
    {
        public const string Oracle = "Data Source=127.0.0.1;Port=3306;User Id=dblib;Password=dblib;Database=dblib";
        public const string SqlServer = "Data Source=127.0.0.1,14330;Initial Catalog=dblib;User ID=dblib;Password=dblib";

        public static cz.belletix.db.DBLib Open(string provider) =>
            cz.belletix.db.DBLib.CreateDBLib(provider, "", provider == "MSSQL" ? SqlServer : Oracle);

        // a fresh table of items (id, name, amount, created, parent_id) holding the given rows
        public static void Items(cz.belletix.db.DBLib db, string table, params (long id, string name, long? parent)[] rows)
        {
            db.ExecuteNonQuery("drop table if exists " + table);
            db.ExecuteNonQuery("create table " + table + (db is OracleLib
                ? " (id number(19) primary key, name varchar2(100), amount number(12, 2), created date, parent_id number(19), data blob)"
                : " (id bigint primary key, name varchar(100), amount numeric(12, 2), created timestamp, parent_id bigint, data bytea)"));
            // Only id, name and parent_id are filled, so amount, created and data stay unset; with
            // no rows the table is left empty.
            foreach (var row in rows)
            {
                var pc = new ParameterCollection(db);
                pc.Add("id", row.id);
                pc.Add("name", row.name);
                pc.AddLong("parent", row.parent);
                db.ExecuteNonQuery("insert into " + table + " (id, name, parent_id) values (@id, @name, @parent)", pc);
            }
        }
    }
}
