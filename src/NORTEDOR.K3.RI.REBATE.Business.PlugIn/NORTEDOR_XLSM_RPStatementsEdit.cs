/*
 * Controls the editing form of a supplier rebate settlement bill. On bind it shows or hides the
 * cash-return and offset fields according to the return type, remembers the loaded type, and
 * derives the remaining and cumulative amounts from the entry rows. Field changes keep each row's
 * cash and offset amounts within the rebate amount and keep the two rates within 100; setting one
 * pair clears the other. The return type captured in AfterBindData is the baseline that
 * DataChanged and BeforeSave compare against, so binding must happen before edits or saving.
 * Copies reset executed quantities and amounts, policy lookups are filtered by finance org and
 * return type, and settling and write-off require status "C".
 */
using System;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.SqlBuilder;
using NORTEDOR.K3.RI.ServiceHelper;
using NORTEDOR.K3.RI.STORE.ServiceHelper;
using NORTEDOR.K3.RI.STORE.Contract;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    /// <summary>
    /// Bill plug-in whose overrides the platform calls as form events; the only state it keeps
    /// between calls is _returnType.
    /// </summary>
    [Description("供应商返利结算单表单插件")]
    public class NORTEDOR_XLSM_RPStatementsEdit : AbstractBillPlugIn
    {
        /// <summary>
        /// Return type read in AfterBindData. It is set only when that type is "1" to "4" and stays
        /// null otherwise. DataChanged and BeforeSave accept a type other than "4" only if it
        /// equals this value or FReturnTypeEx, and DataChanged puts this value back when it rejects
        /// a change.
        /// </summary>
        private string _returnType;

        /// <summary>
        /// 打开窗体前事件
        /// </summary>
        /// <param name="e"></param>
        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // Runs the retail feature check for PayableClaim with the opening context after the
            // base handler; the helper decides what happens when the feature is absent.
            RetailServiceHelper.CheckRetailFeature(e.Context, RetailFeatureType.PayableClaim);
        }

        /// <summary>
        /// 界面数据绑定完成后触发此事件。如果界面需要进行二次调整，可以覆盖此事件。
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);

            // 返还类型
            string returnType = Convert.ToString(this.View.Model.GetValue("FReturnType"));
            // Types "1" and "2" leave FReturnType editable and hide the four cash and offset
            // fields. Type "3" hides them too but locks FReturnType. Type "4" is the only type
            // that shows them. Any other value changes no control and leaves _returnType unset.
            if (returnType == "1")
            {
                this.View.GetControl("FReturnType").Enabled = true;
                this.View.GetControl("FReturnCash").Visible = false;
                this.View.GetControl("FReturnCashRate").Visible = false;
                this.View.GetControl("FPressAmount").Visible = false;
                this.View.GetControl("FPressRate").Visible = false;

                _returnType = returnType;
            }
            else if (returnType == "2")
            {
                this.View.GetControl("FReturnType").Enabled = true;
                this.View.GetControl("FReturnCash").Visible = false;
                this.View.GetControl("FReturnCashRate").Visible = false;
                this.View.GetControl("FPressAmount").Visible = false;
                this.View.GetControl("FPressRate").Visible = false;

                _returnType = returnType;
            }
            else if (returnType == "3")
            {
                this.View.GetControl("FReturnType").Enabled = false;
                this.View.GetControl("FReturnCash").Visible = false;
                this.View.GetControl("FReturnCashRate").Visible = false;
                this.View.GetControl("FPressAmount").Visible = false;
                this.View.GetControl("FPressRate").Visible = false;

                _returnType = returnType;
            }
            else if(returnType == "4")
            {
                this.View.GetControl("FReturnType").Enabled = true;
                this.View.GetControl("FReturnCash").Visible = true;
                this.View.GetControl("FReturnCashRate").Visible = true;
                this.View.GetControl("FPressAmount").Visible = true;
                this.View.GetControl("FPressRate").Visible = true;

                _returnType = returnType;
            }

            //刷新剩余金额
            Kingdee.BOS.Core.Metadata.EntityElement.Entity entity = this.View.BusinessInfo.GetEntity("FEntity");
            DynamicObjectCollection entryRows = this.View.Model.GetEntityDataObject(entity);
            // With no entry rows, FSYAmount and FLJAmount keep their loaded values.
            if (entryRows != null && entryRows.Count > 0)
            {
                // Both totals are summed over every entry row, and a null cell converts to 0.
                decimal TotalAmount = entryRows.Sum(p => Convert.ToDecimal(p["RPAmount"]));
                decimal ConAmount = entryRows.Sum(p => Convert.ToDecimal(p["ConAmount"]));

                // FSYAmount gets the absolute ConAmount total, and FLJAmount gets the RPAmount
                // total minus that absolute value. For example, RPAmount 1000 with ConAmount 300
                // or with ConAmount -300 both give FSYAmount 300 and FLJAmount 700.
                if (ConAmount >= 0)
                {
                    this.View.Model.SetValue("FSYAmount", ConAmount);
                    this.View.Model.SetValue("FLJAmount", TotalAmount - ConAmount);
                }
                else
                {
                    this.View.Model.SetValue("FSYAmount", -ConAmount);
                    this.View.Model.SetValue("FLJAmount", TotalAmount + ConAmount);
                }
            }

            // FAccountID stays read-only whatever the return type; SetDefaultAccount fills it when
            // the return type changes.
            this.View.GetControl("FAccountID").Enabled = false;

        }
        
        /// <summary>
        /// 复制时触发此事件。
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCopyData(CopyDataEventArgs e)
        {
            base.AfterCopyData(e);
            // 单据来源
            this.View.Model.SetValue("FBillSource", "2");

            Kingdee.BOS.Core.Metadata.EntityElement.Entity entity = this.View.BusinessInfo.GetEntity("FEntity");
            DynamicObjectCollection entryRows = this.View.Model.GetEntityDataObject(entity);
            int index = 0; //行号
            foreach (DynamicObject row in entryRows) //遍历所有已选择的单据行
            {
                // Executed and cumulative quantities and amounts are zeroed so the copy starts
                // with nothing consumed; RPQty, RPAmount and the rest of the row are kept.
                row["ConQty"] = 0m;
                row["BaseConQty"] = 0m;
                row["TotalQty"] = 0m;
                row["BaseTotalQty"] = 0m;
                row["LocalConAmount"] = 0m;
                row["ConAmount"] = 0m;
                row["LocalTotalRPAmount"] = 0m;
                row["TotalRPAmount"] = 0m;

                // Rows are written directly on the DynamicObject, so the field update services for
                // FRPQty and FRPAmount are invoked per row to rerun what depends on them. index
                // must match the row's position in entryRows.
                this.View.InvokeFieldUpdateService("FRPQty", index);
                this.View.InvokeFieldUpdateService("FRPAmount", index);

                index = index + 1;
            }

            // Refreshes the entry grid once, after all rows have been reset.
            this.View.UpdateView("FEntity");
        }

        /// <summary>
        /// 复制行后触发此事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCopyRow(AfterCopyRowEventArgs e)
        {
            base.AfterCopyRow(e);

            // Applies the same reset as AfterCopyData to the new row only, through Model.SetValue
            // with its index, and leaves the source row untouched.
            int i = e.NewRow;
            this.View.Model.SetValue("FConQty", 0m, i);
            this.View.Model.SetValue("FBaseConQty", 0m, i);
            this.View.Model.SetValue("FTotalQty", 0m, i);
            this.View.Model.SetValue("FBaseTotalQty", 0m, i);
            this.View.Model.SetValue("FLocalConAmount", 0m, i);
            this.View.Model.SetValue("FConAmount", 0m, i);
            this.View.Model.SetValue("FLocalTotalRPAmount", 0m, i);
            this.View.Model.SetValue("FTotalRPAmount", 0m, i);

            this.View.InvokeFieldUpdateService("FRPQty", i);
            this.View.InvokeFieldUpdateService("FRPAmount", i);
        }

        /// <summary>
        /// 操作执行前，该方法在操作执行计划任务之前触发。通过覆盖该方法来进行扩展控制。
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            // Operation codes are compared upper-cased. Only YFHX is handled; any other operation
            // passes through unchanged.
            switch (e.Operation.FormOperation.Operation.ToUpper())
            {
                case "YFHX":
                    {
                        string docStatus = Convert.ToString(this.View.Model.GetValue("FDocumentStatus"));
                        // Write-off opens AP_PaySpecial as a floating form owned by this page only
                        // when FDocumentStatus is "C". Otherwise a message says the bill is not
                        // audited. A null status converts to an empty string and takes the message
                        // branch.
                        if (docStatus.ToUpper().Equals("C"))
                        {
                            BillShowParameter showParameter = new BillShowParameter();
                            showParameter.FormId = "AP_PaySpecial";
                            showParameter.ParentPageId = this.View.PageId;
                            showParameter.OpenStyle.ShowType = ShowType.Floating;
                            this.View.ShowForm(showParameter);
                        }
                        else
                        {
                            this.View.ShowMessage("单据未审核，不能核销！");
                        }
                        break;
                    }
            }
        }


        /// <summary>
        /// 新建单据，界面数据初始化完成后触发此事件。如果界面需要进行二次调整，可以覆盖此事件。
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);

            // A new bill gets an exchange rate from whatever finance org and settlement currency
            // its new data already holds.
            this.SetExchangeRate();

        }

        /// <summary>
        /// 单据工具栏菜单项单击事件
        /// </summary>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            string itemKey = e.BarItemKey;
            switch (itemKey)
            {
                case "tbButton":
                    {
                        var docStatus = (string)this.View.Model.GetValue("FDocumentStatus");
                        // tbButton is cancelled with an error unless FDocumentStatus is exactly
                        // "C". The comparison is case-sensitive, and a null status also cancels.
                        if (!"C".Equals(docStatus))
                        {
                            e.Cancel = true;
                            this.View.ShowErrMessage(ResManager.LoadKDString("未审核的返利结算单，不允许结算！", "0044170030008073", SubSystemType.SCM));
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// 单据F7选单前事件（仅在点击F7时触发）
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // Limits the policy lookup list to the bill's finance org and current return type.
            // With no finance org the company id is 0, and single quotes in the return type are
            // doubled inside the SQL literal. The clause is appended with And to any existing
            // filter; for example, "A" becomes "A And FCOMPANYORGUNITID = 5 AND FRETURNTYPE =
            // '2'".
            if (e.FieldKey.ToUpperInvariant() == "FRPPOLICYID")
            {
                string returnType = Convert.ToString(this.View.Model.GetValue("FReturnType"));
                var obj = this.View.Model.GetValue("FFinanceOrgId");
                long companyId = (obj == null) ? 0 : Convert.ToInt64(((DynamicObject)obj)["Id"]);
                string strWhere = $" FCOMPANYORGUNITID = {companyId} AND FRETURNTYPE = '{returnType.Replace("'", "''")}'";
                e.ListFilterParameter.Filter += string.IsNullOrEmpty(e.ListFilterParameter.Filter) ? strWhere : $" And {strWhere}";
            }
        }

        /// <summary>
        /// 编码改变时触发该事件，允许修改最终过滤条件。
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            // Adds the same policy filter as BeforeF7Select when a policy is entered by number, so
            // typed and picked policies obey the same limits.
            switch (e.BaseDataFieldKey.ToUpperInvariant())
            {
                case "FRPPOLICYID":
                    {
                        string returnType = Convert.ToString(this.View.Model.GetValue("FReturnType"));
                        var obj = this.View.Model.GetValue("FFinanceOrgId");
                        long companyId = (obj == null) ? 0 : Convert.ToInt64(((DynamicObject)obj)["Id"]);
                        string strWhere = $" FCOMPANYORGUNITID = {companyId} AND FRETURNTYPE = '{returnType.Replace("'", "''")}'";
                        e.Filter += string.IsNullOrEmpty(e.Filter) ? strWhere : $" AND {strWhere}";
                        break;
                    }
            }
        }

        /// <summary>
        /// 表单值改变事件
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // Two switches run in turn: the first enforces the return-type, amount and rate rules,
            // and the second refreshes the exchange rate or default account. A rejected return
            // type returns early and skips the second.
            string fieldKey = e.Field.Key.ToUpperInvariant();

            switch (fieldKey)
            {
                case "FRETURNTYPE":
                    {
                        // 返还类型
                        string returnType = Convert.ToString(this.View.Model.GetValue("FReturnType"));

                        if(returnType == "4")
                        {
                            this.View.GetControl("FReturnCash").Visible = true;
                            this.View.GetControl("FReturnCashRate").Visible = true;
                            this.View.GetControl("FPressAmount").Visible = true;
                            this.View.GetControl("FPressRate").Visible = true;
                        }
                        else
                        {
                            //判断选择的数据合法性
                            string returnTypeEx = Convert.ToString(this.View.Model.GetValue("FReturnTypeEx"));
                            // A type other than "4" is rejected unless it equals the bound type or
                            // FReturnTypeEx, and the bound value is then restored on row 0. For
                            // example, with bound "1" and FReturnTypeEx "2", the types "1", "2"
                            // and "4" are accepted but "3" is not.
                            if (this._returnType != returnType && returnTypeEx != returnType)
                            {
                                this.View.ShowErrMessage("返还形式只能选择“返现金和抵货款合并”！");
                                this.View.Model.SetValue("FReturnType", _returnType, 0);
                                this.View.UpdateView("FReturnType");
                                return;
                            }

                            // An accepted type other than "4" zeroes the cash and offset amounts
                            // and rates, refreshes them, and then hides them.
                            this.View.Model.SetValue("FReturnCash", 0);
                            this.View.Model.SetValue("FReturnCashRate", 0);
                            this.View.Model.SetValue("FPressAmount", 0);
                            this.View.Model.SetValue("FPressRate", 0);

                            this.View.UpdateView("FReturnCash");
                            this.View.UpdateView("FReturnCashRate");
                            this.View.UpdateView("FPressAmount");
                            this.View.UpdateView("FPressRate");

                            this.View.GetControl("FReturnCash").Visible = false;
                            this.View.GetControl("FReturnCashRate").Visible = false;
                            this.View.GetControl("FPressAmount").Visible = false;
                            this.View.GetControl("FPressRate").Visible = false;
                        }
                        break;
                    }
                case "FRETURNCASH":
                    {
                        // Only a positive cash amount is acted on. If cash plus offset exceeds the
                        // row's FRPAmount, cash is cut to the remainder; otherwise offset becomes
                        // the remainder. For example, with FRPAmount 1000 and offset 200, cash 900
                        // is cut to 800, and cash 600 sets offset to 400. Both rates are then
                        // zeroed, keeping amounts and rates exclusive.
                        decimal returnCash = Convert.ToDecimal(this.View.Model.GetValue("FReturnCash", e.Row));
                        if (returnCash > 0)
                        {
                            decimal PressAmount = Convert.ToDecimal(this.View.Model.GetValue("FPressAmount", e.Row));
                            decimal TotalRPAmount = Convert.ToDecimal(this.View.Model.GetValue("FRPAmount", e.Row));

                            if(returnCash + PressAmount > TotalRPAmount)
                            {
                                this.View.ShowErrMessage("明细信息第" + (e.Row + 1) + "行,返现金金额加抵货款金额不能大于返利金额！");
                                this.View.Model.SetValue("FReturnCash", TotalRPAmount - PressAmount, e.Row);
                                this.View.UpdateView("FReturnCash", e.Row);
                            }
                            else
                            {
                                this.View.Model.SetValue("FPressAmount", TotalRPAmount - returnCash, e.Row);
                                this.View.UpdateView("FPressAmount", e.Row);
                            }

                            this.View.Model.SetValue("FPressRate", 0, e.Row);
                            this.View.Model.SetValue("FReturnCashRate", 0, e.Row);
                            this.View.UpdateView("FPressRate", e.Row);
                            this.View.UpdateView("FReturnCashRate", e.Row);
                        }
                        break;
                    }
                case "FRETURNCASHRATE":
                    {
                        // Rates follow the same pattern with 100 as the total. For example, a cash
                        // rate of 70 with an offset rate of 40 is cut to 60, and 70 with an offset
                        // rate of 20 sets the offset rate to 30. A positive rate then zeroes both
                        // amounts.
                        decimal returnCashRate = Convert.ToDecimal(this.View.Model.GetValue("FReturnCashRate", e.Row));
                        if (returnCashRate > 0)
                        {
                            decimal PressRate = Convert.ToDecimal(this.View.Model.GetValue("FPressRate", e.Row));

                            if (returnCashRate + PressRate > 100)
                            {
                                this.View.ShowErrMessage("返现金率和抵货款率不能大于100");
                                this.View.Model.SetValue("FReturnCashRate", 100 - PressRate, e.Row);
                                this.View.UpdateView("FReturnCashRate", e.Row);
                            }
                            else
                            {
                                this.View.Model.SetValue("FPressRate", 100 - returnCashRate, e.Row);
                                this.View.UpdateView("FPressRate", e.Row);
                            }

                            this.View.Model.SetValue("FPressAmount", 0, e.Row);
                            this.View.Model.SetValue("FReturnCash", 0, e.Row);
                            this.View.UpdateView("FPressAmount", e.Row);
                            this.View.UpdateView("FReturnCash", e.Row);
                        }
                        break;
                    }
                case "FPRESSAMOUNT":
                    {
                        // Mirrors the FRETURNCASH case with the roles swapped: an overflow cuts
                        // the offset amount, otherwise cash takes the rest of FRPAmount. Both
                        // rates are then zeroed.
                        decimal PressAmount = Convert.ToDecimal(this.View.Model.GetValue("FPressAmount", e.Row));
                        if (PressAmount > 0)
                        {
                            decimal returnCash = Convert.ToDecimal(this.View.Model.GetValue("FReturnCash", e.Row));
                            decimal TotalRPAmount = Convert.ToDecimal(this.View.Model.GetValue("FRPAmount", e.Row));

                            if (returnCash + PressAmount > TotalRPAmount)
                            {
                                this.View.ShowErrMessage("明细信息第" + (e.Row + 1) + "行,返现金金额加抵货款金额不能大于返利金额！");
                                this.View.Model.SetValue("FPressAmount", TotalRPAmount - returnCash, e.Row);
                                this.View.UpdateView("FPressAmount", e.Row);
                            }
                            else
                            {
                                this.View.Model.SetValue("FReturnCash", TotalRPAmount - PressAmount, e.Row);
                                this.View.UpdateView("FReturnCash", e.Row);
                            }

                            this.View.Model.SetValue("FPressRate", 0, e.Row);
                            this.View.Model.SetValue("FReturnCashRate", 0, e.Row);
                            this.View.UpdateView("FPressRate", e.Row);
                            this.View.UpdateView("FReturnCashRate", e.Row);
                        }
                        break;
                    }
                case "FPRESSRATE":
                    {
                        // Mirrors the FRETURNCASHRATE case: an overflow cuts the offset rate to
                        // 100 minus the cash rate, otherwise the cash rate takes the rest. Both
                        // amounts are then zeroed.
                        decimal PressRate = Convert.ToDecimal(this.View.Model.GetValue("FPressRate", e.Row));
                        if (PressRate > 0)
                        {
                            decimal returnCashRate = Convert.ToDecimal(this.View.Model.GetValue("FReturnCashRate", e.Row));

                            if (returnCashRate + PressRate > 100)
                            {
                                this.View.ShowErrMessage("返现金率和抵货款率不能大于100");
                                this.View.Model.SetValue("FPRESSRATE", 100 - returnCashRate, e.Row);
                                this.View.UpdateView("FPRESSRATE", e.Row);
                            }
                            else
                            {
                                this.View.Model.SetValue("FReturnCashRate", 100 - PressRate, e.Row);
                                this.View.UpdateView("FReturnCashRate", e.Row);
                            }

                            this.View.Model.SetValue("FPressAmount", 0, e.Row);
                            this.View.Model.SetValue("FReturnCash", 0, e.Row);
                            this.View.UpdateView("FPressAmount", e.Row);
                            this.View.UpdateView("FReturnCash", e.Row);
                        }
                        break;
                    }
            }

            switch (fieldKey)
            {
                // A change of finance org or settlement currency recomputes FExchangeRate.
                case "FFINANCEORGID":
                case "FSETTLECURRID":
                    {
                        this.SetExchangeRate();
                        break;
                    }
                // After an accepted return type change, the default account is written again to
                // FAccountID.
                case "FRETURNTYPE":
                    {
                        this.SetDefaultAccount();
                        break;
                    }
            }
        }

        /// <summary>
        /// 保存前事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            base.BeforeSave(e);

            // 返还类型
            string returnType = Convert.ToString(this.View.Model.GetValue("FReturnType"));

            // 扩展返还类型
            string returnTypeEx = Convert.ToString(this.View.Model.GetValue("FReturnTypeEx"));
            // Saving repeats the DataChanged rule as a hard stop. Type "4" always passes, other
            // types must match the bound type or FReturnTypeEx, and otherwise the save is
            // cancelled with the same message.
            if (returnType != _returnType && returnType != "4" && returnType != returnTypeEx)
            {
                this.View.ShowErrMessage("返还形式只能选择“返现金和抵货款合并”！");
                e.Cancel = true;
            }
        }

        /// <summary>
        /// 初始化插件
        /// </summary>
        /// <param name="e"></param>
        public override void OnLoad(EventArgs e)
        {
            // OnLoad and OnShowConvertOpForm only forward to their base handlers.
            base.OnLoad(e);
        }

        /// <summary>
        /// 监听单据下推事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnShowConvertOpForm(ShowConvertOpFormEventArgs e)
        {
            base.OnShowConvertOpForm(e);
        }

        /// <summary>
        /// 设置默认账号
        /// </summary>
        private void SetDefaultAccount()
        {
            // Loads the RPM_Account form metadata to get its entity type, then loads every account
            // whose FISDEFAULT is '1'. The first record returned goes to FAccountID; if none is
            // found, the field keeps its value.
            var accountMetadata = MetaDataServiceHelper.Load(this.Context, "RPM_Account", true) as FormMetadata;
            var accountType = accountMetadata.BusinessInfo.GetDynamicObjectType();

            var filter = new QueryBuilderParemeter
            {
                FormId = "RPM_Account",
                FilterClauseWihtKey = $"FISDEFAULT = '1'"
            };

            var accounts = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.Load(this.Context, accountType, filter);
            if(accounts != null && accounts.Count() > 0)
            {
                this.View.Model.SetValue("FAccountID", accounts[0]);
            }
        }

        /// <summary>
        /// Sets FExchangeRate from the helper using the finance org and settlement currency ids.
        /// Nothing happens without a finance org, and a missing currency is passed as id 0.
        /// </summary>
        private void SetExchangeRate()
        {
            var financeOrg = this.View.Model.GetValue("FFinanceOrgId");
            var payCurr = this.View.Model.GetValue("FSettleCurrId");
            if (financeOrg != null)
            {
                long payCurrId = (payCurr == null) ? 0 : Convert.ToInt64(((DynamicObject)payCurr)["Id"]);
                this.View.Model.SetValue("FExchangeRate", RPMServiceHelper.GetExchangeRate(this.Context, Convert.ToInt64(((DynamicObject)financeOrg)["Id"]), payCurrId));
            }
        }
    }
}
