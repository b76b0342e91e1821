/*
 * Stops an action with a business exception when the licence service reports that a retail feature
 * is not bought.
 */
using Kingdee.BOS;
using Kingdee.BOS.ServiceHelper;
using NORTEDOR.K3.RI.STORE.Contract;

namespace NORTEDOR.K3.RI.STORE.ServiceHelper
{
    /// <summary>
    /// 零售特性购买检查
    /// </summary>
    public static class RetailServiceHelper
    {
        /// <summary>
        /// 检查零售特性是否已购买，未购买时抛出业务异常，表单不能打开
        /// </summary>
        public static void CheckRetailFeature(Context ctx, RetailFeatureType feature)
        {
            // feature.ToString() sends the member's name, so the enum name must equal the feature
            // name the licence service knows.
            if (!LicenseServiceHelper.IsFeatureBought(ctx, feature.ToString()))
            {
                // The exception's message names the feature and stops whatever the caller was
                // opening or running.
                throw new KDBusinessException("RetailFeature", string.Format("未购买零售特性“{0}”，不能使用该功能！", feature));
            }
        }
    }
}
