using System;
using System.Collections.Generic;

namespace cz.belletix.db {
    /// <summary>
    /// Trida pro SQL trasovani - vsechny SQL dotazy se zapisuji do instance teto tridy a lze pak snadno pro
    /// analyzu priste behem vyvoje.
    /// </summary>
    public class SQLTrace {
        private DBLib _db;
        private DateTime _startDate;
        private DateTime _endDate;
        private List<SQLInfo> _items;
        private SQLInfo _lastItem;
        private bool _enabled;

        /// <summary>
        /// DBLib dotazy, se kterymi tracer pracuje
        /// </summary>
        /// <param name="db"></param>
        public SQLTrace(DBLib db) {
            // A null db is rejected here, so _db is never null afterwards.
            if (db == null) throw new ArgumentNullException("db");

            _db = db;
            _startDate = DateTime.MinValue;
            _endDate = DateTime.MinValue;
            _items = new List<SQLInfo>();
            _enabled = false;
        }

        /// <summary>
        /// Pridani SQL do analyzy, bezi a pokud je ukonceno predchozi
        /// </summary>
        /// <param name="name">Jmeno zaznamu</param>
        /// <param name="sql">SQL dotaz</param>
        /// <param name="pc">Parametry</param>
        public void StartTrace(string name, string sql, ParameterCollection pc) {
            // Nothing is recorded while disabled. Each start closes the previous item at the same
            // instant, so the items run back to back.
            if (Enabled) {
                DateTime n = DateTime.Now;

                if (_lastItem != null) _lastItem.EndDate = n;

                // pc is kept by reference, so later changes to the collection show up in ToHtml.
                SQLInfo item = new SQLInfo(name, sql, pc);
                item.StartDate = n;
                _items.Add(item);

                _lastItem = item;

                // MinValue means the trace has not started; only the first recorded item sets the
                // trace start.
                if (_startDate == DateTime.MinValue)
                    _startDate = n;

            }
        }


        /// <summary>
        /// Ukonceni mereni, degraduje cas ukonceni na konec mereni
        /// </summary>
        public void EndTrace() {
            if (Enabled) {
                DateTime n = DateTime.Now;
                // _lastItem stays set, so the next StartTrace moves this item's end to its own
                // start time.
                if (_lastItem != null) _lastItem.EndDate = n;
                _endDate = n;
            }
        }

        /// <summary>
        /// Prevede zaznamy do HTML stranky
        /// </summary>
        public string ToHtml() {
            // With no items the result is empty and no total line is written. An item that is
            // still open has EndDate MinValue, so its time comes out negative.
            string result = string.Empty;
            foreach (SQLInfo item in _items) {
                //Nazev, cas
                result += String.Format("{0} <b>{1} ({2}ms)</b><br/>",
                    item.StartDate.ToString("HH:mm"),
                    item.Name,
                    item.ElapsedTime.TotalMilliseconds);
                //sql
                if (!string.IsNullOrEmpty(item.Sql)) result += item.Sql + "<br/>";
                //params
                if (item.Parameters != null) result += item.Parameters.ToString() + "<br/>";
                //konec zaznamu
                result += "<br/>";
            }

            if (!string.IsNullOrEmpty(result)) {
                //konec
                result += String.Format("Total: <b>{0}ms</b>",
                    ElapsedTime.TotalMilliseconds);
            }

            return result;
        }

        /// <summary>
        /// Zapina a vypina SQLTracer
        /// </summary>
        public bool Enabled {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// Vraci celkovou dobu mereni
        /// </summary>
        public TimeSpan ElapsedTime {
            // Runs from the first recorded StartTrace to the last EndTrace. Until EndTrace is
            // called, _endDate is MinValue and the result is negative.
            get {
                try {
                    return _endDate - _startDate;
                } catch {
                    return TimeSpan.Zero;
                }
            }
        }

        /// <summary>
        /// Trida s mereni casu pouziti jednoho SQL dotazu
        /// </summary>
        public class SQLInfo {
            private string _name;
            private string _sql;
            private ParameterCollection _pc;
            private DateTime _startDate;
            private DateTime _endDate;

            /// <summary>
            /// Inicializace tridy
            /// </summary>
            /// <param name="name">Jmeno zaznamu, napr. jmeno metody v DataLayer</param>
            /// <param name="sql">SQL dotaz, ktery se zanalyzuje</param>
            /// <param name="pc">Parametry</param>
            public SQLInfo(string name, string sql, ParameterCollection pc) {
                _name = name;
                _sql = sql;
                _pc = pc;
                _startDate = DateTime.MinValue;
                _endDate = DateTime.MinValue;
            }

            /// <summary>
            /// Jmeno dotazu
            /// </summary>
            public string Name {
                get { return _name; }
                set { _name = value; }
            }

            /// <summary>
            /// SQL dotaz
            /// </summary>
            public string Sql {
                get { return _sql; }
                set { _sql = value; }
            }

            /// <summary>
            /// Parametry
            /// </summary>
            public ParameterCollection Parameters {
                get { return _pc; }
                set { _pc = value; }
            }

            /// <summary>
            /// Start trace
            /// </summary>
            public DateTime StartDate {
                get { return _startDate; }
                set { _startDate = value; }
            }

            /// <summary>
            /// Konec trace
            /// </summary>
            public DateTime EndDate {
                get { return _endDate; }
                set { _endDate = value; }
            }

            /// <summary>
            /// Doba vykonavani
            /// </summary>
            public TimeSpan ElapsedTime {
                get {
                    try {
                        return EndDate - StartDate;
                    } catch {
                        return TimeSpan.Zero;
                    }
                }
            }
        }
    }
}
