/*
 * Names retail features. The licence check receives each member's name as text, so renaming a
 * member changes the feature that is asked for.
 */
namespace NORTEDOR.K3.RI.STORE.Contract
{
    /// <summary>
    /// 零售特性（需购买后才能使用的功能）
    /// </summary>
    public enum RetailFeatureType
    {
        总部零售政策功能开关,
        RP,
        General,
        Purchase,
        PayableClaim,
        零售管理举例
    }
}
