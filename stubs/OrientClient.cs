// Stand-in for the OrientDB-NET.binary driver (Orient.Client) and the OrientDB server, which no
// registry here serves: an in-memory graph database in this process that stores records and edges
// and runs the SQL that BIMBook writes. Only the members that BIMBook calls, plus Empty() for the
// database administrator's part (tests and the example).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Orient.Client
{
    public enum ODatabaseType { Document, Graph }

    public class ORID : IEquatable<ORID>
    {
        public ORID(string rid) { RID = rid; }
        public string RID { get; }
        public override string ToString() { return RID; }
        public bool Equals(ORID other) { return !(other is null) && other.RID == RID; }
        public override bool Equals(object obj) { return Equals(obj as ORID); }
        public override int GetHashCode() { return RID == null ? 0 : RID.GetHashCode(); }
        public static bool operator ==(ORID a, ORID b) { return a is null ? b is null : a.Equals(b); }
        public static bool operator !=(ORID a, ORID b) { return !(a == b); }
    }

    public class ODocument
    {
        internal ODocument(ORID orid, string className, Dictionary<string, object> fields)
        {
            ORID = orid;
            OClassName = className;
            Fields = new Dictionary<string, object>(fields);
        }
        public ORID ORID { get; }
        public string OClassName { get; }
        public Dictionary<string, object> Fields { get; }
        public object this[string name]
        {
            get { return Fields.TryGetValue(name, out object value) ? value : null; }
            set { Fields[name] = value; }
        }
        public bool HasField(string name) { return Fields.ContainsKey(name); }
        /// <summary>Class names are matched without regard to case.</summary>
        internal bool IsOf(string className) { return OClassName.Equals(className, StringComparison.OrdinalIgnoreCase); }
        internal virtual ODocument Copy() { return new ODocument(ORID, OClassName, Fields); }
    }

    /// <summary>An edge record: its fields "out" and "in" hold the ORIDs of its two vertices.</summary>
    public class OEdge : ODocument
    {
        internal OEdge(ORID orid, string className, Dictionary<string, object> fields) : base(orid, className, fields) { }
        internal ORID Out { get { return (ORID)this["out"]; } }
        internal ORID In { get { return (ORID)this["in"]; } }
        internal override ODocument Copy() { return new OEdge(ORID, OClassName, Fields); }
    }

    /// <summary>One database of the in-process server: its records in the order they were created.</summary>
    internal class OStore
    {
        private static readonly Dictionary<string, OStore> Server = new Dictionary<string, OStore>();
        private readonly List<ODocument> _records = new List<ODocument>();
        private readonly Dictionary<ORID, ODocument> _byId = new Dictionary<ORID, ODocument>();
        private readonly Dictionary<string, int> _clusters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, long> _positions = new Dictionary<int, long>();
        internal readonly object Lock = new object();

        internal static OStore Open(string name)
        {
            lock (Server)
            {
                // A database name not seen before is created empty here, whereas an OrientDB
                // server refuses to open a database that does not exist.
                if (!Server.TryGetValue(name, out OStore store)) Server.Add(name, store = new OStore());
                return store;
            }
        }

        internal IEnumerable<ODocument> Records { get { return _records; } }
        internal IEnumerable<OEdge> Edges { get { return _records.OfType<OEdge>(); } }
        internal IEnumerable<ODocument> OfClass(string className) { return _records.Where(d => d.IsOf(className)); }

        internal ODocument Get(ORID orid)
        {
            return orid != null && _byId.TryGetValue(orid, out ODocument doc) ? doc : null;
        }

        internal ODocument Add(string className, Dictionary<string, object> fields, bool edge)
        {
            // Any class name is accepted and given its own cluster on first use, whereas OrientDB
            // only creates vertices and edges of classes already defined as extending V or E.
            if (!_clusters.TryGetValue(className, out int cluster))
            {
                cluster = 10 + _clusters.Count;
                _clusters.Add(className, cluster);
                _positions.Add(cluster, 0);
            }
            var orid = new ORID("#" + cluster + ":" + _positions[cluster]++);
            ODocument doc = edge ? new OEdge(orid, className, fields) : new ODocument(orid, className, fields);
            _records.Add(doc);
            _byId.Add(orid, doc);
            return doc;
        }

        internal void Remove(ODocument doc)
        {
            _records.Remove(doc);
            _byId.Remove(doc.ORID);
        }

        internal void Clear()
        {
            _records.Clear();
            _byId.Clear();
            _clusters.Clear();
            _positions.Clear();
        }
    }

    public class ODatabase : IDisposable
    {
        private OStore _store;

        /// <summary>Every host and port reach the one server in this process; there is no sign-in check.</summary>
        public ODatabase(string host, int port, string database, ODatabaseType type, string user, string password)
        {
            _store = OStore.Open(database);
        }

        internal OStore Store
        {
            get
            {
                if (_store == null) throw new ObjectDisposedException(nameof(ODatabase));
                return _store;
            }
        }

        public OSqlCreate Create { get { return new OSqlCreate(this); } }
        public OSqlDelete Delete { get { return new OSqlDelete(this); } }
        public OSqlSelect Select(params string[] fields) { return new OSqlSelect(this).Select(fields); }
        public OSqlUpdate Update() { return new OSqlUpdate(this, null); }
        public OSqlUpdate Update(ORID orid) { return new OSqlUpdate(this, orid); }

        public List<ODocument> Query(string sql)
        {
            lock (Store.Lock) return new OSqlRunner(Store, sql).Run().Select(d => d.Copy()).ToList();
        }

        /// <summary>The administrator's part: removes every record of this database.</summary>
        public void Empty()
        {
            lock (Store.Lock) Store.Clear();
        }

        /// <summary>
        /// Only drops the link to the shared store; there is no connection to close, and the
        /// records stay for any other ODatabase opened on the same name.
        /// </summary>
        public void Dispose() { _store = null; }
    }

    /// <summary>A comparison of one field with a value, or a test that the field is null.</summary>
    internal class OCondition
    {
        internal string Field;
        internal string Operator;
        internal object Value;

        internal bool Test(OStore store, ODocument doc)
        {
            object stored = FieldValue(store, doc, Field);
            if (Operator == "IS NULL") return stored == null;
            if (stored == null) return false;
            bool same = Same(stored, Value, Field.Equals("@rid", StringComparison.OrdinalIgnoreCase));
            return Operator == "=" ? same : !same;
        }

        internal static object FieldValue(OStore store, ODocument doc, string field)
        {
            if (field.Equals("@rid", StringComparison.OrdinalIgnoreCase)) return doc.ORID;
            if (field.Equals("@class", StringComparison.OrdinalIgnoreCase)) return doc.OClassName;
            if (doc.HasField(field)) return doc[field];
            bool incoming = field.StartsWith("in_"), outgoing = field.StartsWith("out_");
            if (!incoming && !outgoing) return null;
            string edgeClass = field.Substring(incoming ? 3 : 4);
            List<ORID> edges = store.Edges
                .Where(e => e.IsOf(edgeClass) && (incoming ? e.In : e.Out) == doc.ORID)
                .Select(e => e.ORID).ToList();
            return edges.Count == 0 ? null : edges;
        }

        private static bool Same(object stored, object value, bool isRid)
        {
            if (stored is ORID orid) return value is ORID ? orid.Equals(value) : isRid && value is string text && text == orid.RID;
            if (IsNumber(stored) && IsNumber(value)) return Convert.ToDouble(stored, CultureInfo.InvariantCulture) == Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (stored is bool || stored is string) return stored.Equals(value);
            return false;
        }

        internal static bool IsNumber(object value)
        {
            return value is short || value is int || value is long || value is float || value is double || value is decimal || value is byte;
        }
    }

    public class OSqlCreate
    {
        private readonly ODatabase _db;
        internal OSqlCreate(ODatabase db) { _db = db; }
        public OSqlCreateVertex Vertex(string className) { return new OSqlCreateVertex(_db, className); }
        public OSqlCreateEdge Edge(string className) { return new OSqlCreateEdge(_db, className); }
    }

    public class OSqlCreateVertex
    {
        private readonly ODatabase _db;
        private readonly string _class;
        private readonly Dictionary<string, object> _fields = new Dictionary<string, object>();
        internal OSqlCreateVertex(ODatabase db, string className) { _db = db; _class = className; }
        public OSqlCreateVertex Set<T>(string field, T value) { _fields[field] = value; return this; }
        public ODocument Run()
        {
            lock (_db.Store.Lock) return _db.Store.Add(_class, _fields, false).Copy();
        }
    }

    public class OSqlCreateEdge
    {
        private readonly ODatabase _db;
        private readonly string _class;
        private readonly Dictionary<string, object> _fields = new Dictionary<string, object>();
        private ORID _from, _to;
        internal OSqlCreateEdge(ODatabase db, string className) { _db = db; _class = className; }
        public OSqlCreateEdge Set<T>(string field, T value) { _fields[field] = value; return this; }
        public OSqlCreateEdge From(ORID orid) { _from = orid; return this; }
        public OSqlCreateEdge To(ORID orid) { _to = orid; return this; }
        public OEdge Run()
        {
            lock (_db.Store.Lock)
            {
                foreach (ORID end in new[] { _from, _to })
                    if (!(_db.Store.Get(end) is ODocument vertex) || vertex is OEdge)
                        throw new InvalidOperationException("Cannot create edge " + _class + ": vertex " + end + " is not stored");
                _fields["out"] = _from;
                _fields["in"] = _to;
                return (OEdge)_db.Store.Add(_class, _fields, true).Copy();
            }
        }
    }

    public class OSqlDelete
    {
        private readonly ODatabase _db;
        internal OSqlDelete(ODatabase db) { _db = db; }
        public OSqlDeleteEdge Edge() { return new OSqlDeleteEdge(_db, null); }
        public OSqlDeleteEdge Edge(string className) { return new OSqlDeleteEdge(_db, className); }
        public OSqlDeleteVertex Vertex(string className) { return new OSqlDeleteVertex(_db, className); }
    }

    public class OSqlDeleteEdge
    {
        private readonly ODatabase _db;
        private readonly string _class;
        private ORID _from, _to;
        internal OSqlDeleteEdge(ODatabase db, string className) { _db = db; _class = className; }
        public OSqlDeleteEdge From(ORID orid) { _from = orid; return this; }
        public OSqlDeleteEdge To(ORID orid) { _to = orid; return this; }
        public int Run()
        {
            lock (_db.Store.Lock)
            {
                List<OEdge> edges = _db.Store.Edges.Where(e =>
                    (_class == null || e.IsOf(_class)) &&
                    (_from == null || e.Out == _from) && (_to == null || e.In == _to)).ToList();
                edges.ForEach(_db.Store.Remove);
                return edges.Count;
            }
        }
    }

    /// <summary>The WHERE part that the update and delete builders share: Where(field).Equals(value)[.And(...)].</summary>
    public abstract class OSqlFilter<TBuilder> where TBuilder : OSqlFilter<TBuilder>
    {
        internal readonly List<OCondition> Conditions = new List<OCondition>();
        public TBuilder Where(string field) { Conditions.Add(new OCondition { Field = field }); return (TBuilder)this; }
        public TBuilder And(string field) { return Where(field); }
        public TBuilder Equals<T>(T value)
        {
            Conditions[Conditions.Count - 1].Operator = "=";
            Conditions[Conditions.Count - 1].Value = value;
            return (TBuilder)this;
        }
        internal bool Matches(OStore store, ODocument doc) { return Conditions.All(c => c.Test(store, doc)); }
    }

    public class OSqlDeleteVertex : OSqlFilter<OSqlDeleteVertex>
    {
        private readonly ODatabase _db;
        private readonly string _class;
        internal OSqlDeleteVertex(ODatabase db, string className) { _db = db; _class = className; }

        /// <summary>A deleted vertex takes its edges with it.</summary>
        public int Run()
        {
            lock (_db.Store.Lock)
            {
                List<ODocument> vertices = _db.Store.OfClass(_class).Where(d => !(d is OEdge) && Matches(_db.Store, d)).ToList();
                foreach (ODocument vertex in vertices)
                {
                    _db.Store.Edges.Where(e => e.Out == vertex.ORID || e.In == vertex.ORID).ToList().ForEach(_db.Store.Remove);
                    _db.Store.Remove(vertex);
                }
                return vertices.Count;
            }
        }
    }

    public class OSqlUpdate : OSqlFilter<OSqlUpdate>
    {
        private readonly ODatabase _db;
        private readonly ORID _orid;
        private string _class;
        private readonly Dictionary<string, object> _fields = new Dictionary<string, object>();
        internal OSqlUpdate(ODatabase db, ORID orid) { _db = db; _orid = orid; }
        public OSqlUpdate Class(string className) { _class = className; return this; }
        public OSqlUpdate Set<T>(string field, T value) { _fields[field] = value; return this; }
        public int Run()
        {
            lock (_db.Store.Lock)
            {
                List<ODocument> records = _orid != null
                    ? new[] { _db.Store.Get(_orid) }.Where(d => d != null).ToList()
                    : _db.Store.OfClass(_class).Where(d => Matches(_db.Store, d)).ToList();
                foreach (ODocument record in records)
                    foreach (var field in _fields) record[field.Key] = field.Value;
                return records.Count;
            }
        }
    }

    public class OSqlSelect
    {
        private readonly ODatabase _db;
        private string[] _fields = new string[0];
        private string _target;
        private readonly List<string> _conditions = new List<string>();
        private string _field;
        private string _orderBy;

        public OSqlSelect() { }
        internal OSqlSelect(ODatabase db) { _db = db; }

        public OSqlSelect Select(params string[] fields) { _fields = fields; return this; }
        public OSqlSelect From(string target) { _target = target; return this; }
        public OSqlSelect From(OSqlSelect query) { _target = "(" + query + ")"; return this; }
        public OSqlSelect Where(string field) { _field = field; return this; }
        public OSqlSelect And(string field) { _field = field; return this; }
        public OSqlSelect Equals<T>(T value) { _conditions.Add(_field + " = " + Render(value)); return this; }
        public OSqlSelect IsNull() { _conditions.Add(_field + " IS NULL"); return this; }
        public OSqlSelect OrderBy(string field) { _orderBy = field; return this; }

        public List<ODocument> ToList()
        {
            if (_db == null) throw new InvalidOperationException("This query has no database to run on");
            return _db.Query(ToString());
        }

        public override string ToString()
        {
            string sql = "SELECT" + (_fields.Length > 0 ? " " + string.Join(", ", _fields) : "") + " FROM " + _target;
            if (_conditions.Count > 0) sql += " WHERE " + string.Join(" AND ", _conditions);
            if (_orderBy != null) sql += " ORDER BY " + _orderBy;
            return sql;
        }

        private static string Render(object value)
        {
            switch (value)
            {
                case null: return "null";
                case ORID orid: return orid.RID;
                case bool flag: return flag ? "true" : "false";
                case string text: return "'" + text.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            }
            if (OCondition.IsNumber(value)) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return Render(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Parses and runs one statement of the SQL that BIMBook and OSqlSelect write.</summary>
    internal class OSqlRunner
    {
        private enum Kind { Word, Text, Rid, Number, Symbol }
        private struct Token { internal Kind Kind; internal string Text; }

        private readonly OStore _store;
        private readonly string _sql;
        private readonly List<Token> _tokens = new List<Token>();
        private int _pos;

        internal OSqlRunner(OStore store, string sql)
        {
            _store = store;
            _sql = sql;
            Tokenize();
        }

        internal List<ODocument> Run()
        {
            List<ODocument> result = Statement();
            if (_pos < _tokens.Count) throw Error();
            return result;
        }

        private Exception Error()
        {
            string near = _pos < _tokens.Count ? _tokens[_pos].Text : "the end";
            return new InvalidOperationException("Cannot read the SQL \"" + _sql + "\" near " + near);
        }

        private void Tokenize()
        {
            string s = _sql;
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '<' && i + 1 < s.Length && s[i + 1] == '>') { Add(Kind.Symbol, "<>"); i += 2; continue; }
                if ("(),=".IndexOf(c) >= 0) { Add(Kind.Symbol, c.ToString()); i++; continue; }
                int start = i;
                if (c == '\'' || c == '"')
                {
                    var text = new System.Text.StringBuilder();
                    for (i++; i < s.Length && s[i] != c; i++)
                    {
                        if (s[i] == '\\' && i + 1 < s.Length) i++;
                        text.Append(s[i]);
                    }
                    if (i >= s.Length) throw new InvalidOperationException("Cannot read the SQL \"" + _sql + "\": unclosed quote");
                    i++;
                    Add(Kind.Text, text.ToString());
                    continue;
                }
                if (c == '#')
                {
                    for (i++; i < s.Length && (char.IsDigit(s[i]) || s[i] == ':' || s[i] == '-'); i++) { }
                    Add(Kind.Rid, s.Substring(start, i - start));
                    continue;
                }
                if (char.IsDigit(c) || (c == '-' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    for (i++; i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'); i++) { }
                    Add(Kind.Number, s.Substring(start, i - start));
                    continue;
                }
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '.')) i++;
                if (i == start) throw new InvalidOperationException("Cannot read the SQL \"" + _sql + "\" at '" + c + "'");
                Add(Kind.Word, s.Substring(start, i - start));
            }
        }

        private void Add(Kind kind, string text) { _tokens.Add(new Token { Kind = kind, Text = text }); }

        private bool IsNext(string text)
        {
            return _pos < _tokens.Count && (_tokens[_pos].Kind == Kind.Word || _tokens[_pos].Kind == Kind.Symbol)
                && _tokens[_pos].Text.Equals(text, StringComparison.OrdinalIgnoreCase);
        }

        private bool Accept(string text)
        {
            if (!IsNext(text)) return false;
            _pos++;
            return true;
        }

        private void Expect(string text) { if (!Accept(text)) throw Error(); }

        private Token Next(Kind kind)
        {
            if (_pos >= _tokens.Count || _tokens[_pos].Kind != kind) throw Error();
            return _tokens[_pos++];
        }

        /// <summary>
        /// Only SELECT and TRAVERSE statements are read here; anything else throws
        /// InvalidOperationException, unlike OrientDB, whose SQL also runs INSERT, UPDATE, DELETE
        /// and other commands.
        /// </summary>
        private List<ODocument> Statement()
        {
            if (Accept("SELECT")) return Select();
            if (Accept("TRAVERSE")) return Traverse();
            throw Error();
        }

        private List<ODocument> Select()
        {
            string expand = null;
            // Only a bare SELECT or SELECT EXPAND(field) is read here; a list of projected fields,
            // which OrientDB accepts, throws.
            if (Accept("EXPAND"))
            {
                Expect("(");
                expand = Next(Kind.Word).Text;
                Expect(")");
            }
            Expect("FROM");
            IEnumerable<ODocument> rows = Target();
            if (Accept("WHERE"))
            {
                List<OCondition> conditions = Conditions();
                rows = rows.Where(d => conditions.All(c => c.Test(_store, d))).ToList();
            }
            if (expand != null) rows = rows.SelectMany(d => Expand(OCondition.FieldValue(_store, d, expand))).ToList();
            if (Accept("ORDER"))
            {
                Expect("BY");
                string field = Next(Kind.Word).Text;
                rows = rows.OrderBy(d => OCondition.FieldValue(_store, d, field), Comparer<object>.Create(CompareValues)).ToList();
            }
            return rows.ToList();
        }

        private IEnumerable<ODocument> Expand(object value)
        {
            var links = value is ORID ? new object[] { value } : value is IEnumerable list && !(value is string) ? list.Cast<object>() : new object[0];
            return links.OfType<ORID>().Select(_store.Get).Where(d => d != null);
        }

        private static int CompareValues(object a, object b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (OCondition.IsNumber(a) && OCondition.IsNumber(b))
                return Convert.ToDouble(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
            if (a is string x && b is string y) return string.CompareOrdinal(x, y);
            if (a.GetType() == b.GetType() && a is IComparable comparable) return comparable.CompareTo(b);
            return string.CompareOrdinal(a.ToString(), b.ToString());
        }

        /// <summary>
        /// Only =, &lt;&gt; and IS NULL joined by AND are understood here; OrientDB's other
        /// operators such as &lt;, &gt;, LIKE, IN or OR throw.
        /// </summary>
        private List<OCondition> Conditions()
        {
            var conditions = new List<OCondition>();
            do
            {
                var condition = new OCondition { Field = Next(Kind.Word).Text };
                if (Accept("IS"))
                {
                    Expect("NULL");
                    condition.Operator = "IS NULL";
                }
                else
                {
                    if (Accept("=")) condition.Operator = "=";
                    else if (Accept("<>")) condition.Operator = "<>";
                    else throw Error();
                    condition.Value = Value();
                }
                conditions.Add(condition);
            } while (Accept("AND"));
            return conditions;
        }

        private object Value()
        {
            if (_pos >= _tokens.Count) throw Error();
            Token token = _tokens[_pos++];
            switch (token.Kind)
            {
                case Kind.Text: return token.Text;
                case Kind.Rid: return new ORID(token.Text);
                case Kind.Number: return double.Parse(token.Text, CultureInfo.InvariantCulture);
                case Kind.Word:
                    if (token.Text.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (token.Text.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                    return token.Text;
            }
            _pos--;
            throw Error();
        }

        /// <summary>A class name (its records in the order created), a record id, or a query in parentheses.</summary>
        private List<ODocument> Target()
        {
            if (Accept("("))
            {
                List<ODocument> rows = Statement();
                Expect(")");
                return rows;
            }
            if (_pos < _tokens.Count && _tokens[_pos].Kind == Kind.Rid)
            {
                ODocument doc = _store.Get(new ORID(Next(Kind.Rid).Text));
                return doc == null ? new List<ODocument>() : new List<ODocument> { doc };
            }
            // An unknown class gives an empty result here, while OrientDB reports an error for a
            // class that is not defined.
            string className = Next(Kind.Word).Text;
            return _store.OfClass(className).ToList();
        }

        private class Step
        {
            internal string Direction;
            internal List<string> Labels = new List<string>();
            internal bool Follows(ODocument edge)
            {
                return Labels.Count == 0 || Labels.Any(edge.IsOf);
            }
        }

        /// <summary>Recursive, depth first and pre-order; each record once, the start record first.</summary>
        private List<ODocument> Traverse()
        {
            var steps = new List<Step>();
            do
            {
                var step = new Step { Direction = Next(Kind.Word).Text.ToLowerInvariant() };
                if (step.Direction != "out" && step.Direction != "in" && step.Direction != "oute" && step.Direction != "ine")
                {
                    _pos--;
                    throw Error();
                }
                Expect("(");
                while (!Accept(")"))
                {
                    step.Labels.Add(Next(Kind.Text).Text);
                    Accept(",");
                }
                steps.Add(step);
            } while (Accept(","));
            // Only the steps and FROM are read here; OrientDB's WHILE, MAXDEPTH, LIMIT and
            // STRATEGY clauses make Run throw.
            Expect("FROM");
            List<ODocument> starts = Target();
            var visited = new HashSet<ORID>();
            var result = new List<ODocument>();
            foreach (ODocument start in starts) Visit(_store.Get(start.ORID), steps, visited, result);
            return result;
        }

        private void Visit(ODocument record, List<Step> steps, HashSet<ORID> visited, List<ODocument> result)
        {
            if (record == null || !visited.Add(record.ORID)) return;
            result.Add(record);
            foreach (ODocument next in Neighbours(record, steps).ToList()) Visit(next, steps, visited, result);
        }

        private IEnumerable<ODocument> Neighbours(ODocument record, List<Step> steps)
        {
            foreach (Step step in steps)
            {
                if (record is OEdge edge)
                {
                    if (!step.Follows(edge)) continue;
                    if (step.Direction == "out") yield return _store.Get(edge.In);
                    else if (step.Direction == "in") yield return _store.Get(edge.Out);
                    continue;
                }
                bool outward = step.Direction.StartsWith("out");
                foreach (OEdge e in _store.Edges.Where(e => (outward ? e.Out : e.In) == record.ORID && step.Follows(e)).ToList())
                {
                    if (step.Direction.EndsWith("e")) yield return e;
                    else yield return _store.Get(outward ? e.In : e.Out);
                }
            }
        }
    }
}
