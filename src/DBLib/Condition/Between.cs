/*
 * Builds the range test "field between @min and @max" and supplies the two bounds as named
 * parameters. Both names end with this instance's hash code, so two Between conditions in one
 * statement normally get distinct parameter names.
 */
namespace cz.belletix.db.Condition {
    /// <summary>
    /// fieldname between minimum and maximum
    /// </summary>
    public class Between : Condition {
        object minValue;
        object maxValue;

        public object MinValue {
            get { return minValue; }
            set { minValue = value; }
        }

        public object MaxValue {
            get { return maxValue; }
            set { maxValue = value; }
        }

        private string minParamName {
            // GetTerm and AddParameters both read this name and the max name below, so the marker
            // in the SQL and the bound parameter always agree.
            get { return "min" + ParamFieldName + GetHashCode(); }
        }

        private string maxParamName {
            get { return "max" + ParamFieldName + GetHashCode(); }
        }

        public Between(string FieldName, object minValue, object maxValue)
            : base(FieldName) {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override void AddParameters(ParameterCollection toCollection) {
            toCollection.Add(minParamName, minValue);
            toCollection.Add(maxParamName, maxValue);
        }

        protected override string GetTerm() {
            return FieldName + " between @" + minParamName + " and @" + maxParamName;
        }
    }
}
