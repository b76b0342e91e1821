// Stand-in for the Kingdee K3 Cloud BOS platform: push and draw (convert) by a rule of the
// metadata. The source data is one object per source entry row, with a property per source field
// key and FID; the rule's plug-in sees it first, then the rule's field map builds the target bills,
// then the plug-in's AfterConvert. Saving or deleting a pushed bill writes back to its source as
// the rule says.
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

        /// <summary>The rules' write-back when pushed bills are saved (sign 1) or deleted (sign -1): the source bill (by the
        /// number the rule mapped) has its write-back fields lowered (raised) by what the bill takes, without its sign (a
        /// rebate pay bill is negative). A head field was filled from the first source row, an entry field row by row.</summary>
        internal static void WriteBack(Context ctx, IEnumerable<DynamicObject> bills, int sign)
        {
            foreach (var bill in bills)
                foreach (var rule in WriteBackRules(bill.DynamicObjectType.Form.Id))
                {
                    var source = MetadataStore.Get(rule.SourceFormId);
                    var target = bill.DynamicObjectType.Form.BusinessInfo;
                    var head = source.BusinessInfo.Head;
                    var entry = source.BusinessInfo.Entrys.First(e => !e.IsHead);
                    var number = target.GetField(rule.Map.First(m => m.Value.Equals(source.NumberField.Key, StringComparison.OrdinalIgnoreCase)).Key);
                    var rows = Database.Query(ctx, $"SELECT e.{entry.EntryPkFieldName} AS FKEY FROM {entry.TableName} e INNER JOIN {head.TableName} h ON h.{head.EntryPkFieldName} = e.{head.EntryPkFieldName} WHERE h.{source.NumberField.FieldName} = @no ORDER BY e.FSEQ",
                        new SqlParam("@no", KDDbType.String, bill[number.PropertyName]));
                    foreach (var pair in rule.WriteBack)
                    {
                        var column = source.BusinessInfo.GetField(pair.Key).FieldName;
                        var f = target.GetField(pair.Value);
                        var taken = f.Entity.IsHead ? new[] { bill[f.PropertyName] } : ((DynamicObjectCollection)bill[f.Entity.EntryName]).Select(r => r[f.PropertyName]).ToArray();
                        for (int i = 0; i < taken.Length && i < rows.Count; i++)
                            Database.Execute(ctx, $"UPDATE {entry.TableName} SET {column} = {column} - @v WHERE {entry.EntryPkFieldName} = @key",
                                new SqlParam("@v", KDDbType.Decimal, sign * Math.Abs(Convert.ToDecimal(taken[i]))), new SqlParam("@key", KDDbType.Int64, rows[i]["FKEY"]));
                    }
                }
        }

        /// <summary>The rules that write back from bills of this target form.</summary>
        internal static IEnumerable<ConvertRuleElement> WriteBackRules(string targetFormId)
            => MetadataStore.Rules.Where(r => r.WriteBack != null && r.TargetFormId.Equals(targetFormId, StringComparison.OrdinalIgnoreCase));
    }
}
