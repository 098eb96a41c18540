using System.Text;

namespace cz.belletix.db.Condition {
    /// <summary>
    /// fieldname not in (values). Each value is bound as its own parameter, never inlined into the
    /// SQL.
    /// </summary>
    public class NotIn : Condition {
        private object[] values;

        /// <summary>
        /// Condition, where fieldname is not in definied set of values
        /// </summary>
        public NotIn(string FieldName, params object[] values)
            : base(FieldName) {
            this.values = values;
        }

        /// <summary>
        /// Condition, where fieldname is not in definied set of values
        /// </summary>
        public NotIn(string FieldName, long[] longValues)
            : base(FieldName) {
            values = new object[longValues.Length];
            for (int i = 0; i < longValues.Length; i++) {
                values[i] = longValues[i];
            }
        }

        /// <summary>
        /// Condition, where fieldname is not in definied set of values
        /// </summary>
        public NotIn(string FieldName, string[] stringValues)
            : base(FieldName) {
            // The values are copied into object[] so every constructor leaves the same field shape
            // behind.
            values = new object[stringValues.Length];
            for (int i = 0; i < stringValues.Length; i++) {
                values[i] = stringValues[i];
            }
        }

        /// <summary>
        /// The name is the ParamFieldName, the index and then the hash code; index 2 gives
        /// ParamFieldName_2_ followed by the hash. The hash keeps two NotIn conditions on one field
        /// apart.
        /// </summary>
        private string GetName(int num) {
            return ParamFieldName + "_" + num + "_" + GetHashCode();
        }

        /// <summary>
        /// Add parameters of this condition to existing collection
        /// </summary>
        public override void AddParameters(ParameterCollection toCollection) {
            for (int i = 0; i < values.Length; i++) {
                toCollection.Add(GetName(i), values[i]);
            }
        }

        /// <summary>
        /// The placeholders use the same GetName indexes as AddParameters, so both must walk values
        /// in the same order.
        /// </summary>
        protected override string GetTerm() {
            StringBuilder sb = new StringBuilder();
            sb.Append(FieldName);
            sb.Append(" not in (");
            string ps = "";
            for (int i = 0; i < values.Length; i++) {
                sb.Append(ps);
                ps = ",";
                sb.Append("@" + GetName(i));
            }
            sb.Append(")");

            return sb.ToString();
        }
    }
}
