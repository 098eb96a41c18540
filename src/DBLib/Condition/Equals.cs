/*
 * Renders "field=@param" and binds the value under a parameter name that either the base class
 * derives or the caller passes explicitly.
 */
namespace cz.belletix.db.Condition {
    /// <summary>
    /// fieldname=value
    /// </summary>
    public class Equals : SingleParamCondition {
        public Equals(string FieldName, object value)
            : base(FieldName, value) {
        }

        public Equals(string FieldName, string ParamName, object value)
            : base(FieldName, ParamName, value) {
        }

        protected override string GetTerm() {
            return FieldName + "=@" + ParamName;
        }
    }
}
