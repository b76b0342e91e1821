// Stand-in for the Kingdee K3 Cloud BOS platform: the database (SQLite), the tables published from
// the metadata, K3's SQL as the plug-ins write it (only `select top N` and the fn_StrSplit join over
// an array parameter are translated), the ORM's load and save, sequences and bill numbers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Transactions;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    internal static class Database
    {
        /// <summary>Creates the tables of every form (every column NOT NULL with a default) and loads the metadata's data rows.</summary>
        internal static void Publish(Context ctx)
        {
            Execute(ctx, "CREATE TABLE IF NOT EXISTS T_BAS_SEQUENCE (FNAME TEXT PRIMARY KEY, FVALUE INTEGER NOT NULL DEFAULT 0)");
            Execute(ctx, "CREATE TABLE IF NOT EXISTS T_SEC_GRANT (FUSERID INTEGER NOT NULL DEFAULT 0, FOBJECTID TEXT NOT NULL DEFAULT ' ', FPERMISSIONITEM TEXT NOT NULL DEFAULT ' ', FORGID INTEGER NOT NULL DEFAULT 0)");
            Execute(ctx, "CREATE TABLE IF NOT EXISTS T_BAS_SYSPARAMETER (FORGID INTEGER NOT NULL DEFAULT 0, FFORMID TEXT NOT NULL DEFAULT ' ', FPARAMKEY TEXT NOT NULL DEFAULT ' ', FVALUE TEXT NOT NULL DEFAULT ' ')");
            foreach (var m in MetadataStore.All.Where(f => f.HasTable))
            {
                var head = m.BusinessInfo.Head;
                CreateTable(ctx, head.TableName, head.EntryPkFieldName, m.PkType == "string" ? "TEXT" : "INTEGER", null, head.Fields);
                foreach (var entry in m.BusinessInfo.Entrys.Where(e => !e.IsHead && e.TableName != null))
                    CreateTable(ctx, entry.TableName, entry.EntryPkFieldName, "INTEGER", head.EntryPkFieldName, entry.Fields);
            }
            foreach (var (table, row) in MetadataStore.Data)
            {
                Insert(ctx, "INSERT OR IGNORE", table, row.ToDictionary(c => c.Key, c => c.Value.ValueKind == JsonValueKind.Number ? c.Value.GetDecimal() : (object)c.Value.GetString()));
            }
        }

        private static void CreateTable(Context ctx, string table, string pk, string pkType, string fk, IEnumerable<Field> fields)
        {
            var cols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (fk != null) { cols[fk] = "INTEGER NOT NULL DEFAULT 0"; cols["FSEQ"] = "INTEGER NOT NULL DEFAULT 0"; }
            foreach (var f in fields.Where(f => f.FieldName != "" && !f.FieldName.Equals(pk, StringComparison.OrdinalIgnoreCase)))
                cols[f.FieldName] = ColumnType(f.ValueType);
            Execute(ctx, $"CREATE TABLE IF NOT EXISTS {table} ({pk} {pkType} PRIMARY KEY)");
            var existing = Query(ctx, $"PRAGMA table_info({table})").Select(r => (string)r["name"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var c in cols.Where(c => !existing.Contains(c.Key)))
                Execute(ctx, $"ALTER TABLE {table} ADD COLUMN {c.Key} {c.Value}");
        }

        private static string ColumnType(Type t)
        {
            if (t == typeof(string) || t == typeof(DateTime?)) return "TEXT NOT NULL DEFAULT ' ' COLLATE RTRIM"; // SQL Server: trailing spaces do not count in comparisons
            if (t == typeof(decimal)) return "NUMERIC NOT NULL DEFAULT 0";
            return "INTEGER NOT NULL DEFAULT 0";
        }

        internal static object DefaultOf(Type t) => t == typeof(string) || t == typeof(DateTime?) ? " " : (object)0;

        /// <summary>K3's SQL to SQLite: `select top N …` and `table(fn_StrSplit(@P,',',1))`.</summary>
        internal static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"table\(\s*fn_StrSplit\(\s*(@\w+)\s*,\s*'[^']*'\s*,\s*\d+\s*\)\s*\)", "(SELECT value AS FID FROM json_each($1))", RegexOptions.IgnoreCase);
            Match top;
            while ((top = Regex.Match(sql, @"\bselect\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase)).Success)
            {
                int depth = 0, end = top.Index + top.Length;
                for (; end < sql.Length; end++)
                {
                    if (sql[end] == '(') depth++;
                    else if (sql[end] == ')' && depth-- == 0) break;
                }
                sql = sql.Substring(0, top.Index) + "select " + sql.Substring(top.Index + top.Length, end - top.Index - top.Length)
                    + " limit " + top.Groups[1].Value + sql.Substring(end);
            }
            return sql;
        }

        private static object Bind(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case string s: return s;
                // In this stub a DateTime is stored as text to the second, so milliseconds are
                // lost. A SQL Server datetime keeps them to about a three-hundredth of a second.
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // In this stub a decimal is bound as a double, so values past about 15 significant
                // digits are rounded. A SQL Server decimal parameter stays exact.
                case decimal m: return (double)m;
                case bool b: return b ? 1 : 0;
                case IEnumerable e:
                    var items = e.Cast<object>().Select(i => Convert.ToString(i, CultureInfo.InvariantCulture)).ToList();
                    return items.All(i => long.TryParse(i, out _)) ? JsonSerializer.Serialize(items.Select(long.Parse)) : JsonSerializer.Serialize(items);
                default: return value;
            }
        }

        internal static SqliteCommand Command(Context ctx, string sql, IEnumerable<SqlParam> ps)
        {
            var conn = ctx.Connection;
            KDTransactionScope.Enlist(conn);
            var cmd = conn.CreateCommand();
            cmd.CommandText = Translate(sql);
            foreach (var p in ps ?? Enumerable.Empty<SqlParam>())
                cmd.Parameters.AddWithValue(p.Name, Bind(p.Value));
            return cmd;
        }

        internal static DynamicObjectCollection Query(Context ctx, string sql, params SqlParam[] ps)
        {
            using var cmd = Command(ctx, sql, ps);
            using var reader = cmd.ExecuteReader();
            var type = new DynamicObjectType("QueryResult");
            for (int i = 0; i < reader.FieldCount; i++) type.RegisterSimpleProperty(reader.GetName(i), typeof(object));
            var rows = new DynamicObjectCollection(type);
            while (reader.Read())
            {
                var row = new DynamicObject(type);
                for (int i = reader.FieldCount - 1; i >= 0; i--) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
            return rows;
        }

        internal static int Execute(Context ctx, string sql, params SqlParam[] ps)
        {
            using var cmd = Command(ctx, sql, ps);
            return cmd.ExecuteNonQuery();
        }

        internal static object Scalar(Context ctx, string sql, params SqlParam[] ps)
        {
            using var cmd = Command(ctx, sql, ps);
            return cmd.ExecuteScalar();
        }

        /// <summary>Next values of a sequence, kept above the keys already in every table that draws from it.</summary>
        internal static long[] NextSequence(Context ctx, string name, int count)
        {
            long last = Convert.ToInt64(Scalar(ctx, "SELECT FVALUE FROM T_BAS_SEQUENCE WHERE FNAME = @n", new SqlParam("@n", KDDbType.String, name)) ?? 0L);
            var tables = MetadataStore.All.SelectMany(m => m.BusinessInfo.Entrys).Where(e => name.Equals(e.IsHead ? e.DynamicObjectType.Form.Sequence : e.TableName, StringComparison.OrdinalIgnoreCase));
            foreach (var table in tables.Where(t => !t.IsHead || t.DynamicObjectType.Form.PkType != "string"))
                last = Math.Max(last, Convert.ToInt64(Scalar(ctx, $"SELECT IFNULL(MAX({table.EntryPkFieldName}), 0) FROM {table.TableName}")));
            Execute(ctx, "INSERT OR REPLACE INTO T_BAS_SEQUENCE (FNAME, FVALUE) VALUES (@n, @v)", new SqlParam("@n", KDDbType.String, name), new SqlParam("@v", KDDbType.Int64, last + count));
            return Enumerable.Range(1, count).Select(i => last + i).ToArray();
        }

        internal static string NextBillNo(Context ctx, string formId)
        {
            var n = NextSequence(ctx, "BILLNO:" + formId, 1)[0];
            // Bill numbers here are the form id's text after its last underscore, upper-cased,
            // followed by a six-digit counter kept per form. For example, an id ending in _Receive
            // with counter 12 gives RECEIVE000012. The host assigns numbers by its own bill coding
            // rules instead.
            return formId.Substring(formId.LastIndexOf('_') + 1).ToUpperInvariant() + n.ToString("D6", CultureInfo.InvariantCulture);
        }

        /// <summary>The whole object a base-data field refers to by its key.</summary>
        internal static DynamicObject Reference(Context ctx, Field f, object id) => Load(ctx, MetadataStore.Get(f.LookUpFormId), new[] { id }, 2).FirstOrDefault();

        internal static bool IsEmptyId(object id) => id == null || string.IsNullOrWhiteSpace(Convert.ToString(id, CultureInfo.InvariantCulture)) || "0".Equals(Convert.ToString(id, CultureInfo.InvariantCulture));

        /// <summary>Loads whole objects (entries included) of a form by key; references are loaded refDepth levels deep.</summary>
        internal static DynamicObject[] Load(Context ctx, FormMetadata m, IEnumerable<object> ids, int refDepth, Dictionary<string, DynamicObject> cache = null)
        {
            var head = m.BusinessInfo.Head;
            var keys = ids.Where(i => !IsEmptyId(i)).ToList();
            var idParam = new SqlParam("@ids", KDDbType.AnyType, keys);
            var rows = Query(ctx, $"SELECT * FROM {head.TableName} WHERE {head.EntryPkFieldName} IN (SELECT value FROM json_each(@ids))", idParam);
            var objs = new List<DynamicObject>();
            foreach (var row in rows)
            {
                var obj = new DynamicObject(head.DynamicObjectType);
                obj["Id"] = row[head.EntryPkFieldName];
                Fill(obj, head, row);
                objs.Add(obj);
            }
            foreach (var entry in m.BusinessInfo.Entrys.Where(e => !e.IsHead && e.TableName != null))
            {
                var entryRows = Query(ctx, $"SELECT * FROM {entry.TableName} WHERE {head.EntryPkFieldName} IN (SELECT value FROM json_each(@ids)) ORDER BY FSEQ", idParam);
                foreach (var obj in objs)
                {
                    var collection = (DynamicObjectCollection)obj[entry.EntryName];
                    foreach (var row in entryRows.Where(r => Convert.ToString(r[head.EntryPkFieldName]) == Convert.ToString(obj["Id"])))
                    {
                        var item = new DynamicObject(entry.DynamicObjectType);
                        item["Id"] = row[entry.EntryPkFieldName];
                        item["Seq"] = row["FSEQ"];
                        Fill(item, entry, row);
                        collection.Add(item);
                    }
                }
            }
            if (refDepth > 0) LoadReferences(ctx, objs, refDepth, cache);
            return keys.Select(k => objs.FirstOrDefault(o => Convert.ToString(o["Id"]) == Convert.ToString(k))).Where(o => o != null).ToArray();
        }

        private static void Fill(DynamicObject obj, Entity entity, DynamicObject row)
        {
            foreach (var f in entity.Fields.Where(f => f.FieldName != "" && row.DynamicObjectType.Properties.ContainsKey(f.FieldName)))
            {
                var value = row[f.FieldName];
                if (f.ValueType == typeof(string) && f.IsBaseData) value = Convert.ToString(value)?.Trim();
                obj[f.IsBaseData ? f.PropertyName + "_Id" : f.PropertyName] = value;
            }
        }

        /// <summary>Fills each base-data property X from X_Id with the referenced form's whole object.</summary>
        internal static void LoadReferences(Context ctx, IEnumerable<DynamicObject> objs, int refDepth, Dictionary<string, DynamicObject> cache = null)
        {
            cache ??= new Dictionary<string, DynamicObject>();
            foreach (var obj in objs)
                foreach (var p in obj.DynamicObjectType.Properties.ToList())
                {
                    if (p.ItemType != null) { LoadReferences(ctx, (DynamicObjectCollection)obj[p.Name], refDepth, cache); continue; }
                    if (p.Field == null || !p.Field.IsBaseData) continue;
                    var id = obj[p.Name + "_Id"];
                    var form = MetadataStore.Get(p.Field.LookUpFormId);
                    if (IsEmptyId(id) || form == null || !form.HasTable) { obj[p.Name] = null; continue; }
                    var key = form.Id + "|" + id;
                    if (!cache.TryGetValue(key, out var target))
                        cache[key] = target = Load(ctx, form, new[] { id }, refDepth - 1, cache).FirstOrDefault();
                    obj[p.Name] = target;
                }
        }

        internal static void Save(Context ctx, IEnumerable<DynamicObject> objs)
        {
            foreach (var obj in objs)
            {
                var m = obj.DynamicObjectType.Form;
                var head = m.BusinessInfo.Head;
                if (IsEmptyId(obj["Id"])) obj["Id"] = NextSequence(ctx, m.Sequence, 1)[0];
                var billNo = m.BusinessInfo.GetField("FBillNo");
                if (billNo != null && string.IsNullOrWhiteSpace(Convert.ToString(obj[billNo.PropertyName]))) obj[billNo.PropertyName] = NextBillNo(ctx, m.Id);
                Store(ctx, head.TableName, head.EntryPkFieldName, obj["Id"], null, null, head, obj);
                foreach (var entry in m.BusinessInfo.Entrys.Where(e => !e.IsHead && e.TableName != null))
                {
                    Execute(ctx, $"DELETE FROM {entry.TableName} WHERE {head.EntryPkFieldName} = @id", new SqlParam("@id", KDDbType.AnyType, obj["Id"]));
                    int seq = 0;
                    foreach (var row in (DynamicObjectCollection)obj[entry.EntryName])
                    {
                        if (IsEmptyId(row["Id"])) row["Id"] = NextSequence(ctx, entry.TableName, 1)[0];
                        row["Seq"] = ++seq;
                        Store(ctx, entry.TableName, entry.EntryPkFieldName, row["Id"], head.EntryPkFieldName, obj["Id"], entry, row);
                    }
                }
            }
        }

        private static void Store(Context ctx, string table, string pk, object id, string fk, object parentId, Entity entity, DynamicObject obj)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { [pk] = id };
            if (fk != null) { values[fk] = parentId; values["FSEQ"] = obj["Seq"]; }
            foreach (var f in entity.Fields.Where(f => f.FieldName != "" && !f.FieldName.Equals(pk, StringComparison.OrdinalIgnoreCase)))
            {
                var v = obj[f.IsBaseData ? f.PropertyName + "_Id" : f.PropertyName];
                values[f.FieldName] = v == null || v is string s && s == "" ? DefaultOf(f.ValueType) : v;
            }
            Insert(ctx, "INSERT OR REPLACE", table, values);
        }

        private static void Insert(Context ctx, string verb, string table, IDictionary<string, object> values)
        {
            var cols = values.Keys.ToList();
            Execute(ctx, $"{verb} INTO {table} ({string.Join(",", cols)}) VALUES ({string.Join(",", cols.Select((c, i) => "@p" + i))})",
                cols.Select((c, i) => new SqlParam("@p" + i, KDDbType.AnyType, values[c])).ToArray());
        }

        internal static void Delete(Context ctx, FormMetadata m, IEnumerable<object> ids)
        {
            var head = m.BusinessInfo.Head;
            var idParam = new SqlParam("@ids", KDDbType.AnyType, ids.ToList());
            foreach (var entry in m.BusinessInfo.Entrys.Where(e => !e.IsHead && e.TableName != null))
                Execute(ctx, $"DELETE FROM {entry.TableName} WHERE {head.EntryPkFieldName} IN (SELECT value FROM json_each(@ids))", idParam);
            Execute(ctx, $"DELETE FROM {head.TableName} WHERE {head.EntryPkFieldName} IN (SELECT value FROM json_each(@ids))", idParam);
        }
    }

    public static class DBUtils
    {
        /// <summary>
        /// This stub ignores dataEntityType, dbTypes and cmdtype, and always runs the text as a
        /// query on SQLite. The host runs it as a stored procedure when cmdtype is StoredProcedure.
        /// </summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string strSQL, object dataEntityType = null, object dbTypes = null, CommandType cmdtype = CommandType.Text, params SqlParam[] paramList)
            => Database.Query(ctx, strSQL, paramList);

        public static int Execute(Context ctx, string strSQL) => Database.Execute(ctx, strSQL);

        public static int Execute(Context ctx, string strSQL, SqlParam param) => Database.Execute(ctx, strSQL, param);

        public static int Execute(Context ctx, string strSQL, List<SqlParam> paramList) => Database.Execute(ctx, strSQL, paramList.ToArray());

        public static T ExecuteScalar<T>(Context ctx, string strSQL, T defaultValue, params SqlParam[] paramList)
        {
            var value = Database.Scalar(ctx, strSQL, paramList);
            return value == null || value is DBNull ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A transaction on the context's connection (a SQLite savepoint), committed when completed.</summary>
    public class KDTransactionScope : IDisposable
    {
        [ThreadStatic] private static List<KDTransactionScope> open;
        private SqliteConnection connection;
        private readonly string name = "kd" + Guid.NewGuid().ToString("N");
        private bool completed;

        /// <summary>
        /// This stub ignores the option. Every scope, RequiresNew or Suppress included, becomes a
        /// savepoint nested inside whatever is already open on the one connection. In
        /// System.Transactions, RequiresNew starts an independent transaction and Suppress runs
        /// outside any transaction.
        /// </summary>
        public KDTransactionScope(TransactionScopeOption option)
        {
            (open ??= new List<KDTransactionScope>()).Add(this);
        }

        internal static void Enlist(SqliteConnection conn)
        {
            foreach (var scope in open ?? new List<KDTransactionScope>())
                if (scope.connection == null)
                {
                    scope.connection = conn;
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SAVEPOINT " + scope.name;
                    cmd.ExecuteNonQuery();
                }
        }

        public void Complete() => completed = true;

        public void Dispose()
        {
            open.Remove(this);
            if (connection == null) return;
            using var cmd = connection.CreateCommand();
            cmd.CommandText = (completed ? "" : $"ROLLBACK TO {name}; ") + "RELEASE " + name;
            cmd.ExecuteNonQuery();
        }
    }
}
