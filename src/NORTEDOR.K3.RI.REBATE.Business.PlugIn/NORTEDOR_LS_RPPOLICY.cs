/*
 * Adapts a rebate policy bill form to its chosen rebate mode and keeps the item rows of one group
 * consistent with each other. When data is bound, or when the mode field changes, the mode record
 * does three things: its way entries decide which controls are visible, its object settings enable
 * or disable the supplier and customer fields, and its linked rebate way supplies the cycle type
 * that filters every cycle lookup. When a quantity, amount, target or rebate field is edited, its
 * paired field is cleared and the value is copied to other rows that share the group number and
 * statistics cycle. Before Submit, two checks run in order: present rows need a positive present
 * quantity, and rows of one group and cycle must agree on their compared columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.ImportExport;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using NORTEDOR.K3.RI.STORE.Contract;
using NORTEDOR.K3.RI.STORE.ServiceHelper;
using Kingdee.BOS.Core;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Log;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    /// <summary>
    /// 返利政策表单插件
    /// </summary>
    [Description("返利政策表单插件")]
    public class NORTEDOR_LS_RPPOLICY : AbstractBillPlugIn
    {
        /// <summary>
        /// Entry toolbar item keys. After an insert or copy click, the whole item grid is redrawn.
        /// </summary>
        private const string tbAddMaterialEntry = "tbAddMaterialEntry";
        private const string tbCopyEntry = "tbCopyEntry";
        private const string tbInsertEntry = "tbInsertEntry";
        /// <summary>
        /// Present type code 1 marks a present row. ValidatePresentTypeInRPPolicyEntry requires a
        /// positive present quantity on such a row.
        /// </summary>
        private const int Enum_Present = 1;
        private const int Enum_PresentType = 2;
        /// <summary>
        /// Keys with the F prefix are view field keys passed to GetValue and SetValue. The
        /// unprefixed keys further down are property names read directly from row data objects, for
        /// example "GroupNumber" on an item row.
        /// </summary>
        private const string FRPModeID = "FRPModeID";
        private const string FMaterialID = "FMaterialID";
        private const string FMaterialGroupID = "FMaterialGroupID";
        private const string FMaterialModel = "FMaterialModel";
        private const string FAssistPropertyID = "FAssistPropertyID";
        private const string FMaterialName = "FMaterialName";
        private const string FPurchaseQty = "FPurchaseQty";
        private const string FPurchaseAmount = "FPurchaseAmount";
        private const string FTargetAmount = "FTargetAmount";
        private const string FTargetQty = "FTargetQty";
        private const string FEntryPresentQty = "FEntryPresentQty";
        private const string FPresentCycleNum = "FPresentCycleNum";
        private const string FPresentType = "FPresentType";
        private const string FRPType = "FRPType";
        private const string FRPRate = "FRPRate";
        private const string FRPAmount = "FRPAmount";
        private const string FGroupNumber = "FGroupNumber";
        private const string FTargetRate = "FTargetRate";
        private const string FUnitID = "FUnitID";
        private const string FCurrencyID = "FCurrencyID";
        private const string FRemark = "FRemark";
        private const string FRPCycleType = "FRPCycleType";
        /// <summary>
        /// Property names on the rebate mode record. The way entries drive control visibility, the
        /// mode objects drive field enabling, and RpWayId points to the rebate way that holds the
        /// cycle type.
        /// </summary>
        private const string RPModel_RPWayEntry = "RPModeEntry";
        private const string RPModel_IsChecked = "IsChecked";
        private const string RPModel_RpWayId = "RpWayId";
        private const string FRPPolicySaleOrg = "FRPPolicySaleOrg";
        private const string RPModel_PropertyKey = "Property";
        private const string RPModel_RPModeObj = "RPModeObj";
        private const string RPModel_RpObjType = "RpObjType";
        private const string RPModel_IsShow = "IsShow";
        private const string FRPCycleID = "FRPCycleID";
        private const string EEntryPresentQty = "EntryPresentQty";
        private const string EGroupNumber = "GroupNumber";
        private const string RPWAY_RPCircleType = "RPCircleType";
        private const string EPresentCycleNum = "PresentCycleNum";
        private const string EPresentType = "PresentType";
        private const string EPurchaseAmount = "PurchaseAmount";
        private const string EPurchaseQty = "PurchaseQty";
        private const string ERPAmount = "RPAmount";
        private const string ERPRate = "RPRate";
        private const string ERPType = "RPType";
        private const string ERPCycleID = "RPCycleID";
        private const string ETargetAmount = "TargetAmount";
        private const string ETargetQty = "TargetQty";
        private const string ETargetRate = "TargetRate";
        private const string FRPPolicyItemEntity = "FRPPolicyItemEntity";

        /// <summary>
        /// {0} is filled with the one-based row number of the first present row that fails the
        /// check.
        /// </summary>
        private static string
            Msg_PresentType_Present = ResManager.LoadKDString("第{0}行物料范围的“赠品数量”必须大于0！", "0044170030007547",
                SubSystemType.SCM);

        /// <summary>
        /// {0} is filled with the group number of the row whose values differ from an earlier row
        /// with the same key.
        /// </summary>
        private static string
            Msg_PurchaseQtyAndAmountInGroup_Is_Same =
                ResManager.LoadKDString("同一组号（{0}）的非赠品行的购买数量、购买金额、指标数量或指标金额必须相同！", "0044170030007548",
                    SubSystemType.SCM);
        /// <summary>
        /// Cleared whenever an entry toolbar item is clicked and set back to true after each new
        /// item row. While it is true, a new row also copies the statistics cycle from the row
        /// above the selected one.
        /// </summary>
        private bool isBatchCreateNewEntry = true;

        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // Checks the retail policy feature switch for the context before the form opens.
            RetailServiceHelper.CheckRetailFeature(e.Context, RetailFeatureType.总部零售政策功能开关);
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Runs after binding, so the columns and enabled fields reflect the mode already
            // stored on the loaded bill.
            this.InitRPPolicyAfterBindData();
        }

        public override void AfterCopyData(CopyDataEventArgs e)
        {
            base.AfterCopyData(e);
            // A copied bill starts with an empty name and content. UpdateView pushes the cleared
            // values to the screen.
            this.View.Model.SetValue("FName", null);
            this.View.Model.SetValue("FContent", null);
            this.View.UpdateView("FName");
            this.View.UpdateView("FContent");
        }

        public override void AfterCreateNewData(EventArgs e)
        {
            // When the form is opened to change an original bill, the base new-data handling is
            // skipped.
            if (!this.View.OpenParameter.CreateFrom.Equals(CreateFrom.ChangeOrigBill))
            {
                base.AfterCreateNewData(e);
            }
        }

        public override void AfterCreateNewEntryRow(CreateNewEntryEventArgs e)
        {
            //新行赋默认值
            if (e.Entity.Key == FRPPolicyItemEntity)
            {
                // Index of the selected row. SetNewEntryRowDefaultValue takes its defaults from
                // the row just before it.
                int rowIndex = this.View.Model.GetEntryCurrentRowIndex(FRPPolicyItemEntity);
                this.SetNewEntryRowDefaultValue(rowIndex, e.Row);
                this.isBatchCreateNewEntry = true;
            }

            //新建一行组织
            if (e.Entity.Key == FRPPolicySaleOrg)
            {
                // Each new sale organization row goes through the default-organization rule.
                this.SetOrgDefaultValueForNew();
            }
        }

        public override void AfterEntryBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterEntryBarItemClick(e);
            if (e.BarItemKey == tbInsertEntry || e.BarItemKey == tbCopyEntry)
            {
                // Redraws the grid after an insert or copy, so values written into the new rows by
                // the event handlers become visible.
                this.View.UpdateView(FRPPolicyItemEntity);
            }
        }

        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            switch (e.Operation.FormOperation.Operation.ToUpperInvariant())
            {
                case "SUBMIT":
                    // Submit is cancelled when either entry check fails. Every other operation
                    // passes through untouched.
                    e.Cancel = !this.ValidateRPPolicyEntry(e);
                    break;
                default:
                    break;
            }

            base.BeforeDoOperation(e);
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            switch (e.FieldKey.ToUpperInvariant())
            {
                case "FRPCYCLEID":
                    // Limits the cycle lookup list to cycles whose type equals the header cycle
                    // type. Single quotes are doubled so the value stays inside the SQL string
                    // literal; an empty type yields FRPCIRCLETYPE = ''.
                    string selectedRpCycleType = Convert.ToString(this.View.Model.GetValue(FRPCycleType));
                    var filter = string.Format(" FRPCIRCLETYPE = '{0}'", selectedRpCycleType.Replace("'", "''"));
                    var regularFilter = e.ListFilterParameter;
                    // If a filter already exists, the condition is joined to it with And;
                    // otherwise it becomes the whole filter.
                    regularFilter.Filter += string.IsNullOrEmpty(e.ListFilterParameter.Filter) ? filter : " And " + filter;
                    break;
                default:
                    break;
            }
        }

        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            switch (e.BaseDataFieldKey.ToUpperInvariant())
            {
                case "FRPCYCLEID":
                    String rpCycleType = Convert.ToString(this.View.Model.GetValue(FRPCycleType));
                    // When a cycle is entered by number before any cycle type is known, the type
                    // is first derived from the mode, so the filter below compares against a real
                    // value.
                    if (rpCycleType == "")
                    {
                        var rpMode = this.View.Model.GetValue(FRPModeID) as DynamicObject;
                        if (rpMode != null)
                        {
                            SetRPCycleTypeByRPMode(rpMode);
                            rpCycleType = Convert.ToString(this.View.Model.GetValue(FRPCycleType));
                        }
                    }
                    // Uses the same condition as the lookup filter, so typed numbers and picked
                    // rows are limited to the same cycles.
                    string filter = string.Format(" FRPCIRCLETYPE = '{0}'", rpCycleType.Replace("'", "''"));
                    e.Filter += string.IsNullOrEmpty(e.Filter) ? filter : " AND " + filter;
                    break;
                default:
                    break;
            }
        }

        public override void BeforeUpdateValue(BeforeUpdateValueEventArgs e)
        {
            base.BeforeUpdateValue(e);

            if (e.Key.Equals(FRPModeID))
            {
                object oldValue = this.View.Model.GetValue(FRPModeID);
                // Confirmation is asked only when a mode is already set. Choosing the first mode
                // resets the columns at once.
                if (oldValue != null)
                {
                    var tips = ResManager.LoadKDString("切换返利模式将清除现有返利信息内容，并根据新的返利模式重置返利信息的显示内容。", "0044170030007549", SubSystemType.SCM);
                    var caption = ResManager.LoadKDString("切换返利模式将清除并重置返利信息，是否继续？", "0044170030007550", SubSystemType.SCM);
                    // Runs after the user answers. Yes clears every item row and applies the new
                    // mode's layout. No cancels the change and puts the previous mode back.
                    Action<MessageBoxResult> callBackAction = (result) =>
                    {
                                                
                        if (result == MessageBoxResult.Yes)
                        {
                            Entity rpPolicyEntity = this.View.Model.BillBusinessInfo.GetEntity(FRPPolicyItemEntity);
                            DynamicObjectCollection dycEntityData = this.View.Model.GetEntityDataObject(rpPolicyEntity);
                            dycEntityData.Clear();
                            this.ResetEntryColumn(e.Value);
                        }
                        else
                        {
                            e.Cancel = true;
                            //异步执行BeforeUpdateValue，可能会存在 oldValue 与当前业务对象中的值不相同。
                            View.Model.BeginIniti();
                            // Writes the old mode back between BeginIniti and EndIniti, then
                            // redraws the field explicitly.
                            View.Model.SetValue(e.Key, oldValue);
                            View.Model.EndIniti();
                            View.UpdateView(e.Key);
                        }
                    };
                    this.View.ShowMessage(tips, MessageBoxOptions.YesNo, callBackAction, caption, MessageBoxType.Notice);
                    // Returns right after showing the message; clearing or restoring happens only
                    // in the callback.
                    return;
                }
                else
                {
                    this.ResetEntryColumn(e.Value);
                }
            }
        }

        /// <summary>
        /// Counts, for each group number, the rows whose present type is above 0. Rows whose group
        /// number does not parse as an integer are skipped, and a group with no present rows maps
        /// to 0. Example: groups 1, 1, 2 with present types 1, 0, 0 give {1: 1, 2: 0}.
        /// </summary>
        private Dictionary<int, int> BuildDictionaryPresentCountInGroup()
        {
            Dictionary<int, int> dictPresentCount = new Dictionary<int, int>();

            Entity rpPolicyEntity = View.BusinessInfo.GetEntity(FRPPolicyItemEntity);
            DynamicObjectCollection dycEntityData = this.View.Model.GetEntityDataObject(rpPolicyEntity);
            DynamicObject objEntityData = null;
            for (int i = 0, icount = dycEntityData.Count; i < icount; i++)
            {
                objEntityData = dycEntityData.ElementAt(i);

                int groupNumber;
                if (int.TryParse(Convert.ToString(objEntityData[EGroupNumber]), out groupNumber))
                {
                    if (!dictPresentCount.ContainsKey(groupNumber))
                    {
                        dictPresentCount[groupNumber] = 0;
                    }
                    int presentType = 0;
                    if (int.TryParse(Convert.ToString(objEntityData[EPresentType]), out presentType) && presentType > 0)
                    {
                        dictPresentCount[groupNumber] += 1;
                    }
                }
            }
            return dictPresentCount;
        }

        private bool CheckEntryQtyAndAmount()
        {
            // The cumulation type decides which columns must match within a group.
            string cumulatationType = Convert.ToString(View.Model.GetValue("FCumulatationType"));
            string[] columnArray = new string[] {
                                        EPurchaseQty,
                                        EPurchaseAmount,
                                        ETargetAmount,
                                        ETargetQty,
                                        ETargetRate,
                                        EPresentCycleNum,
                                        ERPType
            };
            // For the CELJ cumulation type, rebate rate and amount are also compared. DataChanged
            // spreads these two fields across a group only in that mode.
            if (SCMConst.ReturnProfitPolicy.CumulatationType_CELJ.Equals(cumulatationType))
            {
                columnArray = new string[] {
                                        EPurchaseQty,
                                        EPurchaseAmount,
                                        ETargetAmount,
                                        ETargetQty,
                                        ETargetRate,
                                        EPresentCycleNum,
                                        ERPRate,
                                        ERPAmount,
                                        ERPType
                };
            }

            Entity rpPolicyEntity = this.View.BusinessInfo.GetEntity(FRPPolicyItemEntity);
            DynamicObjectCollection dycEntityData = this.View.Model.GetEntityDataObject(rpPolicyEntity);
            Dictionary<string, string> gpRecord = new Dictionary<string, string>();
            // Rows with a blank rebate type take no part in the comparison.
            foreach (DynamicObject row in dycEntityData)
            {
                if (!"".Equals(Convert.ToString(row[ERPType]).Trim()))
                {
                    // The key joins the group number and the cycle id, for example "2|100045".
                    // Rows of the same group but a different cycle are compared separately.
                    string key = (row[EGroupNumber]).ToString() + "|" + Convert.ToInt64(row[ERPCycleID + "_Id"]).ToString();
                    StringBuilder sbValue = new StringBuilder();
                    //拼接组成字符串
                    foreach (string t in columnArray)
                    {
                        // Every column is appended as a decimal with ten places, so equal values
                        // give identical strings, e.g. "|5.0000000000|0.0000000000…". Null
                        // converts to 0, so an empty cell and zero compare as equal.
                        sbValue.Append("|").Append(Convert.ToDecimal(row[t]).ToString("f10"));
                    }
                    string recordedValue = "";
                    // The first row of a key stores the reference string. Each later row with that
                    // key must match it exactly.
                    if(gpRecord.TryGetValue(key, out recordedValue))
                    {
                        if (!recordedValue.Equals(sbValue.ToString()))
                        {
                            // Only the first mismatch is reported, and checking stops there.
                            this.View.ShowErrMessage(String.Format(Msg_PurchaseQtyAndAmountInGroup_Is_Same, (row[EGroupNumber])),
                                    "", MessageBoxType.Notice);
                            return false;
                        }
                    }
                    else
                    {
                         gpRecord.Add(key, sbValue.ToString()  );
                    }
                }
            }
            return true;
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            string cumulatationType = Convert.ToString(View.Model.GetValue("FCumulatationType"));
            // Each quantity/amount pair is mutually exclusive: a positive value in one field
            // zeroes the other on the same row. The edited value is then copied to matching rows
            // of the group; the true flag means a zero value is not copied.
            switch (e.Field.Key)
            {
                case FRPModeID:
                    break;

                case FPurchaseQty:
                    this.DoMutexField(FPurchaseQty, FPurchaseAmount, typeof(decimal), e.Row);
                    this.SetColumnValueByGroupNumber(FPurchaseQty, e.Row, true);
                    break;

                case FPurchaseAmount:
                    this.DoMutexField(FPurchaseAmount, FPurchaseQty, typeof(decimal), e.Row);
                    this.SetColumnValueByGroupNumber(FPurchaseAmount, e.Row, true);
                    break;

                case FTargetAmount:
                    this.DoMutexField(FTargetAmount, FTargetQty, typeof(decimal), e.Row);
                    this.SetColumnValueByGroupNumber(FTargetAmount, e.Row, true);
                    break;

                case FTargetQty:
                    this.DoMutexField(FTargetQty, FTargetAmount, typeof(decimal), e.Row);
                    this.SetColumnValueByGroupNumber(FTargetQty, e.Row, true);
                    break;

                case "FPurchaseTargetQty":
                    this.DoMutexField("FPurchaseTargetQty", "FPurchaseTargetAmount", typeof(decimal), e.Row);
                    this.SetColumnValueByGroupNumber("FPurchaseTargetQty", e.Row, true);
                    break;

                case "FPurchaseTargetAmount":
                    this.DoMutexField("FPurchaseTargetAmount", "FPurchaseTargetQty", typeof(decimal), e.Row);
                    this.SetColumnValueByGroupNumber("FPurchaseTargetAmount", e.Row, true);
                    break;

                case "FSaleQty":
                    this.DoMutexField("FSaleQty", "FSaleAmount", typeof(decimal), e.Row);
                    this.SetColumnValueByGroupNumber("FSaleQty", e.Row, true);
                    break;
                case "FSaleAmount":
                    this.DoMutexField("FSaleAmount", "FSaleQty", typeof(decimal), e.Row);
                    this.SetColumnValueByGroupNumber("FSaleAmount", e.Row, true);
                    break;

                case FRPType:
                    // False skips the zero check, so the rebate type, which is never converted to
                    // a decimal here, is copied whenever it is non-blank.
                    this.SetColumnValueByGroupNumber(FRPType, e.Row, false);
                    break;

                case FRPRate:
                    this.DoMutexField(FRPRate, FRPAmount, typeof(decimal), e.Row);
                    //返利金额累计-比例时同步返利
                    if (SCMConst.ReturnProfitPolicy.CumulatationType_CELJ.Equals(cumulatationType))
                        this.SetColumnValueByGroupNumber(FRPRate, e.Row, true);
                    break;

                case FRPAmount:
                    this.DoMutexField(FRPAmount, FRPRate, typeof(decimal), e.Row);
                    //返利金额累计-比例时同步返利金额
                    if (SCMConst.ReturnProfitPolicy.CumulatationType_CELJ.Equals(cumulatationType))
                        this.SetColumnValueByGroupNumber(FRPAmount, e.Row, true);
                    break;

                case FTargetRate:
                    this.SetColumnValueByGroupNumber(FTargetRate, e.Row, true);
                    break;

                case FPresentCycleNum:
                    this.SetColumnValueByGroupNumber(FPresentCycleNum, e.Row, true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sets oldField to 0 on the same row when newField holds a non-empty string or a positive
        /// decimal; zero or negative decimals leave it alone. Example: PurchaseQty 10 zeroes
        /// PurchaseAmount, and PurchaseQty 0 leaves it. The zero written to the other field does
        /// not clear anything in turn, because 0 is not positive.
        /// </summary>
        private void DoMutexField(string newField, string oldField, Type valueType, int row)
        {
            bool needClearOldValue = false;
            object newValue = this.View.Model.GetValue(newField, row);
            if (valueType == typeof(string))
            {
                if (!string.IsNullOrEmpty(Convert.ToString(newValue)))
                {
                    needClearOldValue = true;
                }
            }
            else if (valueType == typeof(decimal))
            {
                if (Convert.ToDecimal(newValue) > 0)
                {
                    needClearOldValue = true;
                }
            }

            if (needClearOldValue)
            {
                this.View.Model.SetValue(oldField, 0, row);
            }
        }

        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            base.EntryBarItemClick(e);
            // A toolbar click marks the coming row creation as not batch, so that row takes only
            // the group number from the previous row, not its cycle.
            this.isBatchCreateNewEntry = false;
        }

        /// <summary>
        /// 加载后初始化返利政策
        /// </summary>
        private void InitRPPolicyAfterBindData()
        {
            // With no mode selected, the default layout stays as it is.
            var rpMode = this.View.Model.GetValue(FRPModeID) as DynamicObject;
            if (rpMode != null)
            {
                this.SetColumnsByRPModeId(rpMode);
            }
        }

        /// <summary>
        /// 清空分录数据并设置分录显示列
        /// </summary>
        /// <param name="objNewValue"></param>
        private void ResetEntryColumn(object objNewValue)
        {
            // With a mode, only the layout changes here; the confirmation callback has already
            // cleared the rows. With no mode, the rows are cleared, one blank row is created at
            // index 0, and the first panel of BOS_List is hidden when that control is a split
            // container.
            if (objNewValue != null)
            {
                SetColumnsByRPModeId(objNewValue as DynamicObject);
            }
            else
            {

                Entity rpPolicyEntity = this.View.Model.BillBusinessInfo.GetEntity(FRPPolicyItemEntity);
                DynamicObjectCollection dycEntityData = this.View.Model.GetEntityDataObject(rpPolicyEntity);
                dycEntityData.Clear();
                this.View.Model.CreateNewEntryRow(rpPolicyEntity, 0);
                var layoutSummary = this.View.LayoutInfo.GetControlAppearance("BOS_List");
                if (layoutSummary is SplitContainerAppearance containerAppearance)
                {
                    SplitContainer splitContainer = View.GetControl<SplitContainer>("BOS_List");
                    splitContainer.HideFirstPanel(true);
                }
            }
            // Redraws the grid in both branches.
            View.UpdateView(FRPPolicyItemEntity);
        }

        /// <summary>
        /// 设置返利分录显示列
        /// </summary>
        /// <param name="rpMode">返利模式数据包</param>
        private void SetColumnsByRPModeId(DynamicObject rpMode)
        {
            if (rpMode != null)
            {

                // 根据返利模式显示不同的返利方式列
                var rpWayEntrys = rpMode[RPModel_RPWayEntry] as DynamicObjectCollection;
                // Each way entry names a control key and a show flag, which together set that
                // control's visibility.
                foreach (var rpWay in rpWayEntrys)
                {
                    var propertyKey = rpWay[RPModel_PropertyKey] as String;
                    var isShow = Convert.ToBoolean(rpWay[RPModel_IsShow]);
                    this.View.GetControl(propertyKey).Visible = isShow;
                }

                // Copies the cycle type from the mode's rebate way into the header field.
                SetRPCycleTypeByRPMode(rpMode);

                // 读取模式设置
                var rpModeObjs = rpMode[RPModel_RPModeObj] as DynamicObjectCollection;
                foreach (var rpModeType in rpModeObjs)
                {
                    var rpObjType = rpModeType[RPModel_RpObjType] as String;
                    var isChecked = Convert.ToBoolean(rpModeType[RPModel_IsChecked]);
                    // Object type codes 1 to 4 enable or disable the supplier, supplier type,
                    // customer and customer type fields through the OnLoadStatus style. Any other
                    // code is ignored.
                    switch (rpObjType)
                    {
                        case "1":
                            this.View.StyleManager.SetEnabled("FSUPPLIERID", "OnLoadStatus", isChecked);
                            break;
                        case "2":
                            this.View.StyleManager.SetEnabled("FSupplierTypeId", "OnLoadStatus", isChecked);
                            break;
                        case "3":
                            this.View.StyleManager.SetEnabled("FCustomerID", "OnLoadStatus", isChecked);
                            break;
                        case "4":
                            this.View.StyleManager.SetEnabled("FCustomerTypeId", "OnLoadStatus", isChecked);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 根据组号、统计周期设置字段值
        /// </summary>
        /// <param name="column"></param>
        /// <param name="row"></param>
        /// <param name="isZeroContinue"></param>
        private void SetColumnValueByGroupNumber(string column, int row, bool isZeroContinue)
        {
            // Copies the value of column on row to every other row that has the same group number
            // and cycle id. The method stops early if the source row lacks a group number or
            // cycle, or if its value is empty.
            var objGroupNumber = this.View.Model.GetValue(FGroupNumber, row);
            DynamicObject objRPCycle = this.View.Model.GetValue(FRPCycleID, row) as DynamicObject;
            var columnValue = this.View.Model.GetValue(column, row);

            if (objGroupNumber == null)
            {
                return;
            }
            if (objRPCycle == null)
            {
                return;
            }
            // When isZeroContinue is set, a value that converts to 0, including null, is not
            // spread.
            if (isZeroContinue && Convert.ToDecimal(columnValue) == 0)
            {
                return;
            }
            if (columnValue == null || typeof(string) == columnValue.GetType() && string.IsNullOrWhiteSpace(columnValue.ToString()))
            {
                return;
            }

            int gNumber = Convert.ToInt32(objGroupNumber);
            long rpCycleId = Convert.ToInt64(objRPCycle["Id"]);

            Entity rpPolicyEntity = View.BusinessInfo.GetEntity(FRPPolicyItemEntity);
            DynamicObjectCollection dycEntityData = this.View.Model.GetEntityDataObject(rpPolicyEntity);
            for (int i = 0, icount = dycEntityData.Count; i < icount; i++)
            {
                //判断条件
                var tempGroupNumberValue = this.View.Model.GetValue(FGroupNumber, i);
                var tempRPCycleValue = this.View.Model.GetValue(FRPCycleID, i) as DynamicObject;

                if (tempGroupNumberValue == null)
                {
                    continue;
                }
                if (tempRPCycleValue == null)
                {
                    continue;
                }

                var tempgNumber = Convert.ToInt32(tempGroupNumberValue);
                long tempRPCycleId = Convert.ToInt64(tempRPCycleValue["Id"]);
                int presentType;
                bool isEqualPresentType = false;

                // Receiving rows are chosen by present type. Rows with present type 0, or with a
                // type that does not parse as an integer, take the value; present rows with a type
                // above 0 keep their own value.
                if (int.TryParse(Convert.ToString(this.View.Model.GetValue(FPresentType, i)), out presentType))
                {
                    isEqualPresentType = presentType == 0 ? true : isEqualPresentType;
                }
                else
                {
                    isEqualPresentType = true;
                }

                // A rebate type of rate or amount is copied to every row of the group, including
                // present rows.
                if (column == FRPType)
                {
                    if (columnValue.ToString().Equals(SCMConst.ReturnProfitPolicy.RpType_rate) || columnValue.ToString().Equals(SCMConst.ReturnProfitPolicy.RpType_amount))
                    {
                        isEqualPresentType = true;
                    }
                }

                if (gNumber == tempgNumber && rpCycleId == tempRPCycleId)
                {
                    if (isEqualPresentType && i != row)
                    {
                        // Writes through both the field editor and the model, then
                        // InvokeFieldUpdateService runs the field's update rules for that row. The
                        // source row itself is never overwritten.
                        this.View.GetFieldEditor(column, i).SetValue(columnValue);
                        this.View.Model.SetValue(column, columnValue, i);
                        this.View.InvokeFieldUpdateService(column, i);
                    }
                }
            }
        }

        /// <summary>
        /// 设置新增分录行默认值
        /// </summary>
        /// <param name="currentRowIndex">鼠标当前选中行</param>
        /// <param name="eRowIndex">刚新建的行</param>
        private void SetNewEntryRowDefaultValue(int currentRowIndex, int eRowIndex)
        {
            // The new row takes its group number from the row before the selected one; for
            // example, selected row 3 reads row 2. When the selected index is 0 or less, no
            // default is set.
            int preRowIndex = currentRowIndex - 1;
            if (preRowIndex >= 0)
            {
                // An empty group number converts to 0.
                var groupNumber = Convert.ToInt32(this.View.Model.GetValue(FGroupNumber, preRowIndex));
                this.View.GetFieldEditor(FGroupNumber, eRowIndex).SetValue(groupNumber);
                this.View.Model.SetValue(FGroupNumber, groupNumber, eRowIndex);

                if (this.isBatchCreateNewEntry)//批量新增分录不会调用界面选择组织返回，组织赋值无效
                {
                    //统计周期
                    var rpCycleValue = this.View.Model.GetValue(FRPCycleID, preRowIndex) as DynamicObject;
                    this.View.GetFieldEditor(FRPCycleID, eRowIndex).SetValue(rpCycleValue);
                    this.View.Model.SetValue(FRPCycleID, rpCycleValue, eRowIndex);
                }
            }
        }

        /// <summary>
        /// 组织默认值：当为总部零售组织且未设置有效主营组织时，对于新增的返利可以支持默认零售组织，多个组织时不赋值
        /// </summary>
        private void SetOrgDefaultValueForNew()
        {
            // Defaults are applied only while a new bill is being added.
            if (Model.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                var orgEntity = this.View.Model.BillBusinessInfo.GetEntity(FRPPolicySaleOrg);
                var orgEntityData = Model.GetEntityDataObject(orgEntity);
                // Only when there is exactly one organization row with no organization is it
                // filled with the current organization. With several rows, nothing is assigned.
                if (orgEntityData.Count() == 1 && Convert.ToInt64(orgEntityData[0]["SaleOrgID_Id"]) == 0)
                {
                    orgEntityData[0]["SaleOrgID_Id"] = Context.CurrentOrganizationInfo.ID;
                }
                // Loads the referenced objects, so the organization set by id alone carries its
                // full data on the form.
                DBServiceHelper.LoadReferenceObject(Context, orgEntityData.ToArray(), orgEntity.DynamicObjectType, false);
            }
        }

        /// <summary>
        /// 根据返利模式设置返利周期类型
        /// </summary>
        /// <param name="rpMode">返利模式</param>
        private void SetRPCycleTypeByRPMode(DynamicObject rpMode)
        {
            // 根据返利方式获取统计周期类型
            var rpWay = rpMode[RPModel_RpWayId] as DynamicObject;
            // Loads the rebate way record using its own form metadata, so its cycle type property
            // can be read.
            long rpWayId = Convert.ToInt64(rpWay["Id"]);
            var metadata = MetaDataServiceHelper.Load(this.Context, "NORTEDOR_LS_ReturnProfitWay", true) as FormMetadata;

            string rpCycleType = Convert.ToString(BusinessDataServiceHelper.LoadSingle(this.Context, rpWayId, metadata.BusinessInfo.GetDynamicObjectType())[RPWAY_RPCircleType]);
            this.View.Model.SetValue(FRPCycleType, rpCycleType.Trim());//去除char30数据库所带的空格
            View.UpdateView(FRPCycleType);
        }

        /// <summary>
        /// Walks the item rows in order and stops at the first row with present type 1 whose
        /// present quantity is not a positive decimal. That row is reported one-based, so index 2
        /// shows as row 3. A present type that does not parse counts as 0 and is not checked.
        /// </summary>
        private bool ValidatePresentTypeInRPPolicyEntry()
        {
            bool result = true;

            Entity rpPolicyEntity = View.BusinessInfo.GetEntity(FRPPolicyItemEntity);
            DynamicObjectCollection dycEntityData = this.View.Model.GetEntityDataObject(rpPolicyEntity);
            DynamicObject objEntityData = null;

            for (int i = 0, icount = dycEntityData.Count; i < icount; i++)
            {
                objEntityData = dycEntityData.ElementAt(i);
                decimal presentQty;
                int presentType = 0;
                int.TryParse(Convert.ToString(objEntityData[EPresentType]), out presentType);
                bool decimalconvert = decimal.TryParse(Convert.ToString(objEntityData[EEntryPresentQty]), out presentQty);

                if (Enum_Present == presentType)
                {
                    if (!decimalconvert || presentQty <= 0)
                    {
                        result = false;
                        View.ShowErrMessage(String.Format(Msg_PresentType_Present, i + 1),
                                "", MessageBoxType.Notice);
                        return result;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the present-quantity check first and the group consistency check only if it passes,
        /// so at most one error message is shown per submit.
        /// </summary>
        private bool ValidateRPPolicyEntry(BeforeDoOperationEventArgs e)
        {
            bool result = true;
            //校验赠品行的赠品数量是否输入
            if (result)
            {
                result = this.ValidatePresentTypeInRPPolicyEntry();
            }

            //校验相同组号，非赠品行的非统计条件(数量,金额)需一致
            if (result)
            {
                result = this.CheckEntryQtyAndAmount();
            }

            return result;
        }
    }
}
