// Stand-in for DevExpress XPO (and the database engines), written for ScaleServerService.
// The database is one XML file: a <Database> root with one element per row, named after
// the class, and one attribute per persistent property. A GCRecord attribute marks a
// deleted row.

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;

namespace DevExpress.Xpo
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PersistentAttribute : Attribute
    {
        public PersistentAttribute(string name)
        {
            Name = name;
        }

        internal string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public sealed class NonPersistentAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SizeAttribute : Attribute
    {
        /// <summary>
        /// The size is ignored, so nothing limits the length of a stored string, whereas XPO uses
        /// this attribute to set the column size when it creates the schema.
        /// </summary>
        public SizeAttribute(int size)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class KeyAttribute : Attribute
    {
        public bool AutoGenerate { get; set; }
    }

    public interface IDataLayer : IDisposable
    {
    }

    public static class XpoDefault
    {
        public static IDataLayer DataLayer { get; set; }

        /// <summary>
        /// The auto-create option is ignored and no database is opened here. The layer only carries
        /// the connection string, which GetFileName falls back to when a Session has none of its
        /// own.
        /// </summary>
        public static IDataLayer GetDataLayer(string connectionString, AutoCreateOption autoCreateOption)
        {
            return new XmlDataLayer(connectionString);
        }
    }

    internal sealed class XmlDataLayer : IDataLayer
    {
        public XmlDataLayer(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        public void Dispose()
        {
        }
    }

    public class Session : Component, ISupportInitialize
    {
        const string Deleted = "GCRecord";

        static readonly Dictionary<string, object> Locks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        [ThreadStatic]
        static Session loading;

        public Session()
        {
        }

        public Session(IContainer container)
        {
            container.Add(this);
        }

        public string ConnectionString { get; set; }

        public bool? IsObjectModifiedOnNonPersistentPropertyChange { get; set; }

        /// <summary>
        /// This is stored but never read here, so every save writes all persistent properties,
        /// whereas XPO uses this setting to save only the modified ones.
        /// </summary>
        public bool TrackPropertiesModifications { get; set; }

        internal bool IsLoadingObjects => loading == this;

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }

        public void Connect()
        {
            // Nothing is held open; this only checks that a database is configured.
            GetFileName();
        }

        public void Disconnect()
        {
        }

        public T FindObject<T>(CriteriaOperator criteria)
        {
            return (T)FindObject(typeof(T), criteria);
        }

        /// <summary>
        /// Only Equal on one persistent property is accepted, whereas XPO evaluates any criteria. A
        /// null value matches rows that lack the attribute, and a reference property is compared by
        /// the key text of the object.
        /// </summary>
        public object FindObject(Type type, CriteriaOperator criteria)
        {
            var op = criteria as BinaryOperator;
            if (op == null || op.OperatorType != BinaryOperatorType.Equal)
                throw new NotSupportedException("Only BinaryOperator Equal is supported.");

            PropertyInfo p = Property(type, op.PropertyName);
            return Use(doc => Find(doc, type, p, op.Value, false));
        }

        internal List<XPCustomObject> Load(Type type, bool selectDeleted)
        {
            return Use(doc => Rows(doc, type, selectDeleted).Select(r => Create(doc, type, r)).ToList());
        }

        /// <summary>
        /// This saves at once by rewriting the whole XML file, under a lock that holds only within
        /// this process. An int key of 0 gets one more than the highest key among all rows of the
        /// type, deleted ones included, so keys 1, 2 and a deleted 5 give 6. A replaced row keeps
        /// its GCRecord mark.
        /// </summary>
        internal void Save(XPCustomObject o)
        {
            Type t = o.GetType();
            PropertyInfo key = Key(t);
            o.isSaving = true;
            try
            {
                Use(doc =>
                {
                    if (key.PropertyType == typeof(int) && (int)key.GetValue(o) == 0)
                        key.SetValue(o, Rows(doc, t, true).Select(r => (int?)r.Attribute(key.Name) ?? 0).DefaultIfEmpty().Max() + 1);

                    var row = new XElement(Table(t), Properties(t)
                        .Select(p => new { p.Name, Value = Text(p.GetValue(o)) })
                        .Where(a => a.Value != null)
                        .Select(a => new XAttribute(a.Name, a.Value)));

                    object k = key.GetValue(o);
                    XElement old = Rows(doc, t, true).FirstOrDefault(r => Matches(r, key, k));
                    if (old == null)
                        doc.Root.Add(row);
                    else
                        old.ReplaceAttributes(row.Attributes(), old.Attribute(Deleted));
                    return doc;
                }, true);
            }
            finally
            {
                o.isSaving = false;
            }
        }

        // Runs an action on the database file under its lock, and writes the file back if asked.
        T Use<T>(Func<XDocument, T> action, bool write = false)
        {
            string path = GetFileName();
            object gate;
            lock (Locks)
            {
                string full = Path.GetFullPath(path);
                if (!Locks.TryGetValue(full, out gate))
                    Locks[full] = gate = new object();
            }

            lock (gate)
            {
                // Streams, not XDocument.Load(path): that takes the path as a URI and turns '\' into '/'.
                XDocument doc = new XDocument(new XElement("Database"));
                if (File.Exists(path))
                {
                    using (Stream stream = File.OpenRead(path))
                        doc = XDocument.Load(stream);
                }

                T result = action(doc);
                if (write)
                {
                    using (Stream stream = File.Create(path))
                        doc.Save(stream);
                }

                return result;
            }
        }

        string GetFileName()
        {
            string cs = ConnectionString;
            if (string.IsNullOrEmpty(cs))
                cs = (XpoDefault.DataLayer as XmlDataLayer)?.ConnectionString ?? string.Empty;

            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in cs.Split(';'))
            {
                int i = part.IndexOf('=');
                if (i > 0)
                    parts[part.Substring(0, i).Trim()] = part.Substring(i + 1).Trim();
            }

            string file;
            if (parts.ContainsKey("XpoProvider"))
                parts.TryGetValue("Data Source", out file);
            else if (parts.TryGetValue("Initial Catalog", out file) && file.Length > 0)
                file = Path.Combine(Directory.GetCurrentDirectory(), file);

            if (string.IsNullOrEmpty(file))
                throw new InvalidOperationException("The connection string names no database.");
            return file;
        }

        XPCustomObject Find(XDocument doc, Type t, PropertyInfo p, object value, bool selectDeleted)
        {
            XElement row = Rows(doc, t, selectDeleted).FirstOrDefault(r => Matches(r, p, value));
            return row == null ? null : Create(doc, t, row);
        }

        XPCustomObject Create(XDocument doc, Type t, XElement row)
        {
            Session previous = loading;
            XPCustomObject o;
            loading = this;
            try
            {
                o = (XPCustomObject)Activator.CreateInstance(t, this);
            }
            finally
            {
                loading = previous;
            }

            o.isLoading = true;
            try
            {
                foreach (PropertyInfo p in Properties(t))
                {
                    XAttribute a = row.Attribute(p.Name);
                    if (a != null)
                        p.SetValue(o, Parse(doc, a.Value, p.PropertyType));
                }

                o.isDeleted = row.Attribute(Deleted) != null;
            }
            finally
            {
                o.isLoading = false;
            }

            return o;
        }

        bool Matches(XElement row, PropertyInfo p, object value)
        {
            XAttribute a = row.Attribute(p.Name);
            if (a == null || value == null)
                return a == null && value == null;
            if (IsPersistent(p.PropertyType))
                return a.Value == Text(value);

            Type t = p.PropertyType;
            return Equals(Parse(null, a.Value, t), t.IsInstanceOfType(value) ? value : Parse(null, Text(value), t));
        }

        object Parse(XDocument doc, string s, Type t)
        {
            if (IsPersistent(t))
            {
                PropertyInfo key = Key(t);
                return Find(doc, t, key, Parse(doc, s, key.PropertyType), true);
            }

            if (t.IsEnum)
                return Enum.Parse(t, s);
            if (t == typeof(DateTime))
                return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (t == typeof(Guid))
                return new Guid(s);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        static string Text(object value)
        {
            if (value is XPCustomObject o)
                return Text(Key(o.GetType()).GetValue(o));
            if (value is DateTime d)
                return d.ToString("o", CultureInfo.InvariantCulture);
            if (value is bool b)
                return b ? "true" : "false";
            if (value is double x)
                return x.ToString("R", CultureInfo.InvariantCulture);
            if (value is IFormattable f)
                return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString();
        }

        static bool IsPersistent(Type t)
        {
            return typeof(XPCustomObject).IsAssignableFrom(t);
        }

        static string Table(Type t)
        {
            return t.GetCustomAttribute<PersistentAttribute>(false)?.Name ?? t.Name;
        }

        static IEnumerable<XElement> Rows(XDocument doc, Type t, bool selectDeleted)
        {
            return doc.Root.Elements(Table(t)).Where(r => selectDeleted || r.Attribute(Deleted) == null);
        }

        static IEnumerable<PropertyInfo> Properties(Type t)
        {
            return t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetGetMethod() != null && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0)
                .Where(p => !p.IsDefined(typeof(NonPersistentAttribute), true));
        }

        static PropertyInfo Property(Type t, string name)
        {
            PropertyInfo p = Properties(t).FirstOrDefault(x => x.Name == name);
            if (p == null)
                throw new ArgumentException($"{t.Name} has no persistent property {name}.");
            return p;
        }

        static PropertyInfo Key(Type t)
        {
            return Properties(t).FirstOrDefault(p => p.IsDefined(typeof(KeyAttribute), true)) ?? Property(t, "Oid");
        }
    }

    public class XPCustomObject
    {
        readonly Session session;
        internal bool isLoading;
        internal bool isSaving;
        internal bool isDeleted;

        public XPCustomObject(Session session)
        {
            this.session = session;
            if (!session.IsLoadingObjects)
                AfterConstruction();
        }

        public bool IsLoading => isLoading;

        public bool IsSaving => isSaving;

        public bool IsDeleted => isDeleted;

        public virtual void AfterConstruction()
        {
        }

        public void Save()
        {
            session.Save(this);
        }

        /// <summary>
        /// This only assigns the value and reports whether it changed. XPO's version also raises
        /// the change notification (OnChanged), which nothing here does.
        /// </summary>
        protected bool SetPropertyValue<T>(string propertyName, ref T propertyValueHolder, T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(propertyValueHolder, newValue))
                return false;
            propertyValueHolder = newValue;
            return true;
        }
    }

    public class XPObject : XPCustomObject
    {
        public XPObject(Session session)
            : base(session)
        {
        }

        public int Oid { get; set; }
    }

    public class XPCollection<T> : IEnumerable<T>, IDisposable
        where T : XPCustomObject
    {
        readonly Session session;
        List<T> items;

        public XPCollection(Session session)
        {
            this.session = session;
        }

        public bool SelectDeleted { get; set; }

        public SortingCollection Sorting { get; set; }

        public void Load()
        {
            IEnumerable<T> rows = session.Load(typeof(T), SelectDeleted).Cast<T>();
            IOrderedEnumerable<T> sorted = null;
            foreach (SortProperty s in Sorting?.Properties ?? new SortProperty[0])
            {
                PropertyInfo p = typeof(T).GetProperty(s.PropertyName);
                Func<T, object> key = o => p.GetValue(o);
                bool down = s.Direction == SortingDirection.Descending;
                if (sorted == null)
                    sorted = down ? rows.OrderByDescending(key) : rows.OrderBy(key);
                else
                    sorted = down ? sorted.ThenByDescending(key) : sorted.ThenBy(key);
            }

            items = (sorted ?? rows).ToList();
        }

        public IEnumerator<T> GetEnumerator()
        {
            if (items == null)
                Load();
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            items = null;
        }
    }

    public class SortingCollection
    {
        public SortingCollection(params SortProperty[] properties)
        {
            Properties = properties;
        }

        internal SortProperty[] Properties { get; }
    }

    public class SortProperty
    {
        public SortProperty(string propertyName, SortingDirection direction)
        {
            PropertyName = propertyName;
            Direction = direction;
        }

        internal string PropertyName { get; }

        internal SortingDirection Direction { get; }
    }
}
