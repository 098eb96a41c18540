/*
 * Base for conditions that join several child conditions. It keeps the children in an ordered list
 * and leaves the combining SQL term to derived types. Parameters are collected by asking each
 * child in turn.
 */
using System.Collections.Generic;

namespace cz.belletix.db.Condition {
    /// <summary>
    /// Multiple condition, combines more conditions with AND or OR in condition
    /// </summary>
    public abstract class MultiCondition : Condition {

        private List<Condition> mConditions = new List<Condition>();

        /// <summary>
        /// Creates new multi-condition instance
        /// </summary>
        public MultiCondition() : base("") {

        }

        public List<Condition> Conditions {
            get { return mConditions; }
        }

        /// <summary>
        /// Builds a new flat list on every read: the direct children first, then for each nested
        /// multi-condition all of its descendants, recursively.
        /// </summary>
        public List<Condition> AllConditions {
            get {
                List<Condition> all = new List<Condition>();
                all.AddRange(Conditions);
                foreach (Condition c in Conditions) {
                    if (c is MultiCondition) {
                        all.AddRange(((MultiCondition)c).AllConditions);
                    }
                }

                return all;
            }
        }

        public void AddCondition(Condition c) {
            mConditions.Add(c);
        }


        public override void AddParameters(ParameterCollection toCollection) {
            // Children add their parameters in list order, and nested multi-conditions recurse the
            // same way.
            foreach (Condition c in mConditions) {
                c.AddParameters(toCollection);
            }
        }

    }
}
