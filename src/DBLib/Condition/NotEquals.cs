/*
 * Renders the inequality test "field<>@param". The value is carried by the single-parameter base
 * under a default or caller-given parameter name.
 */
namespace cz.belletix.db.Condition {
    /// <summary>
    /// fieldname<>value
    /// </summary>
    public class NotEquals : SingleParamCondition {
        public NotEquals(string FieldName, object value)
            : base(FieldName, value) {
        }

        public NotEquals(string FieldName, string ParamName, object value)
            : base(FieldName, ParamName, value) {
        }

        protected override string GetTerm() {
            return FieldName + "<>@" + ParamName;
        }
    }
}
