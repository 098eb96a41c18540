/*
 * Builds parameterized SQL condition fragments: comparisons, LIKE, IN and AND/OR groups over other
 * conditions. Each condition produces a term text that refers to parameters as "@name", and its
 * AddParameters must register values under exactly those names. Single-value conditions share the
 * parameter name and value kept by SingleParamCondition. The group classes nest their children's
 * GetFullTerm output, so conditions can be combined into trees.
 */
using System;
using System.Text;

namespace cz.belletix.db.Condition
{
    /// <summary>
    /// Abstraktní třída pro prácí s jednou hodnotou
    /// </summary>
    public abstract class SingleParamCondition : Condition
    {
        private string mParamName;
        /// <summary>
        /// The name appears after "@" in GetTerm and as the key in AddParameters, so both places
        /// must use this one value.
        /// </summary>
        protected string ParamName
        {
            set { mParamName = value; }
            get { return mParamName; }
        }

        private object value;
        public object Value
        {
            get
            {
                return this.value;
            }
            set
            {
                this.value = value;
            }
        }

        public SingleParamCondition(string FieldName, object value) : base(FieldName)
        {
            this.value = value;
            // The default name is the field name with dots turned into underscores, followed by
            // the non-negative object hash. For example, field "t.price" gives "t_price" plus
            // digits, so two conditions on the same field in one query usually get different
            // names.
            mParamName = ParamFieldName + GetHashCode() ;
        }
        public SingleParamCondition(string FieldName, string ParamName, object value)
            : base(FieldName)
        {
            this.value = value;
            this.mParamName = ParamName;
        }

        /// <summary>
        /// Registers the single value under the same name that the subclass's GetTerm writes after
        /// "@".
        /// </summary>
        public override void AddParameters(ParameterCollection toCollection)
        {
            toCollection.Add(ParamName, value);
        }
    }
}

namespace cz.belletix.db.Condition
{
    /// <summary>
    /// Menší nez
    /// </summary>
    public class Lower : SingleParamCondition
    {
        public Lower(string FieldName, object value) : base(FieldName, value) { }
        public Lower(string FieldName, string ParamName, object value) : base(FieldName, ParamName, value) { }
        protected override string GetTerm()
        {
            // For field "price" with the default name, this yields something like "price<@price"
            // followed by the hash digits.
            return FieldName + "<@" + ParamName;
        }
    }
    /// <summary>
    /// Menší nebo rovno
    /// </summary>
    public class LowerEqual : SingleParamCondition
    {
        public LowerEqual(string FieldName, object value) : base(FieldName, value) { }
        public LowerEqual(string FieldName, string ParamName, object value) : base(FieldName, ParamName, value) { }
        protected override string GetTerm()
        {
            return FieldName + "<=@" + ParamName;
        }
    }
    /// <summary>
    /// Větší nebo rovno
    /// </summary>
    public class GreaterEqual : SingleParamCondition
    {
        public GreaterEqual(string FieldName, object value) : base(FieldName, value) { }
        public GreaterEqual(string FieldName, string ParamName, object value) : base(FieldName, ParamName, value) { }
        protected override string GetTerm()
        {
            return FieldName + " >=@" + ParamName;
        }
    }
    /// <summary>
    /// And exprese
    /// </summary>
    public class And : MultiCondition
    {
        public And():base()
        { }
        /// <summary>
        /// Each condition is added in the order given, which is the order it appears in the SQL.
        /// </summary>
        public And(params Condition[] Conditions)
        {
            foreach (Condition cond in Conditions)
            {
                AddCondition(cond);
            }
        }
        protected override string GetTerm()
        {
            // An empty group returns "", so the base GetFullTerm returns "" or "1=1", depending on
            // its flag.
            if (Conditions.Count == 0) return "";
            StringBuilder sql = new StringBuilder();
            sql.Append("(");
            string M="";
            foreach (Condition c in Conditions)
            {
                sql.Append(M);
                // The separator is set only after the first item, so " and " goes between items
                // and never before the first.
                M = " and ";
                // Each child is wrapped by its own GetFullTerm in " ( ... ) ", including any
                // subselect prefix the child carries.
                sql.Append(c.GetFullTerm(false));
            }
            sql.Append(")");
            return sql.ToString();
        }
    }
    /// <summary>
    /// Or eprese
    /// </summary>
    public class Or : MultiCondition
    {
        public Or()
            : base()
        { }
        public Or(params Condition[] Conditions)
        {
            foreach (Condition cond in Conditions)
            {
                AddCondition(cond);
            }
        }
        protected override string GetTerm()
        {
            if (Conditions.Count == 0) return "";
            StringBuilder sql = new StringBuilder();
            sql.Append("(");
            string M = "";
            foreach (Condition c in Conditions)
            {
                sql.Append(M);
                // Same joining scheme as And, but with " or " between the children.
                M = " or ";
                sql.Append(c.GetFullTerm(false));
            }
            sql.Append(")");
            return sql.ToString();
        }
    }

    public class In : Condition
    {
        private object[] values;
        public In(string FieldName, params object[] values) : base(FieldName)
        {
            this.values = values;
        }
        public In(string FieldName, long[] longValues)
            : base(FieldName)
        {
            // A long[] is not an object[], so each value is boxed into a new object array.
            values = new object[longValues.Length];
            for (int i = 0; i < longValues.Length; i++)
                values[i]=longValues[i];
        }
        public In(string FieldName, string[] stringValues)
            : base(FieldName)
        {
            values = new object[stringValues.Length];
            for (int i = 0; i < stringValues.Length; i++)
                values[i] = stringValues[i];
        }
        private string GetName(int num)
        {
            // For field "t.id" and index 2, this gives "t_id_2_" followed by the hash digits. The
            // hash keeps names of two In conditions on the same field apart.
            return ParamFieldName + "_" + num+"_"+GetHashCode();
        }
        public override void AddParameters(ParameterCollection toCollection)
        {
            for (int i = 0;i < values.Length;i++)
            {
                // The index i passed here matches the one GetTerm uses, so each "@name" in the
                // list has its value.
                toCollection.Add(GetName(i), values[i]);
            }
        }
        protected override string GetTerm()
        {
            StringBuilder sql = new StringBuilder();
            sql.Append(this.FieldName);
            sql.Append(" in (");
            string M = "";
            for (int i = 0; i < values.Length; i++)
            {
                sql.Append(M);
                M = ",";
                // Each value becomes its own parameter, e.g. "t.id in (@t_id_0_N,@t_id_1_N)".
                sql.Append("@" + GetName(i));
            }
            sql.Append(")");
            return sql.ToString();
        }

    }
    /// <summary>
    /// Like
    /// </summary>
    public class Like:SingleParamCondition
    {
        /// <summary>
        /// The value is passed through unchanged, so any % or _ wildcards must already be in it.
        /// </summary>
        public Like(string FieldName, string value) : base(FieldName, value) { }
        protected override string GetTerm()
        {
            return FieldName + " like @" + ParamName;
        }
        public Like(string FieldName, string ParamName, object value) : base(FieldName, ParamName, value) { }
    }


}

namespace cz.belletix.db.Condition
{
    public class LikeNormalized : SingleParamCondition
    {
        /// <summary>
        /// Only this constructor normalizes the value. The three-argument one keeps it as given.
        /// </summary>
        public LikeNormalized(string FieldName, string value) : base(FieldName, RemoveDiacritics(value)) { }
        public LikeNormalized(string FieldName, string ParamName, object value) : base(FieldName, ParamName, value) { }
        public static string RemoveDiacritics(string s)
        {
            // FormD splits accented letters into a base letter followed by separate combining
            // marks, which the loop below drops.
            var normalizedString = s.Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder();

            for (int i = 0; i < normalizedString.Length; i++)
            {
                char c = normalizedString[i];
                // The OR with LetterNumber equals LetterNumber only for the uppercase letter,
                // lowercase letter, decimal digit and letter number categories. Combining marks,
                // spaces and punctuation are dropped, except % and _. For example, "Čáp %" becomes
                // "Cap%".
                if ((char.GetUnicodeCategory(c) | System.Globalization.UnicodeCategory.LetterNumber) == System.Globalization.UnicodeCategory.LetterNumber || c == '%' || c == '_')
                    stringBuilder.Append(c);
            }
            // Upper-casing uses the current culture.
            return stringBuilder.ToString().ToUpper();
        }

        protected override string GetTerm()
        {
            return FieldName + " like @" + ParamName;
        }
    }


}
