/*
 * Reads the rebate switch for the current organisation from the system-parameter service and turns
 * the stored value into a flag.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.ServiceHelper;

namespace NORTEDOR.K3.RI.Core.Utils
{
    public static class ReflectUtil
    {
        /// <summary>返利系统参数所在的参数表单</summary>
        public const string RebateParamFormId = "NORTEDOR_LS_RebateParam";
        /// <summary>返利系统参数（是否启用返利回写）</summary>
        public const string RebateParamKey = "FEnableRebate";

        /// <summary>
        /// 当前组织的返利系统参数，未设置时为 false
        /// </summary>
        public static bool GetSysparamValue(Context ctx)
        {
            object value = SystemParameterServiceHelper.GetParamter(ctx, ctx.CurrentOrganizationInfo.ID, 0, RebateParamFormId, RebateParamKey);
            // Convert.ToString turns a null value into an empty string, so an unset parameter
            // falls through to false instead of throwing.
            string text = Convert.ToString(value).Trim();
            // After trimming, only "1" or "true" in any letter case enable it. "0", "yes" or a
            // blank value all give false.
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
