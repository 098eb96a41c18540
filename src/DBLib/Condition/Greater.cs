/*
 * Renders a strictly greater-than test "field>@param". The second constructor lets the caller
 * choose the parameter name instead of the base default.
 */
namespace cz.belletix.db.Condition {
    /// <summary>
    /// fieldname>value
    /// </summary>
    public class Greater : SingleParamCondition {
        public Greater(string FieldName, object value)
            : base(FieldName, value) {
        }

        public Greater(string FieldName, string ParamName, object value)
            : base(FieldName, ParamName, value) {
        }

        protected override string GetTerm() {
            return FieldName + ">@" + ParamName;
        }
    }
}
