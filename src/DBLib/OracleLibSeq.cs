/*
 * Oracle variant that takes ids from one database sequence, "global_seq" unless the constructor
 * names another, instead of the id_gen procedure. Both IdGen arguments are ignored, so every
 * entity draws from the same sequence.
 */
using System;

namespace cz.belletix.db {
    public class OracleLibSeq : OracleLib {
        public string SequenceName {
            get {
                return mSequenceName;
            }
        }

        private string mSequenceName = "global_seq";
        public OracleLibSeq() {

        }

        public OracleLibSeq(string connectionString, string sequenceName) {
            mSequenceName = sequenceName;
            InitConnection(connectionString);
            LastTicks = DateTime.Now.Ticks;
        }

        public override long IdGen(string EntityName, string ObjectName) {
            return GetLongResult($"select {mSequenceName}.nextval from dual", null);
        }
    }
}
