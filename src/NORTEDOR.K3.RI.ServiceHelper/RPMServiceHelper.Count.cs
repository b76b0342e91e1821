/*
 * Computes supplier rebates from prepared purchase data and turns the results into rebate
 * statement bills. GetSaleDataFromReady reads rows of NORTEDOR_LS_T_DATAREADY for the chosen
 * policies, organization and cycle that no statement entry covers yet. CountReturnProfitData
 * groups the caller's rows in condition["doc"] by organization, policy, cycle, group number,
 * supplier and currency, checks each group against its policy entries and emits result rows for
 * gifts, excess accumulation or full accumulation. CreateRPStatements regroups rows into one bill
 * per organization, supplier, currency and policy, fills the rate through GetExchangeRate, numbers
 * and saves all bills together, then stores the matching result details per bill. Each method
 * needs its condition keys present, since the dictionary indexer throws on a missing key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.SCM.ServiceHelper;
using NORTEDOR.K3.RI.REBATE.Business.PlugIn;

namespace NORTEDOR.K3.RI.ServiceHelper
{
    /// <summary>
    /// 返利服务：返利计算
    /// </summary>
    public static partial class RPMServiceHelper
    {
        /// <summary>
        /// 取选中政策在该结算组织、返利周期下已准备且尚未生成返利结算单的采购数据
        /// </summary>
        public static DynamicObjectCollection GetSaleDataFromReady(Context ctx, Dictionary<string, object> condition)
        {
            // fn_StrSplit turns the comma-separated policy ids into a table joined on FRPPOLICYID.
            // NOT EXISTS drops rows whose policy, supplier (matched as FRPOBJECTID) and cycle
            // already appear in a statement entry, so a second run returns no rows for what is
            // already settled. The ORDER BY keeps the rows of each policy, group and supplier
            // together.
            string sql = @"SELECT D.* FROM NORTEDOR_LS_T_DATAREADY D
                INNER JOIN table(fn_StrSplit(@FRPPolicyIds,',',1)) P ON P.FID = D.FRPPOLICYID
                WHERE D.FSETTLEORGID = @FOrgId AND D.FRPCYCLEID = @FRPCycleID
                AND NOT EXISTS (SELECT 1 FROM NORTEDOR_LS_T_RPSTATEMENTENTRY E
                    WHERE E.FRPPOLICYID = D.FRPPOLICYID AND E.FRPOBJECTID = D.FSUPPLIERID AND E.FRPCYCLEID = D.FRPCYCLEID)
                ORDER BY D.FRPPOLICYID, D.FGROUPNUMBER, D.FSUPPLIERID, D.FID";
            // QueryRPPolicyIds goes in as a udt_inttable parameter. FQueryOrgId and
            // FQueryRPCycleId are converted to Int64, where a null value becomes 0.
            return DBUtils.ExecuteDynamicObject(ctx, sql, null, null, CommandType.Text,
                new SqlParam("@FRPPolicyIds", KDDbType.udt_inttable, condition["QueryRPPolicyIds"]),
                new SqlParam("@FOrgId", KDDbType.Int64, Convert.ToInt64(condition["FQueryOrgId"])),
                new SqlParam("@FRPCycleID", KDDbType.Int64, Convert.ToInt64(condition["FQueryRPCycleId"])));
        }

        /// <summary>
        /// 按结算组织、政策、周期、组号、供应商和币别分组，按政策明细的条件计算返利
        /// </summary>
        public static DynamicObjectCollection CountReturnProfitData(Context ctx, Dictionary<string, object> condition)
        {
            // The result type is built at run time with thirteen properties of type object; every
            // row added through the add lambda below uses these upper-case names.
            var type = new DynamicObjectType("RPCountResult");
            foreach (string name in new[] { "FSETTLEORGID", "FRPPOLICYID", "FGROUPNUMBER", "FRPCYCLEID", "FSUPPLIERID", "FRPAMOUNT", "FMATERIALID",
                "FASSISTPROPERTYID", "FBASEUNITID", "FUNITID", "FENTRYPRESENTQTY", "FBASEPRESENTQTY", "FCURRENCYID" })
            {
                type.RegisterSimpleProperty(name, typeof(object));
            }
            var result = new DynamicObjectCollection(type);
            // Rows are grouped on these six values joined by '|', for example "1|100|3|2|55|1"; a
            // null value becomes an empty string in the key.
            string[] keys = { "FSettleOrgId_Id", "FRPPolicyID_Id", "FRPCycleID_Id", "FGroupNumber", "FSUPPLIERID_Id", "FCurrencyID_Id" };
            var doc = (DynamicObjectCollection)condition["doc"];
            foreach (var group in doc.GroupBy(r => string.Join("|", keys.Select(k => Convert.ToString(r[k])))))
            {
                DynamicObject first = group.First();
                // One query per group fetches that policy's entries for the group's cycle and
                // group number in FSEQ order, together with the head's FCUMULATATIONTYPE.
                var policyRows = DBUtils.ExecuteDynamicObject(ctx, @"SELECT E.*, P.FCUMULATATIONTYPE FROM NORTEDOR_LS_RPPOLICYEntry E
                    INNER JOIN NORTEDOR_LS_RPPOLICY P ON P.FID = E.FID
                    WHERE E.FID = @FID AND E.FRPCYCLEID = @FRPCycleID AND E.FGROUPNUMBER = @FGroupNumber ORDER BY E.FSEQ", null, null, CommandType.Text,
                    new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(first["FRPPolicyID_Id"])),
                    new SqlParam("@FRPCycleID", KDDbType.Int64, Convert.ToInt64(first["FRPCycleID_Id"])),
                    new SqlParam("@FGroupNumber", KDDbType.Int32, Convert.ToInt32(first["FGroupNumber"])));
                //非赠品行为组的条件，赠品行为组的赠品
                var conditionRows = policyRows.Where(p => Convert.ToString(p["FPRESENTTYPE"]).Trim() != "1").ToList();
                // The condition is the first non-gift entry. A group whose entries are all gifts
                // falls back to the first gift entry, and a group with no entries at all is
                // skipped.
                DynamicObject cond = conditionRows.FirstOrDefault() ?? policyRows.FirstOrDefault();
                if (cond == null) continue;
                Func<string, decimal> condValue = k => Convert.ToDecimal(cond[k]);
                Func<string, decimal> sum = k => group.Sum(r => Convert.ToDecimal(r[k]));
                // Actual quantity and amount are summed over every row of the group; the
                // thresholds below are checked against these totals.
                decimal totalQty = sum("FActualQty"), totalAmount = sum("FActualAmount");
                string rpType = Convert.ToString(cond["FRPTYPE"]).Trim();
                // Four quantity and four amount thresholds are collected. The excess branch uses
                // the largest of the four that matches the policy type.
                decimal[] qtyLimits = { condValue("FPURCHASEQTY"), condValue("FSALEQTY"), condValue("FTARGETQTY"), condValue("FPURCHASETARGETQTY") };
                decimal[] amountLimits = { condValue("FPURCHASEAMOUNT"), condValue("FSALEAMOUNT"), condValue("FTARGETAMOUNT"), condValue("FPURCHASETARGETAMOUNT") };
                //完成率：同采购数据准备表单的算法
                Func<decimal, decimal, decimal> rate = (done, target) => target == 0 ? 0 : done / target * 100;
                // The rate policy type measures amounts and any other type measures quantities.
                // For example, an actual amount of 800 plus a sale amount of 200 against a target
                // amount of 2000 gives 50; a target of 0 gives 0.
                decimal targetRate = rpType == SCMConst.ReturnProfitPolicy.RpType_rate ? rate(totalAmount + sum("FSaleAmount"), condValue("FTARGETAMOUNT")) : rate(totalQty + sum("FSaleQty"), condValue("FTARGETQTY"));
                decimal purchaseTargetRate = rpType == SCMConst.ReturnProfitPolicy.RpType_rate ? rate(sum("FPurchaseAmount"), condValue("FPURCHASETARGETAMOUNT")) : rate(sum("FPurchaseQty"), condValue("FPURCHASETARGETQTY"));
                //设置了（大于0）的条件都须达到
                Func<decimal, decimal, bool> meets = (limit, actual) => limit <= 0 || limit <= actual;
                // A threshold of 0 or less is ignored and every other one must be at most the
                // actual value. With quantity limits {0, 0, 500, 0} and a total quantity of 600
                // the quantity test passes. Both rate thresholds are checked against the rates
                // worked out above.
                bool reached = qtyLimits.All(t => meets(t, totalQty)) && amountLimits.All(t => meets(t, totalAmount))
                    && meets(condValue("FTARGETRATE"), targetRate) && meets(condValue("FPURCHASETARGETRATE"), purchaseTargetRate);
                if (!reached) continue;

                // The add lambda builds one result row. The key columns come from the group's
                // first row. Material, auxiliary property and units come from a data row (its
                // "_Id" properties) when src is given, else from the gift policy entry under the
                // plain names. The amount is rounded to two places away from zero, so 12.345
                // becomes 12.35.
                Action<DynamicObject, DynamicObject, decimal, decimal, decimal> add = (src, item, amount, presentQty, basePresentQty) =>
                {
                    var row = new DynamicObject(type);
                    row["FSETTLEORGID"] = first["FSettleOrgId_Id"];
                    row["FRPPOLICYID"] = first["FRPPolicyID_Id"];
                    row["FGROUPNUMBER"] = first["FGroupNumber"];
                    row["FRPCYCLEID"] = first["FRPCycleID_Id"];
                    row["FSUPPLIERID"] = first["FSUPPLIERID_Id"];
                    row["FCURRENCYID"] = first["FCurrencyID_Id"];
                    foreach (string k in new[] { "FMATERIALID", "FASSISTPROPERTYID", "FBASEUNITID", "FUNITID" })
                    {
                        row[k] = src != null ? src[k + "_Id"] : item[k];
                    }
                    row["FRPAMOUNT"] = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
                    row["FENTRYPRESENTQTY"] = presentQty;
                    row["FBASEPRESENTQTY"] = basePresentQty;
                    result.Add(row);
                };
                // There are three cases: the material policy type pays gifts, excess accumulation
                // pays once per group, and any other accumulation pays row by row.
                if (rpType == SCMConst.ReturnProfitPolicy.RpType_material)
                {
                    //赠品：赠品数量 × 取整(数量 / 赠送基数)
                    decimal times = condValue("FPRESENTCYCLENUM") == 0 ? 1 : Math.Floor(totalQty / condValue("FPRESENTCYCLENUM"));
                    // Each gift entry is multiplied by times, which is floor(totalQty /
                    // FPRESENTCYCLENUM), or 1 when that base is 0. For example, 25 units with a
                    // base of 10 give 2, so a gift quantity of 3 becomes 6. Gift rows carry an
                    // amount of 0.
                    foreach (var gift in policyRows.Where(p => Convert.ToString(p["FPRESENTTYPE"]).Trim() == "1"))
                    {
                        add(null, gift, 0, Convert.ToDecimal(gift["FENTRYPRESENTQTY"]) * times, Convert.ToDecimal(gift["FBASEPRESENTQTY"]) * times);
                    }
                }
                else if (Convert.ToString(cond["FCUMULATATIONTYPE"]).Trim() == SCMConst.ReturnProfitPolicy.CumulatationType_CELJ)
                {
                    //超额累计：超过最大条件的部分，整组一次，记在组的第一行
                    decimal amount = rpType == SCMConst.ReturnProfitPolicy.RpType_rate ? (totalAmount - amountLimits.Max()) * condValue("FRPRATE") / 100 : (totalQty - qtyLimits.Max()) * condValue("FRPAMOUNT");
                    // Only the part above the largest threshold counts, and one row is written on
                    // the group's first row. With the rate type, a total amount of 12000, a
                    // largest amount limit of 10000 and a rate of 3, the amount is 60. When every
                    // limit is 0, the whole total counts.
                    add(first, null, amount, 0, 0);
                }
                else
                {
                    //全额累计：每行按其物料（否则物料分组）对应的政策明细
                    foreach (DynamicObject r in group)
                    {
                        // Only non-gift entries are searched. An entry with the row's own nonzero
                        // material wins; otherwise an entry with material 0 and the row's material
                        // group is used. A row matching neither adds nothing.
                        DynamicObject policyRow = conditionRows.FirstOrDefault(p => Convert.ToInt64(p["FMATERIALID"]) == Convert.ToInt64(r["FMaterialID_Id"]) && Convert.ToInt64(p["FMATERIALID"]) != 0)
                            ?? conditionRows.FirstOrDefault(p => Convert.ToInt64(p["FMATERIALID"]) == 0 && Convert.ToInt64(p["FMATERIALGROUPID"]) == Convert.ToInt64(r["FMaterialGroupID_Id"]));
                        if (policyRow == null) continue;
                        // The rate type pays the row's actual amount × FRPRATE / 100, and other
                        // types pay the actual quantity × FRPAMOUNT per unit, for example 40 × 2.5
                        // = 100.
                        decimal amount = rpType == SCMConst.ReturnProfitPolicy.RpType_rate ? Convert.ToDecimal(r["FActualAmount"]) * Convert.ToDecimal(policyRow["FRPRATE"]) / 100
                            : Convert.ToDecimal(r["FActualQty"]) * Convert.ToDecimal(policyRow["FRPAMOUNT"]);
                        add(r, null, amount, 0, 0);
                    }
                }
            }
            // Groups that miss a threshold or have no policy entries add no rows, and an empty doc
            // gives an empty collection.
            return result;
        }

        /// <summary>
        /// 汇率：结算币别为组织本位币时为1，否则取当天有效的汇率
        /// </summary>
        public static decimal GetExchangeRate(Context ctx, long orgId, long currId)
        {
            // When the settlement currency is the organization's default currency, the rate is 1
            // and no query runs.
            long defCurrId = CommonServiceHelper.GetDefaultCurrencyByBizOrgID(ctx, orgId);
            if (defCurrId == currId) return 1m;
            // Takes the rate from the settlement currency to the default currency whose date range
            // covers today. When no row matches, the default value 0 is returned, which
            // CreateRPStatements turns into an error.
            string sql = "select top 1 FEXCHANGERATE from T_BD_RATE where FCYFORID = @CyForId and FCYTOID = @CyToId and FBEGDATE <= @Today and FENDDATE >= @Today";
            return DBUtils.ExecuteScalar<decimal>(ctx, sql, 0m, new SqlParam("@CyForId", KDDbType.Int64, currId),
                new SqlParam("@CyToId", KDDbType.Int64, defCurrId), new SqlParam("@Today", KDDbType.DateTime, DateTime.Today));
        }

        /// <summary>
        /// 按结算组织、供应商、币别和政策生成返利结算单
        /// </summary>
        public static void CreateRPStatements(Context ctx, Dictionary<string, object> condition)
        {
            const string formId = "NORTEDOR_LS_RPM_RPStatements";
            var businessInfo = MetaDataServiceHelper.GetFormMetaData(ctx, formId).BusinessInfo;
            var entryType = businessInfo.GetEntity("FEntity").DynamicObjectType;
            // The default account is the FID of a T_RPM_ACCOUNT row flagged FISDEFAULT = '1', or 0
            // when there is none.
            long accountId = DBUtils.ExecuteScalar<long>(ctx, "SELECT FID FROM T_RPM_ACCOUNT T WHERE T.FISDEFAULT = '1'", 0L);
            // The bill date is the date part of the service's system time, not the local clock.
            DateTime today = ServiceFactory.GetTimeService(ctx).GetSystemDateTime(ctx).Date;
            var bills = new List<DynamicObject>();
            // sources[i] keeps the group behind bills[i]; both lists must stay index-aligned for
            // the numbering and detail loops below.
            var sources = new List<IEnumerable<DynamicObject>>();
            var doc = (DynamicObjectCollection)condition["doc"];
            // Unlike the counting key, this key leaves out cycle and group number, so one bill
            // gathers every cycle and group of one policy for one supplier and currency.
            foreach (var group in doc.GroupBy(r => string.Join("|", new[] { "FSettleOrgId_Id", "FSUPPLIERID_Id", "FCurrencyID_Id", "FRPPolicyID_Id" }.Select(k => Convert.ToString(r[k])))))
            {
                DynamicObject first = group.First();
                // A policy with no row gives an empty return type, which is the default value
                // passed here.
                string returnType = DBUtils.ExecuteScalar<string>(ctx, "SELECT FRETURNTYPE FROM NORTEDOR_LS_RPPOLICY WHERE FID = @FID", "",
                    new SqlParam("@FID", KDDbType.Int64, Convert.ToInt64(first["FRPPolicyID_Id"])));
                var bill = new DynamicObject(businessInfo.GetDynamicObjectType());
                bill["FinanceOrgId_Id"] = first["FSettleOrgId_Id"];
                bill["SettleCurrId_Id"] = first["FCurrencyID_Id"];
                bill["ExchangeRate"] = GetExchangeRate(ctx, Convert.ToInt64(first["FSettleOrgId_Id"]), Convert.ToInt64(first["FCurrencyID_Id"]));
                // The throw happens inside the grouping loop, before the Save call below, so when
                // any group lacks a rate no bill from this call is saved.
                if ((decimal)bill["ExchangeRate"] == 0)
                {
                    //结算币别没有当天的汇率：不生成结算单
                    throw new KDBusinessException("ExchangeRate", "结算币别没有当天有效的汇率，不能生成返利结算单！");
                }
                bill["AccountID_Id"] = accountId;
                bill["ReturnType"] = returnType;
                bill["ReturnTypeEx"] = returnType;
                bill["BillSource"] = "1";
                bill["DocumentStatus"] = "A";
                bill["BillDate"] = today;
                var entries = (DynamicObjectCollection)bill["FEntity"];
                foreach (DynamicObject r in group)
                {
                    var entry = new DynamicObject(entryType);
                    entry["RPObjectID_Id"] = r["FSUPPLIERID_Id"];
                    entry["RPPolicyID_Id"] = r["FRPPolicyID_Id"];
                    entry["RPCycleID_Id"] = r["FRPCycleID_Id"];
                    entry["MaterialID_Id"] = r["FMaterialID_Id"];
                    entry["UnitID_Id"] = r["FUnitID_Id"];
                    entry["BaseUnitID_Id"] = r["FBaseUnitID_Id"];
                    entry["RPAmount"] = r["FRPAmount"];
                    // RPAmount and ConAmount both take the row's FRPAmount, and RPQty and ConQty
                    // both take its FPresentQty.
                    entry["ConAmount"] = r["FRPAmount"];
                    entry["RPQty"] = r["FPresentQty"];
                    entry["ConQty"] = r["FPresentQty"];
                    entries.Add(entry);
                }
                bills.Add(bill);
                sources.Add(group);
            }
            // Bill numbers are fetched for all bills in one call and assigned by index.
            var billNos = BusinessDataServiceHelper.GetBillNo(ctx, formId, bills.ToArray(), null, "");
            for (int i = 0; i < bills.Count; i++)
            {
                bills[i]["FBillNo"] = billNos[i].BillNo;
            }
            // All bills are saved in one call. The detail loop then reads each bill's Id for the
            // link.
            BusinessDataServiceHelper.Save(ctx, bills.ToArray());
            //结算单的返利明细：其结算组织、政策、供应商、币别、周期和组号的采购数据准备单的明细
            for (int i = 0; i < bills.Count; i++)
            {
                // One detail query runs per distinct cycle and group number within the bill's
                // rows, with the first row of each supplying the keys. A bill built from cycles 1
                // and 2 of group 1 therefore runs two queries.
                foreach (DynamicObject r in sources[i].GroupBy(x => Convert.ToString(x["FRPCycleID_Id"]) + "|" + Convert.ToString(x["FGroupNumber"])).Select(g => g.First()))
                {
                    var details = DBUtils.ExecuteDynamicObject(ctx, @"SELECT R.* FROM NORTEDOR_LS_T_RPRESULTDETAIL R
                        INNER JOIN NORTEDOR_LS_T_DATAREADY D ON D.FID = R.FRPID
                        WHERE D.FSETTLEORGID = @FSettleOrgId AND D.FRPPOLICYID = @FRPPolicyID AND D.FSUPPLIERID = @FSupplierID
                        AND D.FCURRENCYID = @FCurrencyID AND D.FRPCYCLEID = @FRPCycleID AND D.FGROUPNUMBER = @FGroupNumber ORDER BY R.FID", null, null, CommandType.Text,
                        new SqlParam("@FSettleOrgId", KDDbType.Int64, Convert.ToInt64(r["FSettleOrgId_Id"])),
                        new SqlParam("@FRPPolicyID", KDDbType.Int64, Convert.ToInt64(r["FRPPolicyID_Id"])),
                        new SqlParam("@FSupplierID", KDDbType.Int64, Convert.ToInt64(r["FSUPPLIERID_Id"])),
                        new SqlParam("@FCurrencyID", KDDbType.Int64, Convert.ToInt64(r["FCurrencyID_Id"])),
                        new SqlParam("@FRPCycleID", KDDbType.Int64, Convert.ToInt64(r["FRPCycleID_Id"])),
                        new SqlParam("@FGroupNumber", KDDbType.Int32, Convert.ToInt32(r["FGroupNumber"])));
                    // The result details found for that cycle and group are stored under
                    // "RPM_ResultDetail" against this bill's Id.
                    SaveDetails(ctx, "RPM_ResultDetail", bills[i]["Id"], details);
                }
            }
        }
    }
}
