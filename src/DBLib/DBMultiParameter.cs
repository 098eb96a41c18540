/*
 * Holds a list of values under one name so one logical parameter can expand into several real
 * ones. GetInString builds the matching comma-separated placeholder list and GetParameters creates
 * the provider parameters named name_0, name_1 and so on, through a ParameterCollection bound to
 * the owning DBLib; FillCommandParameters adds those in place of this object. Value renders the
 * values comma-joined for display and Size is their count, while most other DbParameter members
 * throw. Names in GetInString and GetParameters come from the same GetName, so placeholders and
 * parameters match by index.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;
using System.Data;

namespace cz.belletix.db
{
    /// <summary>
    /// Trida pouzivajici se ve spolupraci s tridou ParameterCollection a FillCommandParameters
    /// slouzi pro to, aby se vyplnovaly Array parametry
    /// </summary>
    public class DBMultiParameter : DbParameter
    {
        /// <summary>
        /// Owner used to create the real parameters in GetParameters.
        /// </summary>
        DBLib DB;
        private string mName;
        public override string ParameterName
        {
            get { return mName; }
            set { mName = value; }
        }

        private List<object> parValues = new List<object>();

        public DBMultiParameter(DBLib DB, string Name, params object[] values)
        {
            this.DB = DB;
            mName = Name;

            foreach (object o in values)
            {
                parValues.Add(o);
            }
        }
        /// <summary>
        /// Needed because a long[] does not convert to object[], so the params object[] overload
        /// would receive the whole array as a single value.
        /// </summary>
        public DBMultiParameter(DBLib DB, string Name, params long[] values)
        {
            this.DB = DB;
            mName = Name;

            foreach (long o in values)
            {
                parValues.Add(o);
            }
        }

        public string GetInString(string paramPrefix)
        {
            StringBuilder CL = new StringBuilder();
            for (int i = 0; i < parValues.Count; i++)
            {
                if (i > 0) CL.Append(", ");
                CL.Append(paramPrefix);
                CL.Append(GetName(i));
            }
            return CL.ToString();
        }
        private string GetName(int num)
        {
            return mName + "_" + num;
        }

        public DbParameter[] GetParameters()
        {
            ParameterCollection pc = new ParameterCollection(DB);
            for (int i = 0; i < parValues.Count; i++)
            {
                pc.Add(GetName(i), parValues[i]);
            }
            return pc.ToArray();
        }

        /// <summary>
        /// Reports Object; setting it throws, as do most members below.
        /// </summary>
        public override DbType DbType
        {
            get { return System.Data.DbType.Object; }
            set { throw new Exception("The method or operation is not implemented."); }
        }

        public override ParameterDirection Direction
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        public override bool IsNullable
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        public override void ResetDbType()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override int Size
        {
            get
            {
                return parValues.Count;
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        public override string SourceColumn
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        public override bool SourceColumnNullMapping
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }

        public override DataRowVersion SourceVersion
        {
            get
            {
                throw new Exception("The method or operation is not implemented.");
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }
        /// <summary>
        /// Returns a new array, so changing it does not affect the parameter.
        /// </summary>
        public object[] Values
        {
            get
            {
                return parValues.ToArray();
            }
        }

        /// <summary>
        /// Values joined with commas for display, e.g. 3,7; it is not a value a command binds.
        /// </summary>
        public override object Value
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                string sep = "";
                foreach (object o in parValues)
                {
                    sb.Append(sep);
                    sep = ",";
                    sb.Append(o.ToString());
                }
                return sb.ToString();
            }
            set
            {
                throw new Exception("The method or operation is not implemented.");
            }
        }
    }
}
