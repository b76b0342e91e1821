using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;

namespace NORTEDOR.K3.RI.ServiceHelper
{
    /// <summary>
    /// 返利服务
    /// </summary>
    public static partial class RPMServiceHelper
    {
        public static DynamicObjectCollection QueryRPPolicyByCondition(Context ctx, Dictionary<string, object> condition)
        {
            throw new NotSupportedException("QueryRPPolicyByCondition");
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
