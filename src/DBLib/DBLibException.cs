/*
 * Wraps a database failure so the SQL text and parameter values travel with it: the message joins
 * the inner message, SQL and parameters between separator lines, and ToString and StackTrace
 * append SQL and parameters again.
 */
using System;
using System.Data.Common;

namespace cz.belletix.db
{
    /// <summary>
    /// Extend Exceptionů, které načítají dodatečné informace z třídy DB
    /// </summary>
    public class DBLibException : Exception
    {
        string mSql;
        public string Sql
        {
            get { return mSql; }
            set { mSql = value; }
        }
        public string ParValues
        {
            get{return mParValues;}
            set{mParValues=value;}
        }
        /// <summary>
        /// Stays empty when no parameter collection is given.
        /// </summary>
        string mParValues="";

        public DBLibException(string sql, ParameterCollection pc, Exception inner) :
            base((inner != null ? inner.Message : "") + "\r\n----------\r\n" + sql + "\r\n----------\r\n" + (pc != null? pc.ToString() : ""), inner)
        {
            mSql = sql;
            if (pc != null)
            {
                mParValues = pc.ToString();
            }
        }

        public override string ToString()
        {
            return base.ToString() + "\r\n" + Sql + "\r\n" + ParValues;
        }

        public override string StackTrace
        {
            get
            {
                return base.StackTrace + "\r\n" + Sql + "\r\n" + ParValues;
            }
        }

    }
}
