using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.ServiceHelper;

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
            // The cycle parameter is echoed back as a column. Only policies in status 'C' with an
            // entry for that cycle are returned.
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

        /// <summary>
        /// 按所选返利政策统计周期内已审核的采购入库（政策供应商的主供应商，明细物料或物料分组下的物料），
        /// 每个供应商、政策明细行、物料和入库单位生成一张采购数据准备单；已有的跳过。生成了任何单据返回真
        /// </summary>
        public static bool CountToCreateSaleData(Context ctx, Dictionary<string, object> condition)
        {
            const string formId = "NORTEDOR_LS_DataReady";
            long orgId = Convert.ToInt64(condition["FQueryOrgId"]);
            long cycleId = Convert.ToInt64(condition["FQueryRPCycleId"]);
            DynamicObjectType type = ((FormMetadata)MetaDataServiceHelper.Load(ctx, formId, true)).BusinessInfo.GetDynamicObjectType();
            var rows = DBUtils.ExecuteDynamicObject(ctx, @"SELECT E.* FROM NORTEDOR_LS_RPPOLICYEntry E
                INNER JOIN table(fn_StrSplit(@FIDS,',',1)) P ON P.FID = E.FID
                WHERE E.FRPCYCLEID = @FRPCycleID ORDER BY E.FID, E.FSEQ", null, null, CommandType.Text,
                new SqlParam("@FIDS", KDDbType.udt_inttable, (long[])condition["QueryRPPolicyIds"]),
                new SqlParam("@FRPCycleID", KDDbType.Int64, cycleId));
            bool created = false;
            foreach (DynamicObject row in rows)
            {
                //赠品行不统计
                int presentType;
                // Any positive FPRESENTTYPE skips the row. Empty or non-numeric values are counted
                // as ordinary rows.
                if (int.TryParse(Convert.ToString(row["FPRESENTTYPE"]), out presentType) && presentType > 0)
                {
                    continue;
                }
                // Receipts are filtered by purchase org and by date within the cycle, both ends
                // inclusive. The supplier's master must be among the masters of the policy's
                // suppliers. The material must match exactly, or, when the entry has material 0
                // and a non-zero group, be any material of that group.
                var lines = DBUtils.ExecuteDynamicObject(ctx, @"SELECT I.FBILLNO, I.FDATE, I.FSUPPLIERID, S.FMASTERID, IE.FMATERIALID, IE.FUNITID, IE.FBASEUNITID,
                    I.FSETTLECURRID AS FCURRENCYID, IE.FREALQTY AS FQTY, IE.FBASEUNITQTY AS FBASEQTY, IE.FAMOUNT
                    FROM T_STK_INSTOCK I
                    INNER JOIN T_STK_INSTOCKENTRY IE ON IE.FID = I.FID
                    INNER JOIN T_BD_SUPPLIER S ON S.FSUPPLIERID = I.FSUPPLIERID
                    INNER JOIN NORTEDOR_LS_RPCycle C ON C.FRPCYCLEID = @FRPCycleID
                    WHERE I.FDOCUMENTSTATUS = 'C' AND I.FPURCHASEORGID = @FOrgId AND I.FDATE >= C.FSTARTDATE AND I.FDATE <= C.FENDDATE
                    AND S.FMASTERID IN (SELECT PS.FMASTERID FROM NORTEDOR_LS_RPPOLICYSUPPLIER T
                        INNER JOIN T_BD_SUPPLIER PS ON PS.FSUPPLIERID = T.FSUPPLIERID WHERE T.FID = @FID)
                    AND (IE.FMATERIALID = @FMaterialID OR @FMaterialID = 0 AND @FMaterialGroupID <> 0
                        AND IE.FMATERIALID IN (SELECT M.FMATERIALID FROM T_BD_MATERIAL M WHERE M.FMATERIALGROUP = @FMaterialGroupID))
                    ORDER BY S.FMASTERID, IE.FMATERIALID, I.FDATE, I.FBILLNO, IE.FSEQ", null, null, CommandType.Text,
                    new SqlParam("@FRPCycleID", KDDbType.Int64, cycleId), new SqlParam("@FOrgId", KDDbType.Int64, orgId),
                    new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(row["FID"])),
                    new SqlParam("@FMaterialID", KDDbType.Int64, Convert.ToInt64(row["FMATERIALID"])),
                    new SqlParam("@FMaterialGroupID", KDDbType.Int64, Convert.ToInt64(row["FMATERIALGROUPID"])));
                //按主供应商、物料和单位汇总（数量为入库单位的数量）
                var sums = lines.GroupBy(l => Convert.ToInt64(l["FMASTERID"]) + "|" + Convert.ToInt64(l["FMATERIALID"]) + "|" + Convert.ToInt64(l["FUNITID"])).Select(g => new
                {
                    Lines = g.ToList(),
                    FMASTERID = Convert.ToInt64(g.First()["FMASTERID"]),
                    FMATERIALID = Convert.ToInt64(g.First()["FMATERIALID"]),
                    FCURRENCYID = g.Max(l => Convert.ToInt64(l["FCURRENCYID"])),
                    FQTY = g.Sum(l => Convert.ToDecimal(l["FQTY"])),
                    FBASEQTY = g.Sum(l => Convert.ToDecimal(l["FBASEQTY"])),
                    FAMOUNT = g.Sum(l => Convert.ToDecimal(l["FAMOUNT"])),
                });
                // Each master supplier, material and receipt unit gets its own summary. The same
                // material received in two units yields two documents, and the currency is the
                // largest id in the group.
                foreach (var sum in sums)
                {
                    var dyObj = new DynamicObject(type);
                    dyObj["FFormId"] = formId;
                    dyObj["FSettleOrgId_Id"] = orgId;
                    dyObj["FRPPolicyID_Id"] = Convert.ToInt64(row["FID"]);
                    dyObj["FRPCycleID_Id"] = cycleId;
                    dyObj["FSUPPLIERID_Id"] = sum.FMASTERID;
                    dyObj["FCurrencyID_Id"] = sum.FCURRENCYID;
                    dyObj["FGroupNumber"] = Convert.ToInt32(row["FGROUPNUMBER"]);
                    dyObj["FMaterialGroupID_Id"] = Convert.ToInt64(row["FMATERIALGROUPID"]);
                    dyObj["FMaterialID_Id"] = sum.FMATERIALID;
                    dyObj["FAssistPropertyID_Id"] = Convert.ToInt64(row["FASSISTPROPERTYID"]);
                    // The units are taken from the first receipt line of the summary.
                    dyObj["FUnitID_Id"] = Convert.ToInt64(sum.Lines[0]["FUNITID"]);
                    dyObj["FBaseUnitID_Id"] = Convert.ToInt64(sum.Lines[0]["FBASEUNITID"]);
                    dyObj["FActualQty"] = dyObj["FPurchaseQty"] = sum.FQTY;
                    dyObj["FBaseActualQty"] = dyObj["FBasePurchaseQty"] = sum.FBASEQTY;
                    dyObj["FActualAmount"] = dyObj["FPurchaseAmount"] = sum.FAMOUNT;
                    dyObj["FBaseTargetQty"] = Convert.ToDecimal(row["FBASETARGETQTY"]);
                    dyObj["FTargetAmount"] = Convert.ToDecimal(row["FTARGETAMOUNT"]);
                    dyObj["FActualTargetRate"] = Rate(sum.FBASEQTY, Convert.ToDecimal(row["FBASETARGETQTY"]),
                        sum.FAMOUNT, Convert.ToDecimal(row["FTARGETAMOUNT"]));
                    dyObj["FPurchaseTargetRate"] = Rate(sum.FBASEQTY, Convert.ToDecimal(row["FBASEPURCHASETARGETQTY"]),
                        sum.FAMOUNT, Convert.ToDecimal(row["FPURCHASETARGETAMOUNT"]));
                    // The existence key leaves out currency. A match is skipped and never updated.
                    if (HasReady(ctx, dyObj))
                    {
                        continue;
                    }
                    // The Id is drawn from the sequence before saving so the detail rows can point
                    // at it. Documents are saved one at a time, so a failure later on leaves the
                    // earlier ones stored.
                    dyObj["Id"] = DBServiceHelper.GetSequenceInt64(ctx, formId, 1).First();
                    dyObj["FBillNo"] = BusinessDataServiceHelper.GetBillNo(ctx, formId, new[] { dyObj }, new Dictionary<string, object>(), "")[0].BillNo;
                    BusinessDataServiceHelper.Save(ctx, new[] { dyObj });
                    SaveDetails(ctx, "NORTEDOR_LS_PreResultDetail", dyObj["Id"], sum.Lines);
                    created = true;
                }
            }
            return created;
        }

        /// <summary>
        /// 保存返利明细：每个来源行（采购入库明细或返利明细）一行，FRPID 为采购数据准备单或返利结算单的内码
        /// </summary>
        private static void SaveDetails(Context ctx, string formId, object rpId, IEnumerable<DynamicObject> lines)
        {
            // Each line must carry FBILLNO, FDATE, FSUPPLIERID, FMATERIALID, FUNITID, FQTY and
            // FAMOUNT. FSUPPLIERID is the receipt's own supplier, not the master.
            DynamicObjectType type = MetaDataServiceHelper.GetFormMetaData(ctx, formId).BusinessInfo.GetDynamicObjectType();
            BusinessDataServiceHelper.Save(ctx, lines.Select(l =>
            {
                var detail = new DynamicObject(type);
                detail["FRPID"] = rpId;
                detail["FBillNo"] = l["FBILLNO"];
                detail["FDate"] = l["FDATE"];
                detail["FSupplierID_Id"] = l["FSUPPLIERID"];
                detail["FMaterialID_Id"] = l["FMATERIALID"];
                detail["FUnitID_Id"] = l["FUNITID"];
                detail["FQty"] = l["FQTY"];
                detail["FAmount"] = l["FAMOUNT"];
                return detail;
            }).ToArray());
        }

        /// <summary>
        /// 检查准备数据：任一行的结算组织、政策、周期、供应商、组号、物料和单位已有采购数据准备单时返回假
        /// </summary>
        public static bool CheckSaleDataHasReady(Context ctx, Dictionary<string, object> condition)
        {
            // An empty doc returns true.
            return !((IEnumerable<DynamicObject>)condition["doc"]).Any(p => HasReady(ctx, p));
        }

        private static bool HasReady(Context ctx, DynamicObject data)
        {
            string sql = @"SELECT COUNT(1) FROM NORTEDOR_LS_T_DATAREADY T
                WHERE T.FSETTLEORGID = @FSettleOrgId AND T.FRPPOLICYID = @FRPPolicyID AND T.FRPCYCLEID = @FRPCycleID
                AND T.FSUPPLIERID = @FSupplierID AND T.FGROUPNUMBER = @FGroupNumber AND T.FMATERIALID = @FMaterialID AND T.FUNITID = @FUnitID";
            return DBUtils.ExecuteScalar<long>(ctx, sql, 0L,
                new SqlParam("@FSettleOrgId", KDDbType.Int64, Convert.ToInt64(data["FSettleOrgId_Id"])),
                new SqlParam("@FRPPolicyID", KDDbType.Int64, Convert.ToInt64(data["FRPPolicyID_Id"])),
                new SqlParam("@FRPCycleID", KDDbType.Int64, Convert.ToInt64(data["FRPCycleID_Id"])),
                new SqlParam("@FSupplierID", KDDbType.Int64, Convert.ToInt64(data["FSUPPLIERID_Id"])),
                new SqlParam("@FGroupNumber", KDDbType.Int32, Convert.ToInt32(data["FGroupNumber"])),
                new SqlParam("@FMaterialID", KDDbType.Int64, Convert.ToInt64(data["FMaterialID_Id"])),
                new SqlParam("@FUnitID", KDDbType.Int64, Convert.ToInt64(data["FUnitID_Id"]))) > 0;
        }

        /// <summary>
        /// 完成率：基本单位数量对基本单位目标数量，否则金额对目标金额
        /// </summary>
        private static decimal Rate(decimal baseQty, decimal baseTargetQty, decimal amount, decimal targetAmount)
        {
            // Quantity is used only when both the base quantity and the base target are positive;
            // otherwise amount is used. For example, a quantity of 0 with an amount of 500 against
            // 1000 gives 50.
            if (baseTargetQty > 0 && baseQty > 0)
            {
                return baseQty / baseTargetQty * 100;
            }
            return targetAmount > 0 && amount > 0 ? amount / targetAmount * 100 : 0;
        }
    }
}
