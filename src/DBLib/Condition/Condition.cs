namespace cz.belletix.db.Condition
{
    public abstract class Condition
    {
        protected string mFieldName;
        /// <summary>
        /// Přidá parametry, které jsou potřeba k vytvoření celé podmínky
        /// </summary>
        public abstract void AddParameters(ParameterCollection toCollection);
        protected abstract string GetTerm();
        public string FieldName
        {
            get { return mFieldName; }
            set { mFieldName = value; }
        }
        /// <summary>
        /// SQL podmínka. I když existuje GetFullTerm, tak je dobré definovat i GetTerm. Tato podmínka pak lze další Techto podmínak používat jako subselect a u rodiče volat jen GetFullTerm
        /// </summary>
        public virtual string SubSelect
        {
            get { return mSubSelect; }
            set { mSubSelect = value; }
        }

        public bool IsSubSelect
        {
            // SubSelect must not be null, or this throws.
            get { return mSubSelect.Length > 0; }
        }
        private string mSubSelect = "";

        public Condition(string FieldName)
        {
            mFieldName = FieldName;
        }
        /// <param name="EmptyToTrue">Vrátit vždy nějaký podmínkový výraz. Pokud žádné nejsou zadány, vrací se 1=1</param>
        /// <returns>SQL</returns>
        public virtual string GetFullTerm(bool EmptyToTrue)
        {
            string term = GetTerm();
            if (term.Length == 0 & EmptyToTrue)
                term = "1=1";
            if (term.Length > 0)
                return " (" + SubSelect + term + (IsSubSelect ? ")" : "") + ") ";
            return "";
        }

        // the field name as it may stand in a parameter name, which takes no dots
        protected string ParamFieldName
        {
            get { return mFieldName.Replace('.', '_'); }
        }

        // the hash code is part of parameter names, so it must not be negative
        public override int GetHashCode()
        {
            // Clearing the sign bit maps e.g. -5 to 2147483643; non-negative hashes pass
            // unchanged.
            return base.GetHashCode() & int.MaxValue;
        }
    }
}
