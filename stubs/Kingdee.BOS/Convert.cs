// Stand-in for the Kingdee K3 Cloud BOS platform: push and draw (convert) by a rule of the
// metadata. The source data is one object per source entry row, with a property per source field
// key and FID; the rule's plug-in sees it first, then the rule's field map builds the target bills,
// then the plug-in's AfterConvert.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.Metadata.ConvertElement
{
    public static class ConvertService
    {
        /// <summary>Draw: the target asks for source bills; the rule from source to target runs with OnGetDrawSourceData.</summary>
        public static DynamicObject[] Draw(Context ctx, string targetFormId, string sourceFormId, object[] sourceIds)
            => Push(ctx, MetadataStore.Rules.Single(r => r.SourceFormId == sourceFormId && r.TargetFormId == targetFormId), sourceIds, true);

        internal static DynamicObject[] Push(Context ctx, ConvertRuleElement rule, object[] sourceIds, bool draw)
        {
            var source = MetadataStore.Get(rule.SourceFormId);
            var target = MetadataStore.Get(rule.TargetFormId);
            var head = source.BusinessInfo.Head;
            var entry = source.BusinessInfo.Entrys.FirstOrDefault(e => !e.IsHead);
            var fields = head.Fields.Concat(entry?.Fields ?? new List<FieldElement.Field>()).ToList();
            var type = new DynamicObjectType("SourceData");
            type.RegisterSimpleProperty("FID", typeof(object));
            foreach (var f in fields) type.RegisterSimpleProperty(f.Key, typeof(object));
            var data = new DynamicObjectCollection(type);
            foreach (var bill in Database.Load(ctx, source, sourceIds, 0))
            {
                var rows = entry == null ? new List<DynamicObject> { null } : ((DynamicObjectCollection)bill[entry.EntryName]).ToList();
                foreach (var row in rows)
                {
                    var item = new DynamicObject(type) { ["FID"] = bill["Id"] };
                    foreach (var f in fields)
                    {
                        var owner = f.Entity.IsHead ? bill : row;
                        if (owner != null) item[f.Key] = owner[f.IsBaseData ? f.PropertyName + "_Id" : f.PropertyName];
                    }
                    data.Add(item);
                }
            }
            var plugIn = rule.PlugIn == null ? null : (AbstractConvertPlugIn)Activator.CreateInstance(Type.GetType(rule.PlugIn, true));
            if (plugIn != null)
            {
                plugIn.Context = ctx;
                if (draw) plugIn.OnGetDrawSourceData(new GetDrawSourceDataEventArgs { SourceData = data });
                else plugIn.OnGetSourceData(new GetSourceDataEventArgs { SourceData = data });
            }
            var bills = new List<DynamicObject>();
            foreach (var group in data.GroupBy(d => Convert.ToString(d["FID"])))
            {
                var bill = DynamicForm.DynamicFormModel.NewObject(target.BusinessInfo.Head);
                foreach (var e in target.BusinessInfo.Entrys.Where(e => !e.IsHead && e.Fields.Any(f => rule.Map.ContainsKey(f.Key))))
                    foreach (var _ in group) ((DynamicObjectCollection)bill[e.EntryName]).Add(DynamicForm.DynamicFormModel.NewObject(e));
                foreach (var map in rule.Map)
                {
                    var f = target.BusinessInfo.GetField(map.Key);
                    var rows = group.ToList();
                    for (int i = 0; i < (f.Entity.IsHead ? 1 : rows.Count); i++)
                    {
                        var value = map.Value.StartsWith("'") ? map.Value.Trim('\'') : rows[i][map.Value];
                        var owner = f.Entity.IsHead ? bill : ((DynamicObjectCollection)bill[f.Entity.EntryName])[i];
                        owner[f.IsBaseData ? f.PropertyName + "_Id" : f.PropertyName] = value;
                    }
                }
                bills.Add(bill);
            }
            Database.LoadReferences(ctx, bills, 2);
            plugIn?.AfterConvert(new AfterConvertEventArgs
            {
                Result = new ExtendedDataEntitySet { Heads = bills.Select(b => new ExtendedDataEntity { DataEntity = b }).ToArray() },
                TargetBusinessInfo = target.BusinessInfo,
            });
            return bills.ToArray();
        }
    }
}
