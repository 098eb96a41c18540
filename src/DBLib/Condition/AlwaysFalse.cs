namespace cz.belletix.db.Condition {
    /// <summary>
    /// Condition, that always returns false
    /// Useful in combining with AND and OR
    /// </summary>
    public class AlwaysFalse : Condition {
        public AlwaysFalse() : base("y") {

        }

        public override void AddParameters(ParameterCollection toCollection) {

        }

        /// <summary>
        /// A constant term that no row satisfies. It adds no parameters, so it can stand as a
        /// neutral member of an OR.
        /// </summary>
        protected override string GetTerm() {
            return "1=0";
        }
    }
}
