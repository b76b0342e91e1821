// Stand-in for the Kingdee K3 Cloud BOS platform: the ORM's dynamic objects. Property names are
// matched without regard to case; reading or writing a property the type does not declare throws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Orm
{
    public class OperateOption { }
}

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    using Kingdee.BOS.Orm.DataEntity;

    public class DynamicProperty
    {
        internal DynamicProperty(string name, Type type) { Name = name; PropertyType = type; }
        public string Name { get; }
        public Type PropertyType { get; }
        /// <summary>The item type of a collection property (an entry).</summary>
        internal DynamicObjectType ItemType;
        internal Field Field;
        public void SetValue(DynamicObject obj, object value) => obj[Name] = value;
    }

    public class DynamicPropertyCollection : IEnumerable<DynamicProperty>
    {
        private readonly Dictionary<string, DynamicProperty> map = new Dictionary<string, DynamicProperty>(StringComparer.OrdinalIgnoreCase);
        private readonly List<DynamicProperty> list = new List<DynamicProperty>();
        internal void Add(DynamicProperty p) { if (map.TryAdd(p.Name, p)) list.Add(p); }
        public bool ContainsKey(string name) => map.ContainsKey(name);
        public DynamicProperty this[string name] => map.TryGetValue(name, out var p) ? p : null;
        public int Count => list.Count;
        public IEnumerator<DynamicProperty> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    using Kingdee.BOS.Orm.Metadata.DataEntity;

    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType dt)
        {
            DynamicObjectType = dt;
            foreach (var p in dt.Properties)
            {
                if (p.ItemType != null) values[p.Name] = new DynamicObjectCollection(p.ItemType, this);
                else if (p.PropertyType.IsValueType) values[p.Name] = Activator.CreateInstance(p.PropertyType);
            }
        }

        public DynamicObjectType DynamicObjectType { get; }

        private DynamicProperty Property(string name)
        {
            return DynamicObjectType.Properties[name]
                ?? throw new ArgumentException($"{DynamicObjectType.Name} 没有属性 {name}");
        }

        public object this[string name]
        {
            get { var p = Property(name); return values.TryGetValue(p.Name, out var v) ? v : null; }
            set
            {
                var p = Property(name);
                values[p.Name] = ConvertTo(value, p.PropertyType);
                // 基础资料属性与其 _Id 属性联动
                if (value is DynamicObject && p.PropertyType == typeof(DynamicObject) && DynamicObjectType.Properties.ContainsKey(p.Name + "_Id"))
                    this[p.Name + "_Id"] = ((DynamicObject)value)["Id"];
            }
        }

        internal static object ConvertTo(object value, Type type)
        {
            if (value == null || value is DBNull) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(object) || type.IsInstanceOfType(value)) return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value is string s)
            {
                if (target == typeof(bool)) return s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                if (target == typeof(DateTime)) return string.IsNullOrWhiteSpace(s) ? null : DateTime.Parse(s, CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(s) && target.IsValueType) return Activator.CreateInstance(target);
            }
            return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }

    public class DynamicObjectType
    {
        public DynamicObjectType(string name) { Name = name; }
        public string Name { get; }
        public DynamicPropertyCollection Properties { get; } = new DynamicPropertyCollection();
        internal Entity Entity;
        internal FormMetadata Form;

        public DynamicProperty RegisterSimpleProperty(string name, Type propertyType)
        {
            var p = new DynamicProperty(name, propertyType);
            Properties.Add(p);
            return Properties[name];
        }

        internal DynamicProperty RegisterCollectionProperty(string name, DynamicObjectType itemType)
        {
            var p = RegisterSimpleProperty(name, typeof(DynamicObjectCollection));
            p.ItemType = itemType;
            return p;
        }

        public object CreateInstance() => new DynamicObject(this);
    }

    public class DynamicObjectCollection : Collection<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType dynamicItemPropertyType, object parent = null)
        {
            DynamicCollectionItemPropertyType = dynamicItemPropertyType;
        }
        public DynamicObjectType DynamicCollectionItemPropertyType { get; }
    }
}
