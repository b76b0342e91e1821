// Stand-in for the Kingdee K3 Cloud BOS platform: form metadata (business info, entities, fields,
// layout) built from the plain metadata files of the host (Metadata/BOS) and of the project
// (Metadata/Project), and the convert rules. A project file may extend a host form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class Field
    {
        public string Key { get; internal set; }
        public LocaleValue Name { get; internal set; }
        /// <summary>The column; empty for a field shown from its controlling field.</summary>
        public string FieldName { get; internal set; }
        public string PropertyName { get; internal set; }
        public Field ControlField { get; internal set; }
        public Entity Entity { get; internal set; }
        internal string Type;
        internal string LookUpFormId;
        internal object DefaultValue;
        internal Type ValueType;
        /// <summary>The bill's main organisation: a new bill takes the login organisation.</summary>
        internal bool IsMainOrg;
        internal bool IsBaseData => LookUpFormId != null;
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class Entity
    {
        public string Key { get; internal set; }
        /// <summary>The property of the entry collection on the head object.</summary>
        public string EntryName { get; internal set; }
        public string TableName { get; internal set; }
        public string EntryPkFieldName { get; internal set; }
        public List<Field> Fields { get; } = new List<Field>();
        public DynamicObjectType DynamicObjectType { get; internal set; }
        public DynamicProperty SeqDynamicProperty => DynamicObjectType.Properties["Seq"];
        internal int NewRows;
        internal bool IsHead => EntryName == null;
    }

    public class EntryEntity : Entity { }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class Form
    {
        public string Id { get; internal set; }
        public LocaleValue Name { get; internal set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ControlElement
{
    public class ControlAppearance
    {
        public string Key { get; internal set; }
    }

    public class FieldAppearance : ControlAppearance
    {
        public Field Field { get; internal set; }
    }

    public class SplitContainerAppearance : ControlAppearance { }

    public class EntryEntityAppearance : ControlAppearance
    {
        public LayoutInfo Layoutinfo { get; internal set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement
{
    /// <summary>A convert (push) rule: source form, target form, its plug-in and its field map.</summary>
    public class ConvertRuleElement
    {
        public string Id { get; internal set; }
        public string SourceFormId { get; internal set; }
        public string TargetFormId { get; internal set; }
        internal string PlugIn;
        /// <summary>Target field key → source field key, or a constant in quotes.</summary>
        internal Dictionary<string, string> Map;
        /// <summary>Source field key → target field key: a saved target bill lowers the source field by what it takes.</summary>
        internal Dictionary<string, string> WriteBack;
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public class AbstractMetadata { }

    public class BillNoInfo
    {
        public string BillNo { get; internal set; }
    }

    public enum OperationStatus { ADDNEW, EDIT, VIEW }

    public enum CreateFrom { Default, Change, ChangeOrigBill, Copy, Push }

    public class LayoutInfo
    {
        public List<ControlAppearance> Controls { get; } = new List<ControlAppearance>();
        internal Dictionary<string, ControlAppearance> All = new Dictionary<string, ControlAppearance>(StringComparer.OrdinalIgnoreCase);
        public EntryEntityAppearance GetEntryEntityAppearance(string key) => GetControlAppearance(key) as EntryEntityAppearance;
        public ControlAppearance GetControlAppearance(string key) => All.TryGetValue(key, out var c) ? c : null;
    }

    public class BusinessInfo
    {
        internal FormMetadata Metadata;
        internal Entity Head;
        public List<Entity> Entrys { get; } = new List<Entity>();
        private readonly Dictionary<string, Field> fields = new Dictionary<string, Field>(StringComparer.OrdinalIgnoreCase);

        public Form GetForm() => new Form { Id = Metadata.Id, Name = new LocaleValue(Metadata.Name) };
        public DynamicObjectType GetDynamicObjectType() => Head.DynamicObjectType;
        public Entity GetEntity(string key) => Entrys.FirstOrDefault(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        public EntryEntity GetEntryEntity(string key) => GetEntity(key) as EntryEntity;
        public Field GetField(string key) => key != null && fields.TryGetValue(key, out var f) ? f : null;
        internal void AddField(Field f) => fields[f.Key] = f;
    }

    public class FormMetadata : AbstractMetadata
    {
        public string Id { get; internal set; }
        internal string Name;
        internal string Kind;
        internal List<string> PlugIns = new List<string>();
        internal List<string> ListPlugIns = new List<string>();
        internal Dictionary<string, string> BarItems = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>A list's status filter: status → its name.</summary>
        internal Dictionary<string, string> Statuses = new Dictionary<string, string>();
        internal List<string> Controls = new List<string>();
        internal List<string> Steps = new List<string>();
        internal string PkType;
        /// <summary>The sequence the form's keys are drawn from: its head table's, unless the metadata names another.</summary>
        internal string Sequence;
        internal LayoutInfo Layout = new LayoutInfo();
        public BusinessInfo BusinessInfo { get; } = new BusinessInfo();
        public LayoutInfo GetLayoutInfo() => Layout;
        internal bool HasTable => BusinessInfo.Head.TableName != null;
        internal Field NumberField => BusinessInfo.GetField("FNumber") ?? BusinessInfo.GetField("FBillNo");
    }

    /// <summary>Reads the metadata files once and builds the forms and convert rules.</summary>
    internal static class MetadataStore
    {
        internal class FieldSpec
        {
            public string Key, Prop, Col, Type, Ctrl, Name;
            [JsonPropertyName("ref")] public string Ref;
            public JsonElement? Default;
            public bool MainOrg;
        }
        internal class EntrySpec
        {
            public string Key, Prop, Table, Pk;
            public int NewRows;
            public List<FieldSpec> Fields = new List<FieldSpec>();
        }
        internal class Spec
        {
            public string Id, Name, Kind, Extends, Table, Pk, PkType, Sequence;
            public List<string> PlugIns = new List<string>(), ListPlugIns = new List<string>(), Controls = new List<string>(), Steps = new List<string>();
            public List<FieldSpec> Fields = new List<FieldSpec>();
            public List<EntrySpec> Entries = new List<EntrySpec>();
            public Dictionary<string, string> BarItems = new Dictionary<string, string>();
            public Dictionary<string, string> Statuses = new Dictionary<string, string>();
            public Dictionary<string, List<Dictionary<string, JsonElement>>> Data;
            public string Rule, Source, Target, PlugIn;
            public Dictionary<string, string> Map, WriteBack;
        }

        private static readonly object sync = new object();
        private static Dictionary<string, FormMetadata> forms;
        internal static List<ConvertRuleElement> Rules = new List<ConvertRuleElement>();
        internal static List<(string Table, Dictionary<string, JsonElement> Row)> Data = new List<(string, Dictionary<string, JsonElement>)>();

        internal static IEnumerable<FormMetadata> All { get { Load(); return forms.Values; } }

        internal static FormMetadata Get(string formId)
        {
            Load();
            return formId != null && forms.TryGetValue(formId, out var m) ? m : null;
        }

        private static void Load()
        {
            lock (sync)
            {
                if (forms != null) return;
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true, ReadCommentHandling = JsonCommentHandling.Skip };
                var dir = Path.Combine(AppContext.BaseDirectory, "Metadata");
                var files = Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories)
                    .OrderBy(f => f.Contains(Path.DirectorySeparatorChar + "BOS" + Path.DirectorySeparatorChar) ? 0 : 1).ThenBy(f => f, StringComparer.Ordinal);
                var specs = new Dictionary<string, Spec>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in files)
                {
                    var spec = JsonSerializer.Deserialize<Spec>(File.ReadAllText(file), options);
                    foreach (var t in spec.Data ?? new Dictionary<string, List<Dictionary<string, JsonElement>>>())
                        foreach (var row in t.Value) Data.Add((t.Key, row));
                    if (spec.Rule != null)
                        Rules.Add(new ConvertRuleElement { Id = spec.Rule, SourceFormId = spec.Source, TargetFormId = spec.Target, PlugIn = spec.PlugIn, Map = spec.Map, WriteBack = spec.WriteBack });
                    else if (spec.Extends != null)
                    {
                        var b = specs[spec.Extends];
                        b.PlugIns.AddRange(spec.PlugIns); b.ListPlugIns.AddRange(spec.ListPlugIns);
                        b.Fields.AddRange(spec.Fields); b.Entries.AddRange(spec.Entries); b.Controls.AddRange(spec.Controls);
                        foreach (var i in spec.BarItems) b.BarItems[i.Key] = i.Value;
                    }
                    else if (spec.Id != null) specs[spec.Id] = spec;
                }
                var built = new Dictionary<string, FormMetadata>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in specs.Values) built[s.Id] = Build(s, specs);
                forms = built;
            }
        }

        private static FormMetadata Build(Spec s, Dictionary<string, Spec> specs)
        {
            var m = new FormMetadata { Id = s.Id, Name = s.Name ?? s.Id, Kind = s.Kind ?? "bill", PkType = s.PkType ?? "long", Sequence = s.Sequence ?? s.Table };
            m.BusinessInfo.Metadata = m;
            m.PlugIns.AddRange(s.PlugIns); m.ListPlugIns.AddRange(s.ListPlugIns); m.Controls.AddRange(s.Controls); m.Steps.AddRange(s.Steps);
            m.Statuses = s.Statuses;
            if (m.Kind == "bill" || m.Kind == "basedata")
                foreach (var op in new[] { "Save", "Submit", "Audit", "Delete", "Copy" }) m.BarItems["tb" + op] = op;
            foreach (var i in s.BarItems) m.BarItems[i.Key] = i.Value;

            var headType = new DynamicObjectType(s.Id) { Form = m };
            headType.RegisterSimpleProperty("Id", m.PkType == "string" ? typeof(string) : typeof(long));
            var head = new Entity { Key = "FBillHead", TableName = s.Table, EntryPkFieldName = s.Pk ?? "FID", DynamicObjectType = headType };
            headType.Entity = head;
            m.BusinessInfo.Head = head;
            m.BusinessInfo.Entrys.Add(head);
            AddFields(m, head, s.Fields, specs, m.Layout);
            foreach (var es in s.Entries)
            {
                var type = new DynamicObjectType(es.Key) { Form = m };
                type.RegisterSimpleProperty("Id", typeof(long));
                type.RegisterSimpleProperty("Seq", typeof(int));
                var entry = new EntryEntity { Key = es.Key, EntryName = es.Prop ?? es.Key, TableName = es.Table, EntryPkFieldName = es.Pk ?? "FEntryID", DynamicObjectType = type, NewRows = es.NewRows };
                type.Entity = entry;
                headType.RegisterCollectionProperty(entry.EntryName, type);
                m.BusinessInfo.Entrys.Add(entry);
                var layout = new LayoutInfo();
                var appearance = new EntryEntityAppearance { Key = es.Key, Layoutinfo = layout };
                m.Layout.Controls.Add(appearance);
                m.Layout.All[es.Key] = appearance;
                AddFields(m, entry, es.Fields, specs, layout);
            }
            foreach (var c in s.Controls)
            {
                var parts = c.Split(':');
                m.Layout.All[parts[0]] = parts.Length > 1 && parts[1] == "split" ? new SplitContainerAppearance { Key = parts[0] } : new ControlAppearance { Key = parts[0] };
            }
            return m;
        }

        private static void AddFields(FormMetadata m, Entity entity, List<FieldSpec> specs, Dictionary<string, Spec> all, LayoutInfo layout)
        {
            foreach (var fs in specs)
            {
                var f = new Field
                {
                    Key = fs.Key, Name = new LocaleValue(fs.Name ?? fs.Key), PropertyName = fs.Prop ?? fs.Key, Entity = entity,
                    FieldName = fs.Ctrl != null ? "" : (fs.Col ?? fs.Key).ToUpperInvariant(), Type = fs.Type ?? "text",
                    ControlField = fs.Ctrl != null ? m.BusinessInfo.GetField(fs.Ctrl) : null, IsMainOrg = fs.MainOrg,
                };
                if (f.Type.StartsWith("base:"))
                {
                    f.LookUpFormId = f.Type.Substring(5);
                    var refPk = all.TryGetValue(f.LookUpFormId, out var r) ? r.PkType : null;
                    f.ValueType = refPk == "string" ? typeof(string) : typeof(long);
                    entity.DynamicObjectType.RegisterSimpleProperty(f.PropertyName, typeof(DynamicObject)).Field = f;
                    entity.DynamicObjectType.RegisterSimpleProperty(f.PropertyName + "_Id", f.ValueType);
                }
                else
                {
                    f.ValueType = f.Type switch
                    {
                        "int" => typeof(int), "long" => typeof(long), "decimal" => typeof(decimal), "bool" => typeof(bool),
                        "date" => typeof(DateTime?), _ => typeof(string)
                    };
                    entity.DynamicObjectType.RegisterSimpleProperty(f.PropertyName, f.ValueType).Field = f;
                }
                if (fs.Default.HasValue)
                    f.DefaultValue = DynamicObject.ConvertTo(fs.Default.Value.ValueKind == JsonValueKind.String ? fs.Default.Value.GetString() : fs.Default.Value.ToString(), f.ValueType);
                entity.Fields.Add(f);
                m.BusinessInfo.AddField(f);
                var appearance = new FieldAppearance { Key = f.Key, Field = f };
                layout.Controls.Add(appearance);
                layout.All[f.Key] = appearance;
                if (layout != m.Layout) m.Layout.All[f.Key] = appearance;
            }
        }
    }
}
