/*
 * Holds the fixed strings, one number and one key builder shared by the rebate plug-in: field
 * keys, global parameter keys, permission item identifiers, subsystem identifiers and codes, cache
 * keys and small code sets in nested static classes. Nothing here keeps state or needs calls in
 * any order; callers read the values directly. Because most members are const, C# copies their
 * values into each calling assembly at compile time, so changing a value here only takes effect in
 * code that is rebuilt against it. The static string fields in ReturnProfitPolicy and the
 * GetCpUserCacheKey method are read at run time instead.
 */
using System;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn {
    /// <summary>
    /// 供应链全局常量类
    /// </summary>
    public static class SCMConst {
        /// <summary>
        /// 账套
        /// </summary>
        public const long SysParamDataCenterOrgID = 0;

        #region 字段名
        /// <summary>
        /// Upper-case field keys, each value being the constant name without its FIELDNAME prefix,
        /// so FIELDNAMEFBILLNO gives "FBILLNO"; they must be passed exactly as spelled.
        /// </summary>
        public const string FIELDNAMEFOBJECTTYPEID = "FOBJECTTYPEID";
        public const string FIELDNAMEFSTOCKORGID = "FSTOCKORGID";
        public const string FIELDNAMEFBILLNO = "FBILLNO";
        public const string FIELDNAMEFID = "FID";
        #endregion

        #region 全局参数
        /// <summary>
        /// 采购重复开单检查
        /// </summary>
        public const string PARAM_GRIGOROUSPURDIRECTORY = "RigorousPurDirectory";

        /// <summary>
        /// 允许超数量执行申请
        /// </summary>
        public const string PARAM_ALLOWPUROVERREQ = "AllowPurOverReq";

        /// <summary>
        /// 限价控制类型
        /// </summary>
        public const string PARAM_LIMITPRICECONTROL = "LimitPriceControl";

        /// <summary>
        /// 限价控制类型
        /// </summary>
        public const string PARAM_LIMITPURPRICECTL = "LimitPriceControl";

        /// <summary>
        /// 更新采购目录
        /// </summary>
        public const string PARAM_UPDATEPURCHASECATALOG = "UpdatePurchaseCatalog";

        /// <summary>
        /// 是否启用信用管理
        /// </summary>
        public const string PARAM_CreditControl = "CreditControl";

        /// <summary>
        /// 启动/重置日期
        /// </summary>
        public const string PARAM_CREStartDate = "StartDate";

        /// <summary>
        /// 信用额度启动重置日期
        /// </summary>
        public const string PARAM_CREResetDate = "ResetDate";

        /// <summary>
        /// 启用信用控制
        /// </summary>
        public const string PARAM_StartCreditCtl = "StartCreditCtl";

        /// <summary>
        /// 严格销售订单开单检查
        /// </summary>
        public const string PARAM_DATECHECK = "DateCheck";

        /// <summary>
        /// 控制对象-客户
        /// </summary>
        public const string PARAM_CtrlObjectCustomer = "CtrlObjectCustomer";

        /// <summary>
        /// 控制对象-客户分组
        /// </summary>
        public const string PARAM_CtrlObjectGroup = "CtrlObjectGroup";

        /// <summary>
        /// 控制对象-销售部门。
        /// </summary>
        public const string PARAM_CtrlObjectSaleDept = "CtrlObjectSaleDept";

        /// <summary>
        /// 控制对象-销售组织。
        /// </summary>
        public const string PARAM_CtrlObjectSaleOrg = "CtrlObjectSaleOrg";

        /// <summary>
        /// 控制对象-销售组织部门。
        /// </summary>
        public const string PARAM_CtrlObjectSaleGroup = "CtrlObjectSaleGroup";

        /// <summary>
        /// 控制对象-业务员
        /// </summary>
        public const string PARAM_CtrlObjectSaler = "CtrlObjectSaler";

        /// <summary>
        /// 控制范围-组织
        /// </summary>
        public const string PARAM_CtrlScopeOrg = "CtrlScopeOrg";

        /// <summary>
        /// 控制范围-客户分组
        /// </summary>
        public const string PARAM_CtrlScopeGroup = "CtrlScopeGroup";

        /// <summary>
        /// 控制范围-经办人
        /// </summary>
        public const string PARAM_CtrlScopeArtificialPerson = "CtrlScopeArtificialPerson";

        /// <summary>
        /// 控制强度-客户（表示未启用）
        /// </summary>
        public const string PARAM_ObjectCtlIntensity = "ObjectCtlIntensity";

        /// <summary>
        /// 控制强度-组织（表示未启用）
        /// </summary>
        public const string PARAM_RangeCtlIntensity = "RangeCtlIntensity";

        /// <summary>
        /// 匿名访问
        /// </summary>
        public const string PARAM_AnonymousAccess = "AnonymousAccess";

        /// <summary>
        /// Parameter key for archive updating; the value matches the constant name after its PARAM_
        /// prefix.
        /// </summary>
        public const string PARAM_IsUpdateArchives = "IsUpdateArchives";

        /// <summary>
        /// The value "IsUpdateAuditStatus" drops the word Archives that the constant name carries,
        /// so any lookup made with this constant uses the shorter text.
        /// </summary>
        public const string PARAM_IsUpdateArchivesAuditStatus = "IsUpdateAuditStatus"; //指示审核后立即更新

        /// <summary>
        /// 更新回写来源单据档案库存点
        /// </summary>
        public const string PARAM_UPDATESTOCKPOINT = "UpdateStockPoint";

        /// <summary>
        /// Parameter key whose value is the constant name without PARAM_, used to read the
        /// customer–material mapping display setting.
        /// </summary>
        public const string PARAM_ShowCustMatMappingInfo = "ShowCustMatMappingInfo";

        /// <summary>
        /// Parameter key for showing stock information, spelled the same as the constant name after
        /// PARAM_.
        /// </summary>
        public const string PARAM_ShowStockInfo = "ShowStockInfo";

        /// <summary>
        /// Parameter key for using customer–material mapping; the value is mixed case while the
        /// constant name is upper case.
        /// </summary>
        public const string PARAM_USECUSTMATMAPPING = "UseCustMatMapping";

        /// <summary>
        /// 销售订单客户物料对应关系
        /// </summary>
        public const string PARAM_CUSTMATERRANGECTRL = "CustMaterRangeCtrl";

        /// <summary>
        /// The value "SellerEqualBillCreator" is longer than the constant name suggests, so
        /// searches for stored settings must use the value, not the name.
        /// </summary>
        public const string PARAM_SELLEREQUALCREATOR = "SellerEqualBillCreator";

        /// <summary>
        /// 发货通知单出库关闭，出库过账时自动执行出库关闭
        /// </summary>
        public const string PARAM_DELIVERYBILLOUTSTOCKCLOSE = "DeliverBillOutStockClose";

        /// <summary>
        /// 销售订单通过销售出库单定价
        /// </summary>
        public const string PARAM_SOAUTOMANUALPRICE = "SOAutoManualPrice";

        /// <summary>
        /// 销售订单的客户物料对应关系
        /// </summary>
        public const string PARAM_SELCUSTRANGECTRL = "SelCustRangeCtrl";

        /// <summary>
        /// 销售订单的客户物料对应关系
        /// </summary>
        public const string PARAM_SELMATERRANGECTRL = "SelMaterRangeCtrl";

        /// <summary>
        /// 更改生效时点。参数为该参数时为审核时生效
        /// </summary>
        public const string PARAM_SOCHANGEEFFECTIVEAFTERAUDIT = "SOChangeEffectiveAfterAudit";

        /// <summary>
        /// 更改类型。参数为该参数时不允许更改
        /// </summary>
        public const string PARAM_SOCHANGETYPE = "SOChangeType";

        /// <summary>
        /// 销售订单关闭/锁定后允许变更
        /// </summary>
        public const string PARAM_SOLOCKCONTROL = "SalesOrderLockControl";

        /// <summary>
        /// Parameter key "MustDraw", kept in the same mixed-case form as most of its neighbours.
        /// </summary>
        public const string PARAM_MUSTDRAW = "MustDraw";

        /// <summary>
        /// 退货自动生成收货通知单
        /// </summary>
        public const string PARAM_RETURNAUTOCREATEPO = "ReturnAutoCreatePO";

        /// <summary>
        /// The value "ExecByDeliveryPlan" does not echo the constant name; this is the
        /// purchase-side key, and PARAM_SOCONTROLBYPLAN below is the sales-side one with a
        /// different string.
        /// </summary>
        public const string PARAM_POCONTROLBYPLAN = "ExecByDeliveryPlan";

        /// <summary>
        /// Parameter key whose value keeps the spelling "POUseVerManger" exactly, and it must be
        /// matched as written.
        /// </summary>
        public const string PARAM_POUSEVERMANGER = "POUseVerManger";

        /// <summary>
        /// Sales-side counterpart of PARAM_POCONTROLBYPLAN, with the value "ControlByPlan".
        /// </summary>
        public const string PARAM_SOCONTROLBYPLAN = "ControlByPlan";

        /// <summary>
        /// Sales-side key for delivery rate control, spelled as the constant name after PARAM_.
        /// </summary>
        public const string PARAM_SOCONTROLDELIVERYRATE = "ControlDeliveryRate";

        /// <summary>
        /// The value "FEntity" has the same F-prefixed shape as the field keys at the top rather
        /// than the parameter key style; it is grouped with PARAM_RPM_IsOverlayMatch by the shared
        /// RPM prefix.
        /// </summary>
        public const string PARAM_RPM_FEntity = "FEntity";

        /// <summary>
        /// Second key under the RPM prefix, holding the text "IsOverlayMatch".
        /// </summary>
        public const string PARAM_RPM_IsOverlayMatch = "IsOverlayMatch";

        /// <summary>
        /// Batch-number pick rule key; PARAM_QGPPICKREGULATION further down holds a separate pick
        /// rule key.
        /// </summary>
        public const string PARAM_BATCHNUMPICKREGULATION = "BatchNumPickRegulation";

        /// <summary>
        /// 指示是否启用BOM版本管理
        /// </summary>
        public const string PARAM_ENABLEVERSIONMANAGE = "EnableVersionManage";

        /// <summary>
        /// 批号领料影响退料数量
        /// </summary>
        public const string PARAM_BATCHNUMQUERYRETQTY = "BatchNumQueryRetQty";

        /// <summary>
        /// 控制序列号
        /// </summary>
        public const string PARAM_CONTROLSERIALNO = "ControlSerialNo";

        /// <summary>
        /// 选单序列号档案带出状态
        /// </summary>
        public const string PARAM_SERIALMANAGELEVEL = "SerialManageLevel";

        /// <summary>
        /// 按批领取策略
        /// </summary>
        public const string PARAM_QGPPICKREGULATION = "QGPPickRegulation";

        /// <summary>
        /// Parameter key "AutoApproved"; unlike the other keys near it, the constant name keeps
        /// mixed case.
        /// </summary>
        public const string PARAM_AutoApproved = "AutoApproved";

        /// <summary>
        /// Parameter key for clearing at the same time, with the value spelled out in full.
        /// </summary>
        public const string PARAM_CLEARATSAMETIME = "ClearAtSameTime";

        /// <summary>
        /// Purchase-side key for closing on an alternate material; PARAM_CLOSESOALTERMATERIAL is
        /// the sales-side pair.
        /// </summary>
        public const string PARAM_CLOSEPOALTERMATERIAL = "ClosePOAlterMaterial";

        /// <summary>
        /// Sales-side pair of PARAM_CLOSEPOALTERMATERIAL, differing only in the SO part of the
        /// value.
        /// </summary>
        public const string PARAM_CLOSESOALTERMATERIAL = "CloseSOAlterMaterial";

        /// <summary>
        /// This key is written entirely in capitals, unlike its mixed-case neighbours, and must be
        /// used exactly as written.
        /// </summary>
        public const string PARAM_ENABLEDTAXMIX = "ENABLEDTAXMIX";

        public const string PARAM_PURPRICEDATE = "";

        /// <summary>
        /// Parameter key for the stock start date, read under the text "StockStartDate".
        /// </summary>
        public const string PARAM_STOCKSTARTDATE = "StockStartDate";

        /// <summary>
        /// Purchase alteration bill usage key, related by name to PARAM_CLOSEPOALTERMATERIAL above.
        /// </summary>
        public const string PARAM_USEPOALTERBILL = "UsePOAlterBill";

        /// <summary>
        /// 销售价格获取时点
        /// </summary>
        public const string VMISETTLEMENTPRICESOURCE = "VmiSettlementPriceSource";

        /// <summary>
        /// 结算财务成本时应扣减VMI物料领用单的销售数量（自有）
        /// </summary>
        public const string VMIMATERIALCONSUMEBILL = "VmiMaterialConsumeBill";

        /// <summary>
        /// Promotion management key declared without the PARAM_ prefix that most of this group
        /// uses; the value equals the constant name.
        /// </summary>
        public const string EnablePromotionMgr = "EnablePromotionMgr";

        /// <summary>
        /// Promotion selection key, which keeps the PARAM_ prefix unlike EnablePromotionMgr just
        /// above.
        /// </summary>
        public const string PARAM_EnableSelectPromotion = "EnableSelectPromotion";

        /// <summary>
        /// 限定本组织数据供其他组织查询（采购组织与物料发放组织匹配）
        /// </summary>
        public const string PUR_GROUPDATAISOLATION = "GroupDataIsolation";

        /// <summary>
        /// 限定本组织数据供其他组织查询（销售组织与物料发放组织匹配）参数实则影响自动根据订单查看库存
        /// </summary>
        public const string SAL_GROUPDATAISOLATION = "GroupDataIsolation";

        /// <summary>
        /// 限定本组织数据供其他组织（采购组织，销售组织）查询
        /// </summary>
        public const string STK_GROUPDATAISOLATION = "GroupDataIsolation";
        #endregion 全局参数

        #region 业务对象

        #region 通用
        /// <summary>
        /// 全应用单据类型可选择参数标识
        /// </summary>
        public const string CheckRule_AllBillType = "8F7BFAF1AB0A4DCFBCE09A540F19C5C3";
        #endregion

        #region 产品类型模块

        /// <summary>
        /// Code values for return-profit policy settings, stored as strings. They are static fields
        /// rather than const, so they cannot serve as switch case labels or attribute arguments,
        /// and an assignment anywhere changes what every caller in the process sees.
        /// </summary>
        public static class ReturnProfitPolicy {
            /// <summary>
            /// Rate type code "1"; the declaration order here is rate, material, amount, while the
            /// codes run rate 1, amount 2, material 3.
            /// </summary>
            public static string RpType_rate = "1";
            /// <summary>
            /// Material type code "3", the highest of the three RpType codes.
            /// </summary>
            public static string RpType_material = "3";
            /// <summary>
            /// Amount type code "2", between the rate and material codes.
            /// </summary>
            public static string RpType_amount = "2";

            /// <summary>
            /// Cumulation codes reuse "1" and "2", the same strings as RpType_rate and
            /// RpType_amount, so a code only has meaning together with the setting it was read
            /// from.
            /// </summary>
            public static string CumulatationType_QELJ = "1";
            /// <summary>
            /// Second cumulation code, "2".
            /// </summary>
            public static string CumulatationType_CELJ = "2";
        }
        #endregion

        #region 库存模块
        /// <summary>
        /// Tag string naming an inventory list used for queries; the value keeps mixed case with
        /// underscores.
        /// </summary>
        public const string TAG_INVENTORYLIST_FORQUERY = "STK_InventoryList_ForQuery";

        /// <summary>
        /// 分组属性“默认税类”
        /// </summary>
        public const string DefaultTaxType = "9e855eb97bec43e7b50c3e0e0bf51210";


        #endregion

        #region CP
        /// <summary>
        /// Cache region name for the customer portal, whose value repeats the constant name.
        /// </summary>
        public const string CP_Cache_CustomerPortalRegion = "CP_Cache_CustomerPortalRegion";

        /// <summary>
        /// Builds a per-user cache key by putting a fixed prefix before the id: userId "100" gives
        /// "SCM-CP-UserKey-100". A null userId adds nothing under C# string concatenation, so it
        /// yields the bare prefix and every such caller shares one key.
        /// </summary>
        public static string GetCpUserCacheKey(string userId) { return "SCM-CP-UserKey-" + userId; }
        #endregion

        #endregion 业务对象

        #region 权限项

        /// <summary>
        /// 允许自动创建客户
        /// </summary>
        public const string CRE_CustArchives = "CRE_CustArchives";

        /// <summary>
        /// 系统结账
        /// </summary>
        public const string SECITEM_CLOSEACCOUNT = "1046d14017fd45dbaff9b1fe4affe0c6";

        /// <summary>
        /// 反结账
        /// </summary>
        public const string SECITEM_UNCLOSEACCOUNT = "4cc4dea42de6441ebeb21c509358d73d";

        /// <summary>
        /// 供应链初始化
        /// </summary>
        public const string SECITEM_INVINITIALIZE = "6e010cfad06e4371bbcf87ae7d2f9c44";

        /// <summary>
        /// 供应链反初始化
        /// </summary>
        public const string SECITEM_INVUNINITIALIZE = "3d609f6910784ac88276b7b432346f15";

        /// <summary>
        /// SCM操作重算信用
        /// </summary>
        public const string ReCalCreditPermission = "550e094398104f72b2601e4b124758b1";

        /// <summary>
        /// SCM操作重算信用且初始化
        /// </summary>
        public const string ReCalCreditInitPermission = "32b37ad92eeb4956a36a5481283bb262";

        /// <summary>
        /// 采购申请单净需求评估权限
        /// </summary>
        public const string Pur_ReqEditNetCtrl = "c5fe6a77fa584c4ea0962d9767d58e7f";

        /// <summary>
        /// Holds the same identifier as LockPermission, so a check made with either name tests the
        /// same permission item.
        /// </summary>
        public const string OrderLockPermission = "6ff9853429aa4384892b4f5d0f86dd1b";

        /// <summary>
        /// Holds the same identifier as UnLockPermission, so either name refers to one unlock
        /// permission item.
        /// </summary>
        public const string OrderUnLockPermission = "f483e76da3ba4fdb96052059b5d71c6c";

        /// <summary>
        /// Same value as OrderLockPermission above.
        /// </summary>
        public const string LockPermission = "6ff9853429aa4384892b4f5d0f86dd1b";

        /// <summary>
        /// Same value as OrderUnLockPermission above.
        /// </summary>
        public const string UnLockPermission = "f483e76da3ba4fdb96052059b5d71c6c";

        /// <summary>
        /// Permission item identifier for the order delivery plan query.
        /// </summary>
        public const string OrderDeliveryPlanQuery = "d6b1d274b2e748b8985700522ac0fcfb";

        /// <summary>
        /// Permission item identifier for the password reset operation.
        /// </summary>
        public const string OrderResetPWPermission = "99f33841255c45c892c7f206c7f840d7";
        /// <summary>
        /// Customer portal cache keys declared in the permission region; each value equals its
        /// constant name.
        /// </summary>
        public const string CP_CacheKey_UserRoleMgr = "CP_CacheKey_UserRoleMgr";
        /// <summary>
        /// Cache key for goods publishing data, with the value repeating the constant name.
        /// </summary>
        public const string CP_CacheKey_GoodsPublish = "CP_CacheKey_GoodsPublish";
        /// <summary>
        /// Cache key for goods type data, with the value repeating the constant name.
        /// </summary>
        public const string CP_CacheKey_GoodsType = "CP_CacheKey_GoodsType";

        /// <summary>
        /// 客户门户调价权限
        /// </summary>
        public const string CP_EffectivePermission = "926553ea9df043c8aa73b8c5b5d1f5e6";

        /// <summary>
        /// 客户门户失效权限
        /// </summary>
        public const string CP_UnEffectivePermission = "7bfd78f5cc574caf85e34cdcb2a05fe0";
        #endregion 权限项

        #region 组织模块相关常量
        /// <summary>
        /// 组织关系缓存处理的Region
        /// </summary>
        public const string OrgRelateCacheRegion = "Kingdee.BOS.App.Core.OrganizationService";

        #endregion 组织模块相关常量

        #region 常量

        #region 系统标准
        /// <summary>
        /// 采购系统标准标识
        /// </summary>
        public const string PurchaseId = "20";
        /// <summary>
        /// 采购系统编码
        /// </summary>
        public const string PurchaseNumber = "PUR";
        /// <summary>
        /// 销售系统标准标识
        /// </summary>
        public const string SaleId = "23";
        /// <summary>
        /// 销售系统编码
        /// </summary>
        public const string SaleNumber = "SAL";
        /// <summary>
        /// 库存系统编码
        /// </summary>
        public const string StockId = "21";
        /// <summary>
        /// 库存系统编码
        /// </summary>
        public const string StockNumber = "STK";
        /// <summary>
        /// 销售代理系统标准标识
        /// </summary>
        public const string CustPortalId = "CP";
        /// <summary>
        /// 销售代理系统编码
        /// </summary>
        public const string CustPortalNumber = "CP";
        /// <summary>
        /// Unlike purchase, sale and stock, which use numeric strings "20", "23" and "21" as
        /// identifiers, DRP uses the same text for identifier and code, as do CP, CRE and IOS.
        /// </summary>
        public const string DRPId = "DRP";
        /// <summary>
        /// 营销分销系统编码
        /// </summary>
        public const string DRPNumber = "DRP";
        /// <summary>
        /// 信控系统标准标识
        /// </summary>
        public const string CREId = "CRE";
        /// <summary>
        /// 信控系统编码
        /// </summary>
        public const string CRENumber = "CRE";
        /// <summary>
        /// 系列产品主数据系统标准标识
        /// </summary>
        public const string IOSId = "IOS";
        /// <summary>
        /// 系列产品主数据系统编码
        /// </summary>
        public const string IOSNumber = "IOS";
        #endregion 系统标准

        /// <summary>
        /// 辅料类型标识，退货类型
        /// </summary>
        public const string ASSIST_RETURNGOODS = "4151a33171a04ba6af24524c656b5f79";

        /// <summary>
        /// 辅助类型标识 ，补货类型
        /// </summary>
        public const string ASSIST_RETURNREPL = "b9349cf911cd4fdbbf18bec028ee7fe1";

        /// <summary>
        /// 启用满足条件促销政策
        /// </summary>
        public const string PromotionMatchPolicy = "PromotionMatchPolicy";

        /// <summary>
        /// 自动生成销售出库单
        /// </summary>
        public const string AutoCreateSOByApp = "AutoCreateSOByApp";

        /// <summary>
        /// 退货通知单审核时生成物料损溢单，销售退货
        /// </summary>
        public const string AutoCreateReturnByMRB = "AutoCreateReturnByMRB";

        /// <summary>
        /// 联存销副单生成销售出库单
        /// </summary>
        public const string AutoCreateInStockByOut = "AutoCreateInStockByOut";

        /// <summary>
        /// 非预期发生损益承担方（转入方）
        /// </summary>
        public static class PathLossRespParty
        {
            /// <summary>
            /// The value equals the member name, so the stored and compared text is exactly
            /// "InOwner"; OutOwner is the only other value in this class.
            /// </summary>
            public const String InOwner = "InOwner";
            /// <summary>
            /// 预期发生损益承担方（转出方）
            /// </summary>
            public const String OutOwner = "OutOwner";
        }
        #region 价格相关的常量
        /// <summary>
        /// 生单取价模式
        /// </summary>
        public const string REFERENCEPRICESOURCE = "ReferencePriceSource";

        /// <summary>
        /// 缓存key：供货关系关系组织
        /// </summary>
        public const string StockOrgOwnerCacheKey = "StockOrgOwnerBizRelationship";

        /// <summary>
        /// 最小占用引发关闭检查的SERVICE
        /// </summary>
        public const string MinusCheckSensor = "Kingdee.K3.SCM.App.Core.AppBusinessService.UpdateStockService,Kingdee.K3.SCM.App.Core";
        /// <summary>
        /// 保质期控制的SERVICE
        /// </summary>
        public const string ShelfLifeCheckSensor = "Kingdee.K3.SCM.App.Validator.ShelfLifeValidator,Kingdee.K3.SCM.App";
        #endregion
        #endregion 常量
    }
}
