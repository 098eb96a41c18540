/*
 * Marks properties as mapped to database columns and, for a given object, reflects over its public
 * properties to build a map from column name to property. A property marked without a column name
 * maps under its own name. An object with no marked property is rejected with an exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace cz.belletix.db.Mapping
{
    /// <summary>
    /// Maps property to database column
    /// </summary>   
    public class ColumnAttribute : Attribute
    {

        /// <summary>
        /// Name of database column 
        /// </summary>
        
        private string mColumnName;
        /// <summary>
        /// Gets or sets name of database table column
        /// </summary>
        public string ColumnName
        {
            get { return mColumnName; }
            set { mColumnName = value; }
        }


        public ColumnAttribute(string ColumnName)
        {
            this.ColumnName = ColumnName;
        }

        public ColumnAttribute()
        {
        }

        public static Dictionary<String, PropertyInfo> GetColumnAttributes(object value)
        {
            Dictionary<String, PropertyInfo> colsAttrvalues = new Dictionary<string, PropertyInfo>();

            Type t = value.GetType();

            PropertyInfo[] tprops = t.GetProperties();

            foreach (PropertyInfo prop in tprops)
            {
                object[] objs = prop.GetCustomAttributes(typeof(ColumnAttribute), true);
                if (objs.Length == 0) { continue; }

                ColumnAttribute ca = (ColumnAttribute)objs[0];

                // Writes the fallback back into the attribute instance. For example, a property Id
                // marked with a bare [Column] is keyed as "Id".
                if (String.IsNullOrEmpty(ca.ColumnName))
                {
                    ca.ColumnName = prop.Name;
                }

                // Dictionary.Add throws on a duplicate key, so two properties mapped to the same
                // column name make the whole call fail.
                colsAttrvalues.Add(ca.ColumnName, prop);

            }
            if (colsAttrvalues.Count == 0)
            {
                throw new
                    Exception("No column mapping!");
            }

            return colsAttrvalues;
        }
    }
}
