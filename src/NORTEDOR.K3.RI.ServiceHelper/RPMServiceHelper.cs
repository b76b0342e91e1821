using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Orm.DataEntity;

namespace NORTEDOR.K3.RI.ServiceHelper
{
    /// <summary>
    /// 返利服务：采购数据准备
    /// </summary>
    public static partial class RPMServiceHelper
    {
        /// <summary>
        /// 按计算组织、返利模式和返利周期查询已审核的返利政策（政策明细含该周期）
        /// </summary>
        public static DynamicObjectCollection QueryRPPolicyByCondition(Context ctx, Dictionary<string, object> condition)
        {
            string sql = @"SELECT T.FCOMPANYORGUNITID AS FOrgId, T.FID AS FRPPolicyID, @FRPCycleID AS FRPCycleID, T.FRPMODEID AS FRPModeId
                FROM NORTEDOR_LS_RPPOLICY T
                WHERE T.FDOCUMENTSTATUS = 'C' AND T.FCOMPANYORGUNITID = @FOrgId AND T.FRPMODEID = @FRPModeId
                AND EXISTS (SELECT 1 FROM NORTEDOR_LS_RPPOLICYEntry E WHERE E.FID = T.FID AND E.FRPCYCLEID = @FRPCycleID)
                ORDER BY T.FBILLNO";
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@FOrgId", KDDbType.Int64, Convert.ToInt64(condition["FQueryOrgId"])),
                new SqlParam("@FRPModeId", KDDbType.Int64, Convert.ToInt64(condition["FQueryRPModeId"])),
                new SqlParam("@FRPCycleID", KDDbType.Int64, Convert.ToInt64(condition["FQueryRPCycleId"])));
        }

        public static bool CountToCreateSaleData(Context ctx, Dictionary<string, object> condition)
        {
            throw new NotSupportedException("CountToCreateSaleData");
        }

        public static bool CheckSaleDataHasReady(Context ctx, Dictionary<string, object> condition)
        {
            throw new NotSupportedException("CheckSaleDataHasReady");
        }
    }
}
