/*
 * Writes trace messages as rows of a trace table through a DBLib. Each message is split as a CSV
 * line; with exactly eight fields and a decimal fifth field, the fields go into separate columns,
 * otherwise only the raw message and listener name are stored. Oracle targets take the row time
 * from current_timestamp, others get it as a parameter from AddDatabaseTime.
 */
using System;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Globalization;

namespace cz.belletix.db
{
    /// <summary>
    /// Zaznamenava debug zpravy do databaze
    /// </summary>
    public class DatabaseTraceListener : TraceListener
    {
        DBLib DB;

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="destDatabase">Databaze pro zapis</param>
        /// <param name="name">Jmeno TraceListeneru</param>
        public DatabaseTraceListener(DBLib destDatabase, String name)
            : base(name)
        {
            DB = destDatabase;
        }

        /// <summary>
        /// Metoda pro zápis zprávy do DB
        /// </summary>
        /// <param name="message">Zpráva</param>
        public override void Write(string message)
        {
            // Forwarded with no buffering, so each Write call becomes its own row.
            WriteLine(message);
        }

        /// <summary>
        /// Metoda pro zápis zprávy do DB
        /// </summary>
        /// <param name="message">Zpráva</param>
        public override void WriteLine(string message)
        {
            String[] fields = SplitCSV(message);
            decimal time;
            // An empty message splits into one empty field and so takes the raw branch;
            // InvariantCulture makes "0.25" parse the same on any server locale.
            if (fields.Length != 8 || !Decimal.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out time))
            {

                ParameterCollection pc = new ParameterCollection(DB);

                pc.Add("msg", message);
                pc.Add("name", Name);

                // Branches on the concrete DBLib type: OracleLib gets current_timestamp in SQL,
                // any other gets a dt parameter.
                if (DB is OracleLib)
                {
                    DB.ExecuteNonQuery("insert into trace (created,name,message) values (current_timestamp,@name,@msg)", pc);
                }
                else
                {
                    pc.AddDatabaseTime("dt");
                    DB.ExecuteNonQuery("insert into trace (created,name,message) values (@dt,@name,@msg)", pc);
                }
            }
            else
            {
                ParameterCollection pc = new ParameterCollection(DB);

                pc.Add("msg", message);
                pc.Add("name", Name);

                // Drops a leading colon and spaces so ": 123" becomes "123" before being read as a
                // long.
                if (fields[0].StartsWith(":"))
                {
                    fields[0] = fields[0].Substring(1).Trim();
                }
                // Field order is hash, ticks, operation, iduser, time, sql, pc, exception; for
                // "1,2,op,7,0.25,q,h,e" hash is 1, ticks 2, iduser 7 and time 0.25, and the whole
                // message still goes into the message column.
                pc.AddLong("hash", fields[0]);
                pc.AddLong("ticks", fields[1]);
                pc.AddString("operation", fields[2]);
                pc.AddLong("iduser", fields[3]);
                pc.Add("time", time);
                pc.Add("sql", fields[5]);
                pc.Add("pc", fields[6]);
                pc.Add("exception", fields[7]);

                if (DB is OracleLib)
                {
                    DB.ExecuteNonQuery("insert into trace (created,name,message,hash,ticks,operation,iduser,time,sql,pc,exception) values (current_timestamp,@name,@msg,@hash,@ticks,@operation,@iduser,@time,@sql,@pc,@exception)", pc);
                }
                else
                {
                    pc.AddDatabaseTime("dt");
                    DB.ExecuteNonQuery("insert into trace (created,name, message,hash,ticks,operation,iduser,time,sql,pc,exception) values (@dt,@name,@msg,@hash,@ticks,@operation,@iduser,@time,@sql,@pc,@exception)", pc);
                }
            }
        }

        /// <summary>
        /// Metoda pro rozdeleni vstupniho retezce na jednotlive sloupce dle pravidel sableny CSV.
        /// </summary>
        /// <param name="line">Vstupni retezec</param>
        /// <returns>pole retezcu</returns>
        protected static string[] SplitCSV(string line)
        {
            RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace;
            // Each match is an optional leading comma plus either a quoted field, where a doubled
            // quote stands for an embedded one, or a run of non-comma characters.
            Regex rx = new Regex("(?:^|,)(\\\"(?:[^\\\"]+|\\\"\\\")*\\\"|[^,]*)", options);
            MatchCollection mc = rx.Matches(line);
            string[] result = new string[mc.Count];

            int j = 0;
            foreach (Match m in mc)
                result[j++] = m.Groups[0].Value.Trim(new char[] { '"' }).Trim(new char[] { ',' }).Trim(new char[] { '"' }).Trim();

            return result;
        }
    }
}
