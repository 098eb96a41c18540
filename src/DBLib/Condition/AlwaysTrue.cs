namespace cz.belletix.db.Condition {
    /// <summary>
    /// Condition, that always returns true.
    /// Useful in combining with AND and OR
    /// </summary>
    public class AlwaysTrue : Condition {
        public AlwaysTrue() : base("x") {

        }

        public override void AddParameters(ParameterCollection toCollection) {
        }

        /// <summary>
        /// A constant term that every row satisfies, padded with spaces. It adds no parameters, so
        /// it can stand as a neutral member of an AND.
        /// </summary>
        protected override string GetTerm() {
            return " 1=1 ";
        }
    }
}
