/*
 * Shows rebate calculation results and books them into supplier rebate balances. OnInitialize
 * keeps the caller's condition dictionary. On data binding it is sent once to
 * RPMServiceHelper.CountReturnProfitData. Each returned row becomes a checked line in the FEntity
 * grid. The same rows are then added to balances under the default account: existing balances are
 * updated by SQL, and new ones are saved through the save service, all within one transaction.
 * Clearing the condition after the first run stops a later rebind from counting the same amounts
 * twice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.SCM.ServiceHelper;
using Kingdee.BOS.App.Data;
using System.Transactions;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    [Description("返利计算平台--4返利计算结果表单插件")]
    public class NORTEDOR_LS_RPMRPCountResult : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Null until OnInitialize finds a condition parameter, and set back to null once the
        /// calculation has run.
        /// </summary>
        Dictionary<string, object> condition;//计算参数

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            CountData();
        }

        private void CountData()
        {
            if (condition != null)
            {
                // The rows are fetched once and the same collection feeds both the grid and the
                // balances.
                DynamicObjectCollection doc = NORTEDOR.K3.RI.ServiceHelper.RPMServiceHelper.CountReturnProfitData(this.Context, condition);
                SetData(doc);
                // The grid is filled first, so it shows the results even when booking the balances
                // then fails.
                SetAccountBalanceData(doc);//生成或更新返利余额
                condition = null;//只计算一次，再次绑定数据时不重复计入余额
            }
        }

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // The explicit cast below requires the caller to pass a Dictionary<string, object>;
            // any other non-null type throws InvalidCastException.
            var conditionParameter = e.Paramter.GetCustomParameters()["condition"];
            if (conditionParameter != null)
            {
                condition = (Dictionary<string, object>)conditionParameter;
            }
        }


        /// <summary>
        /// 设置表格数据
        /// </summary>
        private void SetData(DynamicObjectCollection doc)
        {
            if (doc != null)
            {
                if (doc != null && doc.Count() >= 1)
                {
                    // Old grid rows are cleared, so the grid holds only this calculation's rows.
                    var entity = this.View.BillBusinessInfo.GetEntity("FEntity");
                    var data = this.View.Model.GetEntityDataObject(entity);
                    data.Clear();

                    foreach (var p in doc)
                    {
                        var newData = new DynamicObject(entity.DynamicObjectType);
                        // Every result row starts selected.
                        newData["FCheckBox"] = true;
                        // Base-data fields are filled with ids only. The referenced objects are
                        // loaded for all rows together after the loop.
                        newData["FSettleOrgId_Id"] = Convert.ToInt64(p["FSETTLEORGID"]);
                        newData["FRPPolicyID_Id"] = Convert.ToInt64(p["FRPPOLICYID"]);
                        newData["FGroupNumber"] = Convert.ToInt32(p["FGROUPNUMBER"]);
                        newData["FRPCycleID_Id"] = Convert.ToInt64(p["FRPCYCLEID"]);
                        newData["FSUPPLIERID_Id"] = Convert.ToInt64(p["FSUPPLIERID"]);
                        newData["FRPAmount"] = Convert.ToDecimal(p["FRPAMOUNT"]);
                        newData["FMaterialID_Id"] = Convert.ToInt64(p["FMATERIALID"]);
                        newData["FAssistPropertyID_Id"] = Convert.ToInt64(p["FASSISTPROPERTYID"]);
                        newData["FBaseUnitID_Id"] = Convert.ToInt64(p["FBASEUNITID"]);
                        newData["FUnitID_Id"] = Convert.ToInt64(p["FUNITID"]);
                        newData["FPresentQty"] = Convert.ToDecimal(p["FENTRYPRESENTQTY"]);
                        newData["FBasePresentQty"] = Convert.ToDecimal(p["FBASEPRESENTQTY"]);
                        newData["FCurrencyID_Id"] = Convert.ToInt64(p["FCURRENCYID"]);
                        data.Add(newData);
                       
                    }
                    // Loading the references lets the new rows show their base-data values. The
                    // view then refreshes only the FEntity grid.
                    DBServiceHelper.LoadReferenceObject(this.Context, data.ToArray(), entity.DynamicObjectType, false);
                    this.View.UpdateView("FEntity");
                }
            }
        }

        /// <summary>
        /// 设置账户余额数据
        /// </summary>
        /// <param name="doc"></param>
        private void SetAccountBalanceData(DynamicObjectCollection doc)
        {
            if (doc != null)
            {
                if (doc != null && doc.Count() >= 1)
                {
                    IMetaDataService metaDataService = Kingdee.BOS.Contracts.ServiceFactory.GetMetaDataService(this.Context);
                    ISaveService saveService = Kingdee.BOS.Contracts.ServiceFactory.GetSaveService(this.Context);
                    IViewService viewService = Kingdee.BOS.Contracts.ServiceFactory.GetViewService(this.Context);

                    FormMetadata metaValue = metaDataService.Load(this.Context, "NORTEDOR_LS_AccountBalance", true) as FormMetadata;
                    DynamicObjectType dataEntityType = metaValue.BusinessInfo.GetDynamicObjectType();
                    DateTime dtNow = Kingdee.BOS.Contracts.ServiceFactory.GetTimeService(this.Context).GetSystemDateTime(this.Context);

                    // Every balance booked here uses the single account id this query returns: the
                    // T_RPM_ACCOUNT row flagged FISDEFAULT = '1'.
                    string defaultAccountIDSQL = "SELECT FID FROM T_RPM_ACCOUNT T WHERE T.FISDEFAULT = '1'";
                    List<DynamicObject> itemList = new List<DynamicObject>();
                    long defaultAccountID = DBUtils.ExecuteScalar<long>(this.Context, defaultAccountIDSQL, 0L);
                    //更新已有余额与新建余额在同一事务中，保存失败时一并回滚
                    using (KDTransactionScope transactionScope = new KDTransactionScope(TransactionScopeOption.RequiresNew))
                    {
                        // Each row is booked by settlement organization, supplier and currency,
                        // adding its FRPAmount.
                        foreach (var p in doc)
                        {
                            long rpOrgID = Convert.ToInt64(p["FSettleOrgId"]);
                            long supplyID = Convert.ToInt64(p["FSUPPLIERID"]);
                            long currencyID = Convert.ToInt64(p["FCurrencyID"]);
                            decimal rpAmount = Convert.ToDecimal(p["FRPAmount"]);
                            // Runs one COUNT query per row. A balance created earlier in this loop
                            // is not saved yet, so a second row for the same key goes to the merge
                            // branch rather than to the SQL update.
                            if (IsAccountBalanceExist(rpOrgID, defaultAccountID, supplyID, currencyID))
                            {
                                // Both SET expressions read the old FReceivableRebate, so the
                                // amount is added once in each. Receivable 100, received 30 and
                                // amount 25.555 give receivable 125.56 and balance 95.56, each
                                // rounded to 2 places.
                                string updateSql = String.Format("update NORTEDOR_T_LS_AccountBalance set FReceivableRebate = round(FReceivableRebate+@Amount,2),FBalanceAmount = round(((FReceivableRebate+@Amount)-FReceivedRebate),2),FUPDATETIME='{4}' where FOrgId = {0} and FCURRENCYID = {1} and FAccountID = {2} and FSupplyID = {3}", rpOrgID,currencyID, defaultAccountID,supplyID, dtNow);
                                SqlParam param = new SqlParam("@Amount",KDDbType.Decimal,rpAmount);
                               DBUtils.Execute(this.Context, updateSql, param);
                            }
                            else
                            {
                                //同组织、供应商、币别本次新建的余额合并为一条
                                DynamicObject same = itemList.FirstOrDefault(x => Convert.ToInt64(x["OrgId_Id"]) == rpOrgID && Convert.ToInt64(x["FSupplyID_Id"]) == supplyID && Convert.ToInt64(x["CurrencyID_Id"]) == currencyID);
                                // Rows of 40 and 60 for the same organization, supplier and
                                // currency become one new balance with 100 receivable and 100
                                // balance.
                                if (same != null)
                                {
                                    same["FReceivableRebate"] = Convert.ToDecimal(same["FReceivableRebate"]) + rpAmount;
                                    same["BalanceAmount"] = Convert.ToDecimal(same["BalanceAmount"]) + rpAmount;
                                    continue;
                                }
                                DynamicObject newData = (dataEntityType.CreateInstance() as DynamicObject);
                                newData["OrgId_Id"] = rpOrgID;
                                // A new balance uses the default account and has nothing received
                                // yet, so its balance equals its receivable. It is created in
                                // status A as a non-initial record.
                                newData["AccountID_Id"] = defaultAccountID;
                                newData["FSupplyID_Id"] = supplyID;
                                newData["FReceivableRebate"] = rpAmount;
                                newData["CurrencyID_Id"] = currencyID;
                                newData["BalanceAmount"] = rpAmount;
                                newData["FReceivedRebate"] = 0;
                                newData["DocumentStatus"] = "A";
                                newData["IsInit"] = false;
                                newData["UpdateTime"] = dtNow;
                                newData["CreatorId_Id"] = Context.UserId;
                                newData["CreateDate"] = dtNow;

                                itemList.Add(newData);
                            }
                        }
                        // New balances are saved together in one call, after every row has been
                        // processed.
                        if (itemList.Count > 0)
                        {
                            try
                            {   
                                var oper = saveService.Save(this.Context, metaValue.BusinessInfo, itemList.ToArray());
                                // On a failed save the method returns before Complete. Disposing
                                // the scope then rolls back the SQL updates to existing balances
                                // as well, and the user is told nothing was booked.
                                if (!oper.IsSuccess)
                                {
                                    this.View.ShowErrMessage("返利余额保存失败，本次计算未计入返利余额！");
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                throw;
                            }
                        }
                        // Commits only after every update and the save have succeeded. An
                        // exception from the save also leaves the scope uncompleted, so the
                        // updates are rolled back.
                        transactionScope.Complete();
                    }                 
                }
            }
        }

        /// <summary>
        /// True when at least one balance row matches the organization, account, currency and
        /// supplier. It is called once per result row, so n rows cost n count queries.
        /// </summary>
        private bool IsAccountBalanceExist(long orgID, long accountID, long supplyID,long currencyID)
        {
            string existBillSQL = string.Format("select COUNT(1) from NORTEDOR_T_LS_AccountBalance where FOrgId = {0} and FAccountID = {1} and FCURRENCYID = {2} and FSupplyID = {3}", orgID, accountID, currencyID, supplyID);
            int existBillCount = DBUtils.ExecuteScalar<int>(this.Context, existBillSQL, 0);
            if (existBillCount > 0)
            {
                return true;
            }
            return false;
        }


    }
}
