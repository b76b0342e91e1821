/*
 * A form plug-in for a data-entry form. The user picks a settle org, rebate policy, cycle, rebate
 * object and currency. The "FRPSaleData" detail is then filled from the policy's entry rows for
 * that policy and cycle, and the user edits the actual quantities and amounts. On save, each row
 * becomes a separate document of the "NORTEDOR_LS_DataReady" form; the form itself is not saved.
 * DataChanged drives the flow: a new policy or cycle wipes and reloads the detail, a changed
 * settle org clears the header choices, and edited quantity or amount fields recompute completion
 * rates against the policy targets. The lookup handlers narrow the cycle, policy and object
 * choices to those linked to the chosen policy or org.
 */
using NORTEDOR.K3.RI.ServiceHelper;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    /// <summary>
    /// 返利采购数据准备新增插件
    /// </summary>
    [Description("返利采购数据准备新增插件")]
    public class CRM_LS_RPSaleDataAdd : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 重写新增按钮
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.BarItemClickEventArgs e)
        {
            // The base handling runs first, and then each of three toolbar keys gets its own
            // branch: new, save and copy.
            base.BarItemClick(e);
            //按钮【Key】编码
            if (e.BarItemKey == "tbAddNew")
            {
                // Clears policy, cycle, rebate object and all detail rows. Settle org and currency
                // are kept for the next entry.
                this.ClearValue(true);
                //关闭再加载清理按钮失效
                this.View.Model.SetValue("FIsSave", null);
                // Refreshes the view after "FIsSave" is reset to null.
                this.View.UpdateView();
            }

            //保存指向自定义保存
            if (e.BarItemKey == "tbSave")
            {
                // The save key goes through SaveSaleData instead of a normal form save. "FIsSave"
                // is set to "1" only when at least one document was written, and it is left
                // unchanged on any failure.
                if (this.SaveSaleData())
                {
                    this.View.Model.SetValue("FIsSave", "1");
                }
            }
            if (e.BarItemKey == "tbCopy")
            {

                // Copy keeps every detail row but zeroes its actual figures. SaveSaleData skips
                // rows where both FActualQty and FActualAmount are 0, so copied rows are not saved
                // again until the figures are re-entered.
                Entity entity = this.View.BillBusinessInfo.GetEntity("FRPSaleData");
                foreach (var item in this.View.Model.GetEntityDataObject(entity))
                {
                    item["FActualQty"] = 0m;
                    item["FBaseActualQty"] = 0m;
                    item["FActualAmount"] = 0m;
                }
                //关闭再加载清理按钮失效
                this.View.Model.SetValue("FIsSave", null);
                this.View.UpdateView();
            }
        }

        /// <summary>
        /// Narrows lookup lists by adding a SQL condition to any filter already present. Cycles are
        /// limited to the chosen policy's entries, policies to the settle org's company, and
        /// objects to the policy's suppliers.
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            //处理F7操作，不要按周期生成的资料
            if (e.FieldKey.ToUpperInvariant() == "FRPCYCLEID")
            {
                var rpPolicyId = this.View.Model.GetValue("FRPPolicyID");
                // With no policy chosen, the id falls back to 0 and the condition is still added,
                // using FID = 0.
                var rpPolicyOid = rpPolicyId == null ? 0 : Convert.ToInt64(((DynamicObject)rpPolicyId)["Id"]);
                var filterString = string.Format(" FRPCycleID in (SELECT TT.FRPCYCLEID FROM NORTEDOR_LS_RPPOLICYEntry TT WHERE TT.FID = {0})", rpPolicyOid);
                // An empty filter takes the condition alone; otherwise " And " joins them. For
                // example, "FX=1" becomes "FX=1 And FRPCycleID in (...)".
                e.ListFilterParameter.Filter = e.ListFilterParameter.Filter + (string.IsNullOrEmpty(e.ListFilterParameter.Filter) ? filterString : " And " + filterString);

            }
            //返利政策取值处理
            if (e.FieldKey.ToUpperInvariant() == "FRPPOLICYID")
            {
                object objSettleOrgID = this.View.Model.GetValue("FSettleOrgId");
                long SettleOrgId = objSettleOrgID == null ? 0L : Convert.ToInt64(((DynamicObject)objSettleOrgID)["Id"]);
                // The company condition is added only once a settle org is chosen. Without one,
                // the policy list is not restricted by org.
                if (SettleOrgId > 0)
                {
                    var filterString = string.Format(" FCOMPANYORGUNITID = {0}", SettleOrgId);
                    e.ListFilterParameter.Filter = e.ListFilterParameter.Filter + (string.IsNullOrEmpty(e.ListFilterParameter.Filter) ? filterString : " And " + filterString);
                }
            }

            //返利对象取值处理
            if (e.FieldKey.ToUpperInvariant() == "FRPOBJECTID")
            {
                var rpPolicyId = this.View.Model.GetValue("FRPPolicyID");
                var rpPolicyOid = rpPolicyId == null ? 0 : Convert.ToInt64(((DynamicObject)rpPolicyId)["Id"]);
                // Offers only suppliers listed in the policy's supplier table for the chosen
                // policy id.
                var filterString = string.Format(" FSUPPLIERID in (SELECT TT.FSUPPLIERID FROM NORTEDOR_LS_RPPOLICYSUPPLIER TT WHERE TT.FID = {0})", rpPolicyOid);
                e.ListFilterParameter.Filter = e.ListFilterParameter.Filter + (string.IsNullOrEmpty(e.ListFilterParameter.Filter) ? filterString : " And " + filterString);
            }
        }

        /// <summary>
        /// Applies the same cycle and policy conditions when a value is entered by its number
        /// instead of picked from the list. The rebate object has no case here.
        /// </summary>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            //处理F7操作，不要按周期生成的资料
            switch (e.BaseDataFieldKey.ToUpperInvariant())
            {
                case "FRPCYCLEID":
                    var rpPolicyId = this.View.Model.GetValue("FRPPolicyID");
                    var rpPolicyOid = rpPolicyId == null ? 0 : Convert.ToInt64(((DynamicObject)rpPolicyId)["Id"]);
                    var filterString = string.Format(" FRPCycleID in (SELECT TT.FRPCYCLEID FROM NORTEDOR_LS_RPPOLICYEntry TT WHERE TT.FID = {0})", rpPolicyOid);
                    e.Filter = e.Filter + (string.IsNullOrEmpty(e.Filter) ? filterString : " And " + filterString);
                    break;
                case "FRPPOLICYID":
                    var objSettleOrgID = View.Model.GetValue("FSettleOrgId");
                    long SettleOrgId = objSettleOrgID == null ? 0L : Convert.ToInt64(((DynamicObject)objSettleOrgID)["Id"]);
                    if (SettleOrgId > 0)
                    {
                        var filterString2 = string.Format(" FCOMPANYORGUNITID = {0}", SettleOrgId);
                        e.Filter = e.Filter + (string.IsNullOrEmpty(e.Filter) ? filterString2 : " And " + filterString2);
                    }
                    break;
            }
        }
        /// <summary>
        /// 检查保存条件
        /// </summary>
        /// <returns></returns>
        private bool CheckSave()
        {
            object objrpPolicyId = this.View.Model.GetValue("FRPPolicyID");
            object objrpCycleId = this.View.Model.GetValue("FRPCycleID");
            object objsettleOrgID = this.View.Model.GetValue("FSettleOrgID");
            object objrpObjectId = this.View.Model.GetValue("FRPObjectID");
            object objCurrencyID = this.View.Model.GetValue("FCurrencyID");
            // All five header values must be set. Any null stops the save with a notice.
            if (objrpPolicyId == null || objrpCycleId == null || objsettleOrgID == null || objrpObjectId == null || objCurrencyID == null)
            {
                this.View.ShowMessage(ResManager.LoadKDString("结算组织、返利政策、返利对象、返利周期和币别为必录项！请录入完整。", "0044170030007563", SubSystemType.SCM), Kingdee.BOS.Core.DynamicForm.MessageBoxType.Notice);
                // Returning false makes SaveSaleData stop before anything is built or written.
                return false;
            }
            return true;
        }
        /// <summary>
        /// 清空单据体数据
        /// </summary>
        private void ClearEntryValue()
        {
            Entity entity = this.View.BillBusinessInfo.GetEntity("FRPSaleData");
            // Empties the in-memory detail collection. The view is not refreshed here, so callers
            // refresh it afterwards.
            this.View.Model.GetEntityDataObject(entity).Clear();
        }
        /// <summary>
        /// 清空值
        /// </summary>
        /// <param name="clearPolicy">是否清空返利政策</param>
        private void ClearValue(bool clearPolicy)
        {
            // With false, nothing is cleared at all. DataChanged relies on this when the settle
            // org is picked for the first time.
            if (clearPolicy)
            {
                this.View.Model.SetValue("FRPPolicyID", null);
                this.View.Model.SetValue("FRPCycleID", null);
                this.View.Model.SetValue("FRPObjectID", null);
                this.ClearEntryValue();
                this.View.UpdateView();
            }
        }

        /// <summary>
        /// 数据变化事件
        /// 1、检查实际完成率
        /// 2、根据返利政策处理单据体
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // The key is upper-cased so every comparison below is case-insensitive.
            var sKey = e.Field.Key.ToUpperInvariant();
            #region 检查实际完成率
            // The completion-rate block runs only for these six quantity and amount fields of a
            // detail row.
            if (sKey.Equals("FACTUALQTY") || sKey.Equals("FACTUALAMOUNT")
                || sKey.Equals("FSALEQTY") || sKey.Equals("FSALEAMOUNT")
                || sKey.Equals("FPURCHASEQTY") || sKey.Equals("FPURCHASEAMOUNT"))
            {

                object rpPolicyId = this.View.Model.GetValue("FRPPolicyID");
                object rpCycleId = this.View.Model.GetValue("FRPCycleID");
                object materialId = this.View.Model.GetValue("FMaterialID", e.Row);
                // A rate can only be computed when policy, cycle and the edited row's material are
                // all set.
                if (rpPolicyId != null && rpCycleId != null && materialId != null)
                {
                    long policyId = Convert.ToInt64(((DynamicObject)rpPolicyId)["Id"]);
                    long cycleId = Convert.ToInt64(((DynamicObject)rpCycleId)["Id"]);
                    long materialId_Id = Convert.ToInt64(((DynamicObject)materialId)["Id"]);
                    StringBuilder sql = new StringBuilder();
                    sql.Append(" SELECT  * ");
                    sql.Append(" FROM    NORTEDOR_LS_RPPOLICYEntry T ");
                    sql.AppendFormat(" WHERE   T.FID = '{0}' ", policyId);
                    sql.AppendFormat(" AND T.FRPCYCLEID = '{0}' ", cycleId);
                    sql.AppendFormat(" AND t.FMATERIALID= '{0}' ", materialId_Id);
                    // Reads the policy entry rows for this policy, cycle and material. Only the
                    // first one returned supplies the targets.
                    var result = DBUtils.ExecuteDynamicObject(this.Context, sql.ToString());
                    if (result != null && result.Count > 0)
                    {

                        DynamicObject policyEntry = result.First();

                        //目标考核数量
                        decimal TargetQty = Convert.ToDecimal(policyEntry["FTargetQty"]);

                        //目标考核采购数量
                        decimal PurchaseTargetQty = Convert.ToDecimal(policyEntry["FPurchaseTargetQty"]);

                        //目标考核采购 金额
                        decimal PurchaseTargetAmount = Convert.ToDecimal(policyEntry["FPurchaseTargetAmount"]);
                        //目标考核金额
                        decimal TargetAmount = Convert.ToDecimal(policyEntry["FTargetAmount"]);

                        decimal newQty = Convert.ToDecimal(this.View.Model.GetValue("FActualQty", e.Row));
                        decimal newAmount = Convert.ToDecimal(this.View.Model.GetValue("FACTUALAMOUNT", e.Row));
                        decimal saleNewQty = Convert.ToDecimal(this.View.Model.GetValue("FSaleQty", e.Row));
                        decimal saleNewAmount = Convert.ToDecimal(this.View.Model.GetValue("FSALEAMOUNT", e.Row));
                        decimal purchaseNewQty = Convert.ToDecimal(this.View.Model.GetValue("FPurchaseQty", e.Row));
                        decimal purchaseNewAmount = Convert.ToDecimal(this.View.Model.GetValue("FPURCHASEAMOUNT", e.Row));
                        object objRPType = policyEntry["FRPType"];
                        int rpType = 0;
                        // A null or blank FRPType leaves rpType at 0. That matches neither branch
                        // below, so no rate is written.
                        if (objRPType != null && !string.IsNullOrWhiteSpace(objRPType.ToString()))
                        {
                            rpType = Convert.ToInt32(objRPType);
                        }
                        // Type 2 computes the rate from quantities and type 1 from amounts.
                        // Example: type 2, actual 30, sale 20, target 200 gives (30+20)/200*100 =
                        // 25 for FActualTargetRate. The purchase rate uses the purchase figure
                        // alone: 50 against a target of 40 gives 125. With a zero target, no rate
                        // is written and the old value stays.
                        switch (sKey)
                        {
                            case "FACTUALQTY":
                                //量计算完成率
                                if (rpType == 2 && TargetQty != 0m)
                                {
                                    this.View.Model.SetValue("FActualTargetRate", (newQty + saleNewQty) / TargetQty * 100m, e.Row);
                                }
                                break;
                            case "FACTUALAMOUNT":
                                //金额
                                if (rpType == 1 && TargetAmount != 0m)
                                {
                                    this.View.Model.SetValue("FActualTargetRate", (newAmount + saleNewAmount) / TargetAmount * 100m, e.Row);
                                }
                                break;
                            case "FSALEQTY":
                                if (rpType == 2 && TargetQty != 0m)
                                {
                                    this.View.Model.SetValue("FActualTargetRate", (newQty + saleNewQty) / TargetQty * 100m, e.Row);
                                }
                                break;
                            case "FSALEAMOUNT":
                                if (rpType == 1 && TargetAmount != 0m)
                                {
                                    this.View.Model.SetValue("FActualTargetRate", (newAmount + saleNewAmount) / TargetAmount * 100m, e.Row);
                                }
                                break;
                            case "FPURCHASEQTY":
                                if (rpType == 2 && PurchaseTargetQty != 0m)
                                {
                                    this.View.Model.SetValue("FPurchaseTargetRate", purchaseNewQty / PurchaseTargetQty * 100m, e.Row);
                                }
                                break;
                            case "FPURCHASEAMOUNT":
                                if (rpType == 1 && PurchaseTargetAmount != 0m)
                                {
                                    this.View.Model.SetValue("FPurchaseTargetRate", purchaseNewAmount / PurchaseTargetAmount * 100m, e.Row);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            #endregion

            // This runs independently of the rate block above, for header fields.
            switch (sKey)
            {
                case "FRPPOLICYID":
                    //修改政策带出相应的周期和对象。
                    this.ClearEntryValue();
                    this.SetDetailInfo();
                    break;
                case "FRPCYCLEID":
                    //修改政策带出相应的周期和对象。
                    this.ClearEntryValue();
                    this.SetDetailInfo();
                    break;
                case "FSETTLEORGID":
                    //清空下相关的信息和明细表
                    this.ClearValue(!(e.OldValue == null));
                    break;
            }
        }
        /// <summary>
        /// 插件初始化
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            // No setup of its own beyond the base initialization.
            base.OnInitialize(e);
        }
        /// <summary>
        /// 保存按钮触发自定义保存
        /// </summary>
        private bool SaveSaleData()
        {
            // The required header fields are checked before any metadata is loaded or ids are
            // reserved.
            if (!this.CheckSave())
            {
                return false;
            }
            //准备单据
            var formId = "NORTEDOR_LS_DataReady";
            //元数据
            FormMetadata dataReady = (FormMetadata)MetaDataServiceHelper.Load(this.Context, formId, true);
            // The object type of the target form is used for every document built below.
            DynamicObjectType dynamicObjectType = dataReady.BusinessInfo.GetDynamicObjectType();
            //单据体数据
            Entity entity = this.View.BillBusinessInfo.GetEntity("FRPSaleData");
            //当前数据
            DynamicObjectCollection datas = this.View.Model.GetEntityDataObject(entity);
            // Collects rows skipped because both actual figures are zero. After a successful save
            // they are removed from the grid.
            DynamicObjectCollection doc = new DynamicObjectCollection(datas.DynamicCollectionItemPropertyType);
            //存储主键
            List<long> pkList = DBServiceHelper.GetSequenceInt64(Context, formId, datas.Count()).ToList<long>();
            int saveCount = 0;
            List<DynamicObject> list = new List<DynamicObject>();
            var settleOrgId = this.View.Model.GetValue("FSettleOrgID");
            var rpPolicyId = this.View.Model.GetValue("FRPPolicyID");
            var rpCycleId = this.View.Model.GetValue("FRPCycleID");
            var rpobjectIDData = this.View.Model.GetValue("FRPObjectID");
            long rpobjectId = 0;
            if (rpobjectIDData != null)
            {
                var masterId = Convert.ToInt64(((DynamicObject)rpobjectIDData)["msterID"]);
                // Uses the object's "msterID" value when it is above 0, and otherwise its "Id".
                rpobjectId = masterId > 0 ? masterId : Convert.ToInt64(((DynamicObject)rpobjectIDData)["Id"]);
            }
            var currencyID = this.View.Model.GetValue("FCurrencyID");
            DynamicObjectCollection saveData = new DynamicObjectCollection(dynamicObjectType, null); //保存的单据数据
            // The customer type id is an empty string on Oracle and a single space on other
            // databases.
            var customTypeId = Context.DatabaseType == DatabaseType.Oracle ? "" : " ";
            foreach (DynamicObject item in datas)
            {
                decimal FActualQty = Convert.ToDecimal(item["FActualQty"]);
                decimal FActualAmount = Convert.ToDecimal(item["FActualAmount"]);
                // A row is skipped only when both figures are zero. A row with quantity 0 and
                // amount 5 is still saved.
                if (FActualQty == 0m && FActualAmount == 0m)
                {
                    doc.Add(item);
                    continue;
                }
                var dyObj = new DynamicObject(dynamicObjectType);
                // One document is built per saved row. Header values are copied into each
                // document, and row values come from the detail.
                dyObj["Id"] = pkList[saveCount++];
                dyObj["FFormId"] = formId;
                dyObj["FSettleOrgId_Id"] = settleOrgId == null ? 0L : Convert.ToInt64(((DynamicObject)settleOrgId)["Id"]);
                dyObj["FRPPolicyID_Id"] = rpPolicyId == null ? 0L : Convert.ToInt64(((DynamicObject)rpPolicyId)["Id"]);
                dyObj["FRPCycleID_Id"] = rpCycleId == null ? 0L : Convert.ToInt64(((DynamicObject)rpCycleId)["Id"]);
                dyObj["FCustTypeID_Id"] = customTypeId;
                dyObj["FSUPPLIERID_Id"] = rpobjectId;
                dyObj["FCurrencyID_Id"] = currencyID == null ? 0L : Convert.ToInt64(((DynamicObject)currencyID)["Id"]);
                dyObj["FMaterialGroupID_Id"] = Convert.ToInt64(item["FMaterialGroupID_Id"]);
                dyObj["FMaterialID_Id"] = Convert.ToInt64(item["FMaterialID_Id"]);
                dyObj["FUnitID_Id"] = Convert.ToInt64(item["FUnitID_Id"]);
                dyObj["FBaseUnitID_Id"] = Convert.ToInt64(item["FBaseUnitID_Id"]);
                dyObj["FAssistPropertyID_Id"] = Convert.ToInt64(item["FAssistPropertyID_Id"]);
                dyObj["FGroupNumber"] = Convert.ToInt32(item["FGroupNumber"]);
                dyObj["FActualQty"] = Convert.ToDecimal(item["FActualQty"]);
                dyObj["FBaseActualQty"] = Convert.ToDecimal(item["FBaseActualQty"]);
                dyObj["FActualAmount"] = Convert.ToDecimal(item["FActualAmount"]);
                dyObj["FActualTargetRate"] = Convert.ToDecimal(item["FActualTargetRate"]);
                dyObj["FSaleQty"] = Convert.ToDecimal(item["FSaleQty"]);
                dyObj["FSaleAmount"] = Convert.ToDecimal(item["FSaleAmount"]);
                dyObj["FBaseSaleQty"] = Convert.ToDecimal(item["FBaseSaleQty"]);
                dyObj["FBasePurchaseQty"] = Convert.ToDecimal(item["FBasePurchaseQty"]);
                dyObj["FPurchaseAmount"] = Convert.ToDecimal(item["FPurchaseAmount"]);
                dyObj["FPurchaseQty"] = Convert.ToDecimal(item["FPurchaseQty"]);
                dyObj["FPurchaseTargetRate"] = Convert.ToDecimal(item["FPurchaseTargetRate"]);
                dyObj["FBaseTargetQty"] = Convert.ToDecimal(item["FBaseTargetQty"]);
                dyObj["FTargetAmount"] = Convert.ToDecimal(item["FTargetAmount"]);
                list.Add(dyObj);
                saveData.Add(dyObj);

            }
            // If no row had figures, a warning is shown and nothing is written.
            if (saveCount == 0)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("没有录入实际销售数量和实际销售金额，请录入！", "0044170030007560", SubSystemType.SCM), "", MessageBoxOptions.OK, null, Kingdee.BOS.Core.DynamicForm.MessageBoxType.Advise);
                return false;
            }
            var checkSaleDataHasReadyContext = new Dictionary<string, object>
                {
                    {"doc",saveData}
                };
            // The prepared documents go to a service check. When it returns false, the save stops
            // with an error saying the data was already generated, before any bill numbers are
            // taken.
            if (!RPMServiceHelper.CheckSaleDataHasReady(Context, checkSaleDataHasReadyContext))
            {
                View.ShowErrMessage(ResManager.LoadKDString("已经新增或统计生成过准备数据，不能重复生成！", "0044170030007561", SubSystemType.SCM), "", Kingdee.BOS.Core.DynamicForm.MessageBoxType.Notice);
                return false;
            }
            var createnumberContext = new Dictionary<string, object>();
            createnumberContext["CodeTime"] = 0;
            createnumberContext["UpdateMaxNum"] = 1;
            //生成单号
            List<BillNoInfo> billNoInfoList = BusinessDataServiceHelper.GetBillNo(Context, "NORTEDOR_LS_DataReady", list.ToArray(), createnumberContext, "");
            int i = 0;
            foreach (DynamicObject item in list)
            {
                // Numbers are assigned by position, so list order must match the returned numbers.
                item["FBillNo"] = billNoInfoList[i++].BillNo;
            }
            // All documents are saved in a single call once every one of them has its number.
            BusinessDataServiceHelper.Save(Context, list.ToArray());
            this.View.ShowMessage(ResManager.LoadKDString("采购数据准备保存成功！", "0044170030007562", SubSystemType.SCM), Kingdee.BOS.Core.DynamicForm.MessageBoxType.Notice);
            //清理概览
            foreach (DynamicObject item in doc)
            {
                // Only the skipped zero rows leave the grid. Saved rows stay visible until the
                // next change.
                datas.Remove(item);
            }
            View.UpdateView("FRPSaleData");
            return true;
        }
        /// <summary>
        /// 赋值表头和明细表信息
        /// </summary>
        private void SetDetailInfo()
        {
            var rpPolicyId = this.View.Model.GetValue("FRPPolicyID");
            var rpCycleId = this.View.Model.GetValue("FRPCycleID");
            // Without both policy and cycle, nothing happens, and the detail is not cleared here.
            if (rpPolicyId != null && rpCycleId != null)
            {
                long policyId = Convert.ToInt64(((DynamicObject)rpPolicyId)["Id"]);
                long cycleId = Convert.ToInt64(((DynamicObject)rpCycleId)["Id"]);
                // Loads every policy entry row for the policy and cycle, using parameters for both
                // ids.
                var sql = @"
                    SELECT FPurchaseTargetRate,FSaleQty,FSaleAmount,FBaseSaleQty,FPurchaseTargetQty,FPurchaseTargetAmount,FGROUPNUMBER,FMATERIALGROUPID,FMATERIALID,FASSISTPROPERTYID,
                    FBASEUNITID, FUNITID, FPURCHASEQTY, FBASEPURCHASEQTY, FPURCHASEAMOUNT,
                    FBASETARGETQTY, FTARGETQTY, FTARGETRATE, FTARGETAMOUNT 
                    FROM NORTEDOR_LS_RPPOLICYEntry T 
                    WHERE  T.FID = @FID AND T.FRPCYCLEID = @FRPCYCLEID";
                List<SqlParam> pars = new List<SqlParam> { new SqlParam("@FID", DbType.Int64, policyId), new SqlParam("@FRPCYCLEID", DbType.Int64, cycleId) };
                Entity entity = this.View.BillBusinessInfo.GetEntity("FRPSaleData");
                DynamicObjectCollection dyColl = this.View.Model.GetEntityDataObject(entity);
                // Existing rows are removed first, so the grid holds only this policy's rows.
                dyColl.Clear();
                using (var reader = DBServiceHelper.ExecuteReader(this.Context, sql, pars))
                    while (reader.Read())
                    {

                        DynamicObject dyObj = new DynamicObject(dyColl.DynamicCollectionItemPropertyType);
                        dyObj["FGroupNumber"] = Convert.ToInt32(reader["FGROUPNUMBER"]);
                        dyObj["FMaterialGroupID_Id"] = Convert.ToInt64(reader["FMATERIALGROUPID"]);
                        dyObj["FMaterialID_Id"] = Convert.ToInt64(reader["FMATERIALID"]);
                        dyObj["FBaseUnitID_Id"] = Convert.ToInt64(reader["FBASEUNITID"]);
                        dyObj["FUnitID_Id"] = Convert.ToInt64(reader["FUNITID"]);
                        dyObj["FAssistPropertyID_Id"] = Convert.ToInt64(reader["FASSISTPROPERTYID"]);
                        // The actual quantity, amount and base quantity start from the policy
                        // entry's sale figures.
                        dyObj["FActualQty"] = Convert.ToDecimal(reader["FSaleQty"]);
                        dyObj["FActualAmount"] = Convert.ToDecimal(reader["FSaleAmount"]);
                        dyObj["FBaseActualQty"] = Convert.ToDecimal(reader["FBaseSaleQty"]);
                        dyObj["FBasePurchaseQty"] = Convert.ToDecimal(reader["FBasePurchaseQty"]);
                        dyObj["FPurchaseAmount"] = Convert.ToDecimal(reader["FPurchaseAmount"]);
                        dyObj["FPurchaseQty"] = Convert.ToDecimal(reader["FPurchaseQty"]);
                        dyObj["FBaseTargetQty"] = Convert.ToDecimal(reader["FBASETARGETQTY"]);
                        dyObj["FTargetAmount"] = Convert.ToDecimal(reader["FTARGETAMOUNT"]);
                        dyColl.Add(dyObj);
                    }
                // Fills the referenced objects, such as material and unit, from the _Id values
                // just set, so the grid can display them.
                DBServiceHelper.LoadReferenceObject(this.Context, dyColl.ToArray<DynamicObject>(),
                                                    entity.DynamicObjectType, false);
                // Only the detail grid is refreshed.
                this.View.UpdateView("FRPSaleData");
            }
        }
    }
}
