/*
 * Holds an ordered list of provider parameters created through the owning DBLib. Typed Add
 * overloads turn each type's empty value (MinValue, null, empty string, '\0') into DB NULL.
 * Untyped values are routed by runtime type to those overloads, and arrays become a
 * multi-parameter that providers expand into a marker list. The collection can be cloned, dumped
 * as text, or round-tripped through XML, and the DBLib reference also supplies server time and
 * language code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Xml;
using cz.belletix.db.Mapping;

namespace cz.belletix.db
{
    /// <summary>
    /// Kolekce parametru pro knihovnu DB
    /// </summary>
    public class ParameterCollection
    {
        /// <summary>
        /// Element and attribute names shared by GetSerialized and FillFromSerialized; writer and
        /// reader must use the same spelling.
        /// </summary>
        private const string XmlRoot = "ParameterCollection";
        private const string XmlParam = "Param";
        private const string XmlMultiple = "Multiple";
        private const string XmlDirection = "Direction";
        private const string XmlName = "Name";
        private const string XmlValue = "Value";
        private const string XmlType = "Type";
        private const string XmlSize = "Size";

        /// <summary>
        /// Enumerace parametru
        /// </summary>
        public System.Collections.IEnumerable Parameters => new PCEnumerable(this);

        /// <summary>
        /// Insertion order is kept, and both providers' FillCommandParameters add parameters to the
        /// command in this order.
        /// </summary>
        private List<DbParameter> mParameters = new List<DbParameter>();
        /// <summary>
        /// Every Add uses this instance to create the provider-specific parameter type.
        /// </summary>
        private readonly DBLib DB;

        /// <summary>
        /// Konstruktor, odkaz na DB.
        /// </summary>
        public ParameterCollection(DBLib DB)
        {
            this.DB = DB;
        }

        /// <summary>
        /// Prida pole jako pocet parametru, ktere nastavi na hodnoty v poli, 
        /// v odpovidajicim poradi, ktere se pouzije v dotazech jako IN.
        /// Prevod na ciselne hodnoty @par
        /// </summary>
        /// <param name="name">Jmeno parametru</param>
        /// <param name="values">Hodnoty pole</param>
        public DbParameter AddArray(string name, params object[] values)
        {
            // An empty array becomes a single null element, so the expanded list always has at
            // least one marker; "x in (NULL)" then matches no rows.
            if (values.Length == 0)
            {
                values = new object[] { null };
            }
            DbParameter p = new DBMultiParameter(DB, name, values);
            mParameters.Add(p);
            return p;
        }

        /// <summary>
        /// Prida pole jako pocet parametru, ktere nastavi na hodnoty v poli, 
        /// v odpovidajicim poradi, ktere se pouzije v dotazech jako IN.
        /// Prevod na ciselne hodnoty @par
        /// </summary>
        /// <param name="name">Jmeno parametru</param>
        /// <param name="values">Hodnoty pole</param>
        public DbParameter AddArray(string name, params long[] values)
        {
            if (values.Length == 0)
            {
                // An empty long array gets one long.MinValue element, the value that the single
                // long overload treats as NULL.
                values = new long[] { long.MinValue };
            }
            DbParameter p = new DBMultiParameter(DB, name, values);
            mParameters.Add(p);
            return p;
        }

        /// <summary>
        /// Prida hodnotu do kolekce, minimalni hodnota se ulozi jako NULL.
        /// </summary>
        /// <param name="name">Jmeno parametru</param>
        /// <param name="value">Hodnota</param>
        public DbParameter Add(string name, int value)
        {
            DbParameter p = DB.CreateParameter();
            p.ParameterName = name;
            p.DbType = DbType.Int32;
            p.Direction = ParameterDirection.Input;

            // The comparison is strictly greater-than, so int.MinValue itself is the NULL
            // sentinel: -5 is bound as -5, while int.MinValue binds DBNull.
            if (value > int.MinValue)
                p.Value = value;
            else
                p.Value = System.DBNull.Value;

            mParameters.Add(p);
            return p;
        }

        /// <summary>
        /// Prida hodnotu do kolekce, minimalni hodnota se ulozi jako NULL.
        /// </summary>
        /// <param name="name">Jmeno parametru</param>
        /// <param name="value">Hodnota</param>
        public DbParameter Add(string name, long value)
        {
            DbParameter p = DB.CreateParameter();
            p.ParameterName = name;
            p.DbType = DbType.Int64;
            p.Direction = ParameterDirection.Input;

            if (value > long.MinValue)
                p.Value = value;
            else
                p.Value = System.DBNull.Value;

            mParameters.Add(p);
            return p;
        }

        public DbParameter Add(string name, byte[] value)
        {
            DbParameter p = DB.CreateParameter();
            p.ParameterName = name;
            p.DbType = DbType.Binary;
            p.Direction = ParameterDirection.Input;

            // A null array is bound as DBNull, typed Binary.
            if (value != null)
                p.Value = value;
            else
                p.Value = System.DBNull.Value;

            mParameters.Add(p);
            return p;
        }

        /// <summary>
        /// Prida hodnotu do kolekce, minimalni hodnota se ulozi jako NULL.
        /// </summary>
        /// <param name="name">Jmeno parametru</param>
        /// <param name="value">Hodnota</param>
        public DbParameter Add(string name, System.DateTime value)
        {
            DbParameter p = DB.CreateParameter();
            p.ParameterName = name;
            // Direction is not set here, so it keeps the provider parameter's default.
            // DateTime.MinValue, the default(DateTime), becomes NULL.
            p.DbType = DbType.DateTime;

            if (value > System.DateTime.MinValue)
                p.Value = value;
            else
                p.Value = System.DBNull.Value;

            mParameters.Add(p);
            return p;
        }

        /// <summary>
        /// Prida hodnotu do kolekce, prazdny retezec se ulozi jako NULL.
        /// </summary>
        /// <param name="name">Jmeno parametru</param>
        /// <param name="value">Hodnota</param>
        public DbParameter Add(string name, string value)
        {
            DbParameter p = DB.CreateParameter();
            p.ParameterName = name;

            // Both an empty string and a string consisting of one NUL character map to NULL. No
            // DbType is set, so the provider infers it from the value.
            if ((!string.IsNullOrEmpty(value)) && (value != "\0"))
                p.Value = value;
            else
                p.Value = System.DBNull.Value;

            mParameters.Add(p);
            return p;
        }

        /// <summary>
        /// Prida hodnotu do kolekce, nulovy znak se ulozi jako NULL.
        /// </summary>
        /// <param name="name">Jmeno parametru</param>
        /// <param name="value">Hodnota</param>
        public DbParameter Add(string name, char value)
        {
            DbParameter p = DB.CreateParameter();
            p.ParameterName = name;

            // A non-NUL char is bound as a one-character string.
            if (value != '\0')
                p.Value = value.ToString();
            else
                p.Value = System.DBNull.Value;

            mParameters.Add(p);
            return p;
        }

        /// <summary>
        /// Prida hodnotu do kolekce, minimalni hodnota se ulozi jako NULL.
        /// </summary>
        /// <param name="name">Jmeno parametru</param>
        /// <param name="value">Hodnota</param>
        public DbParameter Add(string name, decimal value)
        {
            DbParameter p = DB.CreateParameter();
            p.ParameterName = name;
            p.DbType = DbType.Decimal;
            // decimal.MinValue is the NULL sentinel.
            if (value > decimal.MinValue)
                p.Value = value;
            else
                p.Value = System.DBNull.Value;

            mParameters.Add(p);
            return p;
        }

        /// <summary>
        /// Prida hodnotu do kolekce, minimalni hodnota se ulozi jako NULL.
        /// </summary>
        /// <param name="name">Jmeno parametru</param>
        /// <param name="value">Hodnota</param>
        public DbParameter Add(string name, double value)
        {
            DbParameter p = DB.CreateParameter();
            p.ParameterName = name;
            p.DbType = DbType.Double;
            // double.MinValue is the NULL sentinel. NaN also becomes NULL because any comparison
            // with NaN is false.
            if (value > double.MinValue)
                p.Value = value;
            else
                p.Value = System.DBNull.Value;

            mParameters.Add(p);
            return p;
        }

        /// <summary>
        /// Prida inteligentne hodnotu do kolekce. Knihovna se rozhodne na zaklade typu hodnoty, 
        /// kterou alternativni metodu AddXXX pouzije.
        /// </summary>
        /// <param name="name">Jmeno parametru</param>
        /// <param name="value">Hodnota</param>
        public DbParameter Add(string name, object value)
        {
            // null and DBNull both give an untyped NULL parameter with no DbType. Other values are
            // dispatched on their runtime type.
            if (value == null || value == System.DBNull.Value)
            {
                DbParameter p = DB.CreateParameter();
                p.ParameterName = name;
                p.Value = System.DBNull.Value;
                mParameters.Add(p);
                return p;
            }
            else
            {
                return Add(name, value, value.GetType());
            }
        }

        /// <summary>
        /// Matches exact types only, so a short, bool or Guid throws. The same applies to DataTable
        /// columns of those types passed in by CreateFromDataTable.
        /// </summary>
        public DbParameter Add(string name, object value, System.Type valType)
        {
            if (valType == typeof(int))
            {
                return AddInt(name, value);
            }
            else if (valType == typeof(long))
            {
                return AddLong(name, value);
            }
            else if (valType == typeof(decimal))
            {
                return AddDecimal(name, value);
            }
            else if (valType == typeof(double))
            {
                return AddDouble(name, value);
            }
            else if (valType == typeof(System.DateTime))
            {
                return AddDateTime(name, value);
            }
            else if (valType == typeof(string))
            {
                return AddString(name, value);
            }
            else if (valType == typeof(char))
            {
                // The char becomes a string, so '\0' turns into "\0", which the string overload
                // also maps to NULL.
                return AddString(name, value.ToString());
            }
            else if (valType == typeof(byte[]))
            {
                return this.Add(name, value as byte[]);
            }
            else
            {
                throw new System.Exception("Neznámý typ: " + valType.ToString());
            }
        }

        public DbParameter AddInt(string name, object value)
        {
            int intVal;
            // Validates through value.ToString() parsed with the current culture, then converts
            // the original object. Anything unparseable binds NULL instead of throwing;
            // DBNull.Value stringifies to "", so DataRow nulls also become NULL.
            if (value == null || !int.TryParse(value.ToString(), out intVal))
            {
                return Add(name, int.MinValue);
            }
            else
            {
                return Add(name, System.Convert.ToInt32(value));
            }
        }

        public DbParameter AddLong(string name, object value)
        {
            long longVal;
            // Same scheme as AddInt: unparseable or DBNull input ends up as long.MinValue and
            // therefore NULL.
            if (value == null || !long.TryParse(value.ToString(), out longVal))
            {
                return Add(name, long.MinValue);
            }
            else
            {
                return Add(name, System.Convert.ToInt64(value));
            }
        }

        public DbParameter AddString(string name, object value)
        {
            // null goes through the empty-string path and is bound as NULL.
            if (value == null)
            {
                return Add(name, "");
            }
            else
            {
                return Add(name, value.ToString());
            }
        }

        public DbParameter AddDouble(string name, object value)
        {
            double doubleVal;
            if (value == null || !double.TryParse(value.ToString(), out doubleVal))
            {
                return Add(name, double.MinValue);
            }
            else
            {
                return Add(name, System.Convert.ToDouble(value));
            }
        }

        public DbParameter AddDecimal(string name, object value)
        {
            decimal decimalVal;
            if (value == null || !decimal.TryParse(value.ToString(), out decimalVal))
            {
                return Add(name, decimal.MinValue);
            }
            else
            {
                return Add(name, System.Convert.ToDecimal(value));
            }
        }

        public DbParameter AddDateTime(string name, object value)
        {
            System.DateTime dateVal;
            // The parsed result is discarded; Convert.ToDateTime on the original keeps a DateTime
            // unchanged, so the string round trip does not cut its precision.
            if (value == null || !System.DateTime.TryParse(value.ToString(), out dateVal))
            {
                return Add(name, System.DateTime.MinValue);
            }
            else
            {
                return Add(name, System.Convert.ToDateTime(value));
            }
        }

        /// <summary>
        /// Appends the caller's parameter unchanged, with no NULL mapping or type setting.
        /// </summary>
        public DbParameter AddParameter(DbParameter par)
        {
            mParameters.Add(par);
            return par;
        }

        /// <summary>
        /// Prida parametr se serverovym casem
        /// </summary>
        /// <param name="name">Nazev parametru</param>
        public DbParameter AddDatabaseTime(string name)
        {
            // The value is read from the server clock through DB and then goes through the
            // DateTime overload.
            return Add(name, DB.GetDatabaseTime());
        }

        /// <summary>
        /// Preda aktualni jazykovy kod DB
        /// </summary>
        /// <param name="name">Nazev parametru</param>
        public DbParameter AddLanguageCode(string name)
        {
            return Add(name, DB.LanguageCode);
        }

        /// <summary>
        /// Serializuje parametry do radku ve tvaru jmeno|typ|hodnota.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string ps = "";

            // Emits one line per parameter as name|DbType|value, joined by CRLF. For example,
            // Add("id", 42L) gives "id|Int64|42" and a NULL value gives "id|Int64|".
            foreach (DbParameter dbp in mParameters)
            {

                sb.Append(ps + dbp.ParameterName);
                sb.Append("|" + dbp.DbType + "|");
                ps = "\r\n";

                string vType, vValue;
                SerializeValue(dbp.Value, out vType, out vValue);
                sb.Append(vValue);

            }

            return sb.ToString();
        }

        /// <summary>
        /// Vytvori parametr pro update metody (na zaklade DataRow)
        /// </summary>
        public static ParameterCollection CreateFromDataTable(DBLib DB, DataRow values, string IdColumn)
        {
            ParameterCollection pc = new ParameterCollection(DB);
            foreach (DataColumn dc in values.Table.Columns)
            {
                // The id column is skipped case-insensitively, so IdColumn "ID" skips a column
                // named "id". Every other column is added using its declared DataType.
                if (dc.ColumnName.ToLower()==IdColumn.ToLower())
                {
                }
                else  pc.Add(dc.ColumnName, values[dc], dc.DataType); 
            }
            return pc;
        }

        /// <summary>
        /// Vraceni pole databazovych parametru podle tohoto objektu
        /// </summary>
        internal DbParameter[] ToArray()
        {
            return mParameters.ToArray();
        }

        /// <summary>
        /// Provede klonovani ParametCollection
        /// </summary>
        public ParameterCollection Clone()
        {
            ParameterCollection cl = new ParameterCollection(DB);
            foreach (DbParameter p in mParameters)
            {
                // Multi-parameters are rebuilt from their values. Other parameters are re-added by
                // value type, with only Direction and Size copied; a NULL value therefore comes
                // back without a DbType.
                if (p is DBMultiParameter)
                {
                    cl.AddArray(p.ParameterName, ((DBMultiParameter)p).Values);
                }
                else
                {
                    DbParameter c = cl.Add(p.ParameterName, p.Value);
                    c.Direction = p.Direction;
                    c.Size = p.Size;
                }
            }
            return cl;
        }

        public string GetSerialized()
        {
            StringBuilder str = new StringBuilder();
            // The writer appends into the StringBuilder, which is read only after Close below.
            XmlWriter writer = XmlWriter.Create(str);
            writer.WriteStartDocument();
            writer.WriteStartElement(XmlRoot);
            foreach (DbParameter param in this.Parameters)
            {
                writer.WriteStartElement(XmlParam);
                writer.WriteAttributeString(XmlName, param.ParameterName);
                writer.WriteAttributeString(XmlSize, param.Size.ToString());

                string type = null;
                string val = null;
                if (param is DBMultiParameter)
                {
                    DBMultiParameter multi = (DBMultiParameter)param;
                    // "Multiple" in the Direction attribute marks a multi-parameter, which gets
                    // one Value element per element. Single parameters store the
                    // ParameterDirection name instead.
                    writer.WriteAttributeString(XmlDirection, XmlMultiple);
                    foreach (object valObj in multi.Values)
                    {
                        this.SerializeValue(valObj, out type, out val);
                        writer.WriteStartElement(XmlValue);
                        writer.WriteAttributeString(XmlType, type);
                        writer.WriteString(val);
                        writer.WriteEndElement();
                    }
                }
                else
                {
                    this.SerializeValue(param.Value, out type, out val);
                    writer.WriteAttributeString(XmlDirection, param.Direction.ToString());
                    writer.WriteStartElement(XmlValue);
                    writer.WriteAttributeString(XmlType, type);
                    writer.WriteString(val);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();
            return str.ToString();
        }


        /// <summary>
        /// Produces a type tag and culture-invariant text through XmlConvert. DateTime keeps its
        /// Kind, and byte[] is Base64. Any other runtime type, such as bool, throws.
        /// </summary>
        private void SerializeValue(object val, out string type, out string serialized)
        {
            if (val == null || val is System.DBNull)
            {
                type = "null";
                serialized = "";
            }
            else if (val is byte[])
            {
                type = "byte[]";
                serialized = Convert.ToBase64String((byte[])val);
            }
            else if (val is DateTime)
            {
                type = "DateTime";
                serialized = XmlConvert.ToString((DateTime)val, XmlDateTimeSerializationMode.RoundtripKind);
            }
            else if (val is long)
            {
                type = "long";
                serialized = XmlConvert.ToString((long)val);
            }
            else if (val is int)
            {
                type = "int";
                serialized = XmlConvert.ToString((int)val);
            }
            else if (val is double)
            {
                type = "double";
                serialized = XmlConvert.ToString((double)val);
            }
            else if (val is decimal)
            {
                // The capitalised tag must match the "Decimal" case in DeserializeValue.
                type = "Decimal";
                serialized = XmlConvert.ToString((decimal)val);
            }
            else if (val is string)
            {
                type = "string";
                serialized = (string)val;
            }
            else
            {
                throw new Exception("Unknown type! " + val.GetType().ToString());
            }
        }

        public void FillFromSerialized(string xmlString)
        {
            // Existing parameters are cleared first, so loading replaces the contents instead of
            // merging.
            mParameters.Clear();
            XmlDocument doc = new XmlDocument();
            // With no resolver set, external entities and DTDs referenced by the XML are not
            // fetched.
            doc.XmlResolver = null;
            doc.LoadXml(xmlString);
            foreach (XmlNode xmlPar in doc.DocumentElement.ChildNodes)
            {
                // The Direction attribute selects the branch. Any value other than "Multiple" must
                // be a ParameterDirection name, or Enum.Parse throws.
                switch (xmlPar.Attributes[XmlDirection].Value)
                {
                    case XmlMultiple:
                        List<object> multiVals = new List<object>();
                        foreach (XmlNode xmlVal in xmlPar.ChildNodes)
                        {
                            multiVals.Add(this.DeserializeValue(xmlVal.Attributes[XmlType].Value, xmlVal.InnerText));
                        }
                        var mp = new DBMultiParameter(DB, xmlPar.Attributes[XmlName].Value, multiVals.ToArray());
                        mParameters.Add(mp);
                        break;
                    default:
                        // DbType is not restored here; the provider infers it from the
                        // deserialized value.
                        var par = DB.CreateParameter();
                        par.Direction = (ParameterDirection)System.Enum.Parse(typeof(ParameterDirection), xmlPar.Attributes[XmlDirection].Value);
                        par.ParameterName = xmlPar.Attributes[XmlName].Value;
                        // A single parameter has exactly one Value child, which is read first.
                        XmlNode valnode = xmlPar.ChildNodes[0];
                        par.Value = this.DeserializeValue(valnode.Attributes[XmlType].Value, valnode.InnerText);
                        par.Size = int.Parse(xmlPar.Attributes[XmlSize].Value);
                        mParameters.Add(par);
                        break;
                }
            }
        }

        /// <summary>
        /// Inverse of SerializeValue. The "null" tag yields DBNull rather than a null reference, so
        /// the parameter still binds as database NULL.
        /// </summary>
        private object DeserializeValue(string type, string val)
        {
            switch (type)
            {
                case "null":
                    return DBNull.Value;
                case "byte[]":
                    return System.Convert.FromBase64String(val);
                case "DateTime":
                    return XmlConvert.ToDateTime(val, XmlDateTimeSerializationMode.RoundtripKind);
                case "long":
                    return XmlConvert.ToInt64(val);
                case "int":
                    return XmlConvert.ToInt32(val);
                case "double":
                    return XmlConvert.ToDouble(val);
                case "Decimal":
                    return XmlConvert.ToDecimal(val);
                case "string":
                    return val;
                default:
                    throw new Exception("Unknown type! " + type);
            }
        }

        /// <summary>
        /// Exposes the live list, so adding parameters while iterating Parameters makes the List
        /// enumerator throw.
        /// </summary>
        private class PCEnumerable : System.Collections.IEnumerable
        {
            ParameterCollection pc;
            internal PCEnumerable(ParameterCollection pc)
            {
                this.pc = pc;
            }

            public System.Collections.IEnumerator GetEnumerator()
            {
                return pc.mParameters.GetEnumerator();
            }
        }
    }
}
