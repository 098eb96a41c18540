using System;

namespace cz.belletix.db.Mapping {

    /// <summary>
    /// Maps class to database table
    /// </summary>
    
    public class TableAttribute : Attribute {
        private string mTableName;
        /// <summary>
        /// Gets or sets table name in database
        /// </summary>

        public string TableName {
            get { return mTableName; }
            // The setters are private, so the values come only from the constructor arguments.
            private set { mTableName = value; }
        }

        /// <summary>
        /// Same as TableName, except that for the one name listed it returns a different table
        /// name. Callers that need that other name use this property instead of TableName.
        /// </summary>
        public string TableNamePure {
            get {
                if (mTableName == "ZAJISTENI_VW") return "ZAJISTENI";
                return mTableName;
            }
        }
        private string mIdColumn;
        /// <summary>
        /// Gets or set table primary key name
        /// </summary>

        public string IdColumn {
            get { return mIdColumn; }
            private set { mIdColumn = value; }
        }

        public TableAttribute(string TableName, string IdColumn) {
            this.TableName = TableName;
            this.IdColumn = IdColumn;
        }

        /// <summary>
        /// Returns table attribute instance if this object class has
        /// table mapping.
        /// If there is no TableAttribute, throws an Exception.
        /// </summary>
        /// <param name="obj">Mapped object</param>
        /// <returns>Instance of TableAttribute</returns>
		public static TableAttribute GetTableAttribute(object obj) {
            
			object[] objs = obj.GetType().GetCustomAttributes(typeof(TableAttribute), true);

            // Exactly one TableAttribute is required, and inherited ones are included in the
            // search. Zero or several both throw.
            if (objs.Length != 1) {
                throw new Exception("Invalid table mapping!");
            }
            return (TableAttribute)objs[0];
        }
    }
}
