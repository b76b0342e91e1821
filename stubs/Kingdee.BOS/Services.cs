// Stand-in for the Kingdee K3 Cloud BOS platform: the service helpers and services the plug-ins
// call (metadata, business data, view, save, time, permissions, licence, system parameters, SCM).
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class ExtJoinTableDescription
    {
        public string TableName { get; set; }
        public string TableNameAs { get; set; }
        public string FieldName { get; set; }
        public string ScourceKey { get; set; }

        internal static string Joins(IEnumerable<ExtJoinTableDescription> joins) => string.Concat(joins.Select(j =>
            $" INNER JOIN {j.TableName} {j.TableNameAs.Trim()} ON {j.TableNameAs.Trim()}.{j.FieldName} = t0.{j.ScourceKey}"));
    }

    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }
        public string FilterClauseWihtKey { get; set; }
        public List<ExtJoinTableDescription> ExtJoinTables { get; } = new List<ExtJoinTableDescription>();
        public List<SqlParam> SqlParams { get; } = new List<SqlParam>();
    }
}

namespace Kingdee.BOS.Core.Permission
{
    public class BusinessObject
    {
        public BusinessObject() { }
        public BusinessObject(long orgId) { OrgId = orgId; }
        public string Id { get; set; }
        public string PermissionObjectID { get; set; }
        public string SubSystemId { get; set; }
        public long UserId { get; set; }
        internal long OrgId;
    }

    public class PermissionAuthResult
    {
        public bool Passed { get; internal set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public interface IOperationResult
    {
        bool IsSuccess { get; }
    }

    public class OperationResult : IOperationResult
    {
        public bool IsSuccess { get; set; }
    }
}

namespace Kingdee.BOS.Contracts
{
    public interface IMetaDataService { AbstractMetadata Load(Context ctx, string formId, bool isLoadFromCache = true); }
    public interface ISaveService { IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataObjects); }
    public interface IViewService { DynamicObject[] LoadWithCache(Context ctx, object[] pkArray, DynamicObjectType type, bool loadReferenceData, OperateOption option); }
    public interface ITimeService { DateTime GetSystemDateTime(Context ctx); }

    public static class ServiceFactory
    {
        private class Services : IMetaDataService, ISaveService, IViewService, ITimeService
        {
            public AbstractMetadata Load(Context ctx, string formId, bool isLoadFromCache) => MetadataStore.Get(formId);
            /// <summary>
            /// Here the save always reports IsSuccess true and runs no validation. The platform's
            /// save service can report a failed save in its result.
            /// </summary>
            public IOperationResult Save(Context ctx, BusinessInfo businessInfo, DynamicObject[] dataObjects)
            {
                Database.Save(ctx, dataObjects);
                return new OperationResult { IsSuccess = true };
            }
            public DynamicObject[] LoadWithCache(Context ctx, object[] pkArray, DynamicObjectType type, bool loadReferenceData, OperateOption option)
                => Database.Load(ctx, type.Form, pkArray, 2);
            /// <summary>
            /// The time here comes from the local machine's clock, whereas the platform returns the
            /// system time of its server.
            /// </summary>
            public DateTime GetSystemDateTime(Context ctx) => DateTime.Now;
        }

        private static readonly Services services = new Services();
        public static IMetaDataService GetMetaDataService(Context ctx) => services;
        public static ISaveService GetSaveService(Context ctx) => services;
        public static IViewService GetViewService(Context ctx) => services;
        public static ITimeService GetTimeService(Context ctx) => services;
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class MetaDataServiceHelper
    {
        public static AbstractMetadata Load(Context ctx, string formId, bool isLoadFromCache = true) => MetadataStore.Get(formId);
        public static FormMetadata GetFormMetaData(Context ctx, string formId) => MetadataStore.Get(formId);
    }

    public static class BusinessDataServiceHelper
    {
        public static DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter para)
        {
            var m = MetadataStore.Get(para.FormId);
            var head = m.BusinessInfo.Head;
            var where = string.IsNullOrWhiteSpace(para.FilterClauseWihtKey) ? "" : " WHERE " + para.FilterClauseWihtKey;
            var ids = Database.Query(ctx, $"SELECT t0.{head.EntryPkFieldName} FROM {head.TableName} t0{ExtJoinTableDescription.Joins(para.ExtJoinTables)}{where}", para.SqlParams.ToArray());
            return Database.Load(ctx, m, ids.Select(r => r[head.EntryPkFieldName]), 2);
        }

        public static DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type)
            => Database.Load(ctx, type.Form, new[] { pk }, 2).FirstOrDefault();

        public static DynamicObject[] Save(Context ctx, DynamicObject[] dataObjects)
        {
            Database.Save(ctx, dataObjects);
            return dataObjects;
        }

        /// <summary>
        /// The option and ruleId arguments are ignored in this stub, and each object gets the next
        /// number from Database.NextBillNo for the form. The platform builds bill numbers from the
        /// coding rule instead.
        /// </summary>
        public static List<BillNoInfo> GetBillNo(Context ctx, string formId, DynamicObject[] dataObjects, Dictionary<string, object> option, string ruleId)
            => dataObjects.Select(o => new BillNoInfo { BillNo = Database.NextBillNo(ctx, formId) }).ToList();
    }

    public static class DBServiceHelper
    {
        public static void LoadReferenceObject(Context ctx, DynamicObject[] dataObjects, DynamicObjectType dt, bool isRecursive)
            => Database.LoadReferences(ctx, dataObjects, 2);

        public static IEnumerable<long> GetSequenceInt64(Context ctx, string tableName, int count)
            => Database.NextSequence(ctx, MetadataStore.Get(tableName)?.Sequence ?? tableName, count);

        public static IDataReader ExecuteReader(Context ctx, string strSQL, List<SqlParam> paramList)
            => Database.Command(ctx, strSQL, paramList).ExecuteReader(CommandBehavior.Default);
    }

    /// <summary>Function permissions from the grants table T_SEC_GRANT (user, business object, permission item, organisation).</summary>
    public static class PermissionServiceHelper
    {
        public static PermissionAuthResult FuncPermissionAuth(Context ctx, BusinessObject bizObject, string permissionItemId)
        {
            var count = DBUtils.ExecuteScalar<long>(ctx, "SELECT COUNT(1) FROM T_SEC_GRANT WHERE FUSERID = @u AND FOBJECTID = @o AND FPERMISSIONITEM = @p AND (@org = 0 OR FORGID = @org)", 0L,
                new SqlParam("@u", KDDbType.Int64, ctx.UserId), new SqlParam("@o", KDDbType.String, bizObject.PermissionObjectID ?? bizObject.Id),
                new SqlParam("@p", KDDbType.String, permissionItemId), new SqlParam("@org", KDDbType.Int64, bizObject.OrgId));
            return new PermissionAuthResult { Passed = count > 0 };
        }

        public static List<long> GetPermissionOrg(Context ctx, BusinessObject bizObject, string permissionItemId)
            => DBUtils.ExecuteDynamicObject(ctx, "SELECT DISTINCT FORGID FROM T_SEC_GRANT WHERE FUSERID = @u AND FOBJECTID = @o AND FPERMISSIONITEM = @p AND FORGID <> 0", null, null, CommandType.Text,
                new SqlParam("@u", KDDbType.Int64, ctx.UserId), new SqlParam("@o", KDDbType.String, bizObject.Id), new SqlParam("@p", KDDbType.String, permissionItemId))
                .Select(r => Convert.ToInt64(r["FORGID"])).ToList();
    }

    /// <summary>System parameters of an organisation, from T_BAS_SYSPARAMETER.</summary>
    public static class SystemParameterServiceHelper
    {
        public static object GetParamter(Context ctx, long orgId, long acctBookId, string formId, string key)
            => DBUtils.ExecuteDynamicObject(ctx, "SELECT FVALUE FROM T_BAS_SYSPARAMETER WHERE FORGID = @org AND FFORMID = @f AND FPARAMKEY = @k", null, null, CommandType.Text,
                new SqlParam("@org", KDDbType.Int64, orgId), new SqlParam("@f", KDDbType.String, formId), new SqlParam("@k", KDDbType.String, key))
                .Select(r => r["FVALUE"]).FirstOrDefault();
    }

    /// <summary>The licence service. Stand-in: no feature is ever bought here, whatever is asked.</summary>
    public static class LicenseServiceHelper
    {
        public static bool IsFeatureBought(Context ctx, string featureName) => false;
    }
}

namespace Kingdee.K3.SCM.ServiceHelper
{
    public static class CommonServiceHelper
    {
        /// <summary>The organisation's default currency (FDEFCURRENCYID of the organisation).</summary>
        public static long GetDefaultCurrencyByBizOrgID(Kingdee.BOS.Context ctx, long orgId)
            => DBUtils.ExecuteScalar<long>(ctx, "SELECT FDEFCURRENCYID FROM T_ORG_ORGANIZATIONS WHERE FORGID = @org", 0L, new Kingdee.BOS.SqlParam("@org", Kingdee.BOS.KDDbType.Int64, orgId));
    }
}
