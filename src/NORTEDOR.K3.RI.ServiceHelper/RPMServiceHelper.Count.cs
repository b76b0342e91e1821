using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;

namespace NORTEDOR.K3.RI.ServiceHelper
{
    /// <summary>
    /// 返利服务：返利计算
    /// </summary>
    public static partial class RPMServiceHelper
    {
        public static DynamicObjectCollection GetSaleDataFromReady(Context ctx, Dictionary<string, object> condition)
        {
            throw new NotSupportedException("GetSaleDataFromReady");
        }

        public static DynamicObjectCollection CountReturnProfitData(Context ctx, Dictionary<string, object> condition)
        {
            throw new NotSupportedException("CountReturnProfitData");
        }

        public static void CreateRPStatements(Context ctx, Dictionary<string, object> condition)
        {
            throw new NotSupportedException("CreateRPStatements");
        }
    }
}
