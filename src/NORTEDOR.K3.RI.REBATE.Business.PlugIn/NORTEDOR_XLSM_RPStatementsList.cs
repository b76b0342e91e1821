/*
 * List plugin for supplier rebate settlement statements: it gates toolbar actions, opens related
 * forms, and releases occupied rebate amounts when statements are deleted. Before a Delete
 * operation it reads each statement's entries and queues one parameterized balance update per
 * entry in lstSql and lstParam. After the Delete succeeds, AfterDoOperation runs that queue and
 * clears it, so the two events must run in that order. The detail and settlement toolbar buttons
 * first check that rows are selected, and then check permission or audit status before acting.
 */
using NORTEDOR.K3.RI.STORE.ServiceHelper;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm;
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
    [Description("供应商返利结算单列表插件")]
    public class NORTEDOR_XLSM_RPStatementsList :AbstractListPlugIn
    {
        /// <summary>
        /// Queued SQL from BeforeDoOperation for AfterDoOperation; kept parallel with lstParam, so
        /// lstParam[i] holds the parameters of lstSql[i].
        /// </summary>
        private List<string> lstSql = new List<string>();
        private List<List<SqlParam>> lstParam = new List<List<SqlParam>>();
        /// <summary>
        /// Function permission item passed to CheckPermission before the rebate detail list is
        /// shown.
        /// </summary>
        private const string VIEWDETAILPERMISSIONITEM = "553d94c5b7469e";              //查看返利明细权限

        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // Checks the retail feature for the context before the list opens; any outcome on
            // failure comes from that helper.
            RetailServiceHelper.CheckRetailFeature(e.Context, STORE.Contract.RetailFeatureType.零售管理举例);

        }

     

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            switch (e.BarItemKey)
            {
                case "tbViewResultDetail":
                    //查看返利明细
                    if (!this.CheckPermission(VIEWDETAILPERMISSIONITEM, ResManager.LoadKDString("查看返利明细", "0044170030008077", SubSystemType.LSSCM)))
                    {
                        // CheckPermission has already shown the reason, so the click is only
                        // cancelled here.
                        e.Cancel = true;
                        return;
                    }
                    this.ShowResultDetailForm();
                    break;
                // Settlement button: it validates the selection and audit status, and cancels the
                // click if either check fails.
                case "tbButton":
                    DealSettlement(e);
                    break;
                default:
                    break;
            }
        }
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            //删除结算单释放占用返利金额
            if (e.Operation.Operation.ToString().ToUpper().Equals("DELETE"))
            {
                // Queued updates run only when the delete succeeded; on failure they stay queued
                // until the next Delete's BeforeDoOperation clears them.
                if (e.OperationResult.IsSuccess)
                {
                    if(lstSql.Count>0)
                    {
                        // Each statement is executed with the parameter list at the same index.
                        for (int i = 0; i < lstSql.Count; i++)
                        {
                            DBUtils.Execute(this.Context, lstSql[i],lstParam[i]);
                        }
                        // Cleared so a later operation cannot replay these updates.
                        lstSql.Clear();
                        lstParam.Clear();
                    }
                }
            }
            
        }
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            if (e.Operation.FormOperation.Operation.ToUpper().Equals("YFHX")) 
            {
                  IMetaDataService metaService = ServiceFactory.GetMetaDataService(this.Context);
                IViewService viewService = ServiceFactory.GetViewService(this.Context);
                FormMetadata formMetadata = metaService.Load(this.Context, "NORTEDOR_LS_RPM_RPStatements", true) as FormMetadata;
                DynamicObjectType type = formMetadata.BusinessInfo.GetDynamicObjectType();
                // Loads the statements whose IDs the operation carries, using the statement form's
                // data type.
                DynamicObject[] data = viewService.LoadWithCache(this.Context, e.Ids, type, false, null);
                if (data != null && data.Length>0)
                {
                    // Picks the first statement not in status C, falling back to the first row, so
                    // the result is C only when every loaded row is C. Example: statuses [C, B, C]
                    // pick B and show the notice; [C, C] pick data[0] and open the form.
                    DynamicObject statement = data.FirstOrDefault(d => d["DocumentStatus"].ToString() != "C") ?? data[0];//任一未审核则不能核销
                    string docStatus = statement["DocumentStatus"].ToString();
                    if (docStatus == "C")
                    {
                        // Opens the AP_PaySpecial bill as a modal child of this list page.
                        BillShowParameter billShowParameter = new BillShowParameter()
                        {
                            FormId = "AP_PaySpecial",
                            ParentPageId = this.View.PageId
                        };
                        billShowParameter.OpenStyle.ShowType = ShowType.Modal;
                        this.View.ShowForm(billShowParameter);
                    }
                    else
                    {
                        this.View.ShowMessage("单据未审核，不能核销！", MessageBoxType.Notice);
                    }
                }
            }
            else if (e.Operation.FormOperation.Operation.ToUpper().Equals("DELETE"))
            {
                // Casts the operation IDs to strings; each one is a statement FID.
                string[] delIds = (string[])e.Ids;
                // Rebuilds the queue from scratch for this delete.
                lstSql.Clear();
                lstParam.Clear();
                for (int i = 0; i < delIds.Length; i++)
                {
                    StringBuilder strSql = new StringBuilder();
                    strSql.AppendLine("select t1.FFinanceOrgId,t1.FSettleCurrId,t1.FAccountID,t2.FRPObjectID,t2.FRPAMOUNT from NORTEDOR_LS_T_RPSTATEMENT t1");
                    strSql.AppendLine(" inner join NORTEDOR_LS_T_RPSTATEMENTENTRY t2 on t2.FID = t1.FID");
                    strSql.AppendLine(" where t1.FID = @FID");
                    // Returns one row per statement entry, joined with its header for
                    // organization, currency and account.
                    var resultData = DBUtils.ExecuteDynamicObject(this.Context,strSql.ToString(), null, null, CommandType.Text, new SqlParam("@FID", KDDbType.String, delIds[i]));
                    if(resultData !=null && resultData.Count>0)
                    {
                        foreach (var item in resultData)
                        {
                            // One update is queued per entry, so a statement with three entries
                            // queues three updates.
                            decimal Amount = Convert.ToDecimal(item["FRPAMOUNT"]);
                            string orgId = item["FFinanceOrgId"].ToString();
                            string CurrencyID = item["FSettleCurrId"].ToString();
                            string AccountID = item["FAccountID"].ToString();
                            string SupplierId = item["FRPObjectID"].ToString();

                            // Each queued update is stamped with the server system time read here.
                            DateTime systemDateTime = ServiceFactory.GetTimeService(this.Context).GetSystemDateTime(this.Context);
                            // Lowers FReceivableRebate by the entry amount and recomputes
                            // FBalanceAmount as the new receivable minus FReceivedRebate. Example:
                            // receivable 1000, received 300, amount 200 gives receivable 800 and
                            // balance 500. The supplier is matched through its master ID, and the
                            // NOT EXISTS clause makes the update touch nothing while the statement
                            // row still exists.
                            string updateBalanceSql = "update NORTEDOR_T_LS_AccountBalance set FReceivableRebate = FReceivableRebate-@Amount" +
                                ",FBalanceAmount = (FReceivableRebate - @Amount - FReceivedRebate),FUPDATETIME=@UpdateTime where FOrgId = @OrgId" +
                                " and FCURRENCYID = @CurrencyId and FAccountID = @AccountId and FSupplyID in(select top 1" +
                                " FMASTERID from T_BD_SUPPLIER where FSUPPLIERID = @SupplierId)" +
                                " and not exists(select 1 from NORTEDOR_LS_T_RPSTATEMENT where FID = @FID)";//只释放已删除的结算单
                            List<SqlParam> sqlParams = new List<SqlParam>
                            {
                                new SqlParam("@Amount",KDDbType.Decimal,Amount),
                                new SqlParam("@UpdateTime",KDDbType.DateTime,systemDateTime),
                                new SqlParam("@OrgId",KDDbType.String,orgId),
                                new SqlParam("@CurrencyId",KDDbType.String,CurrencyID),
                                new SqlParam("@AccountId",KDDbType.String,AccountID),
                                new SqlParam("@SupplierId",KDDbType.String,SupplierId),
                                new SqlParam("@FID",KDDbType.String,delIds[i])
                            };
                            lstSql.Add(updateBalanceSql);
                            lstParam.Add(sqlParams);
                        }
                    }
                }
            }
        }

       

             

        /// <summary>
        ///     验证选中的单据是否都审核通过
        /// </summary>
        /// <returns></returns>
        private bool CheckIsAudit()
        {
           
            // Selected statement primary keys, joined below through the split function.
            var selectKeys =((IListView)View).SelectedRowsInfo.GetPrimaryKeyValues();
            FormMetadata formMetadata = (FormMetadata)MetaDataServiceHelper.Load(this.Context, "NORTEDOR_LS_RPM_RPStatements", true);
            // Keeps only statements whose status is not C, that is, not audited.
            QueryBuilderParemeter parameter = new QueryBuilderParemeter()
            {
                FilterClauseWihtKey = "FDOCUMENTSTATUS <> 'C'",
                FormId = "NORTEDOR_LS_RPM_RPStatements",
            };
            // Joins statement FID against the table produced by splitting the @FID parameter,
            // limiting the query to the selected rows.
            ExtJoinTableDescription extJoinTable = new ExtJoinTableDescription()
            {
                FieldName = "FID",
                ScourceKey = "FID",
                TableName = "table(fn_StrSplit(@FID,',',1))",
                TableNameAs = "TT",
            };
            parameter.ExtJoinTables.Add(extJoinTable);
            parameter.SqlParams.Add(new SqlParam("@FID", KDDbType.udt_inttable, selectKeys));
            DynamicObject[] bos = BusinessDataServiceHelper.Load(this.Context, formMetadata.BusinessInfo.GetDynamicObjectType(), parameter);
            // True when at least one selected statement is unaudited, so true blocks settlement in
            // DealSettlement.
            return bos != null && bos.Count() > 0;
        }
        /// <summary>
        ///     检查权限
        /// </summary>
        /// <param name="permissionItem">权限项</param>
        /// <param name="operationName">操作名称</param>
        /// <returns></returns>
        private bool CheckPermission(string permissionItem, string operationName)
        {
            // A blank permission item means no check is needed and the action is allowed.
            if (string.IsNullOrWhiteSpace(permissionItem))
            {
                return true;
            }
            var checkPermission = true;
            var metaData = (FormMetadata)MetaDataServiceHelper.Load(this.Context, "NORTEDOR_LS_RPM_RPStatements", true);
            var businessInfo = metaData.BusinessInfo;
            var formId = businessInfo.GetForm().Id;
            var businessObject = new Kingdee.BOS.Core.Permission.BusinessObject { Id = formId };
            // The check runs against the statement form's ID, not the current view's form.
            var funcPermissionResult = PermissionServiceHelper.FuncPermissionAuth(this.View.Context,
                businessObject, permissionItem);
            // A null result counts as passed; only an explicit failure blocks the action.
            if (funcPermissionResult != null && !funcPermissionResult.Passed)
            {
                // The message names the form and the operation that was denied.
                var msg = string.Format(ResManager.LoadKDString("你没有“{0}”的“{1}”权限！", "0044170030008080", SubSystemType.LSSCM),
                    (string)businessInfo.GetForm().Name, operationName);
                this.View.ShowMessage(msg, MessageBoxType.Notice);
                checkPermission = false;
            }

            return checkPermission;
        }
        /// <summary>
        ///     处理结算
        /// </summary>
        /// <param name="e"></param>
        private void DealSettlement(BarItemClickEventArgs e)
        {

            // With nothing selected, the notification is already shown and the click is cancelled.
            if (!VerifySelectRow())
            {
                e.Cancel = true;
                return;
            }
            // Any unaudited selected statement cancels the click and shows an error.
            if (CheckIsAudit())
            {
                e.Cancel = true;
                this.View.ShowErrMessage(ResManager.LoadKDString("存在未审核的返利结算单，不允许结算！", "0044170030008078", SubSystemType.LSSCM));
                return;
            }
            ((IListView)this.View).SelectedRowsInfo.GetPrimaryKeyValues();
        }
        /// <summary>
        /// 设置默认排序为单据编号
        /// </summary>
        /// <param name="e"></param>
        public override void PrepareFilterParameter(FilterArgs e)
        {
            base.PrepareFilterParameter(e);
            // Replaces any sort set by the base with bill number descending.
            e.SortString = "FBILLNO DESC";
        }


        /// <summary>
        ///     显示返利明细界面
        /// </summary>
        private void ShowResultDetailForm()
        {
            // Nothing opens without a selection; VerifySelectRow shows the notice.
            if (VerifySelectRow())
            {
                var selectKeys = ((IListView)this.View).SelectedRowsInfo.GetPrimaryKeyValues();
                // Joins the detail list's FRPID to the split selected IDs, so only details of the
                // selected statements are listed.
                var extJoinTable = new ExtJoinTableDescription()
                {
                    TableName = "table(fn_StrSplit(@FID,',',1))",
                    TableNameAs = " sp",
                    FieldName = "FID",
                    ScourceKey = "FRPID"
                };

                var showParameter = new ListShowParameter()
                {
                    ParentPageId = this.View.PageId
                };
                // Modal 800 by 600 multi-select list of rebate result details.
                showParameter.OpenStyle.ShowType = ShowType.Modal;
                showParameter.Width = 800;
                showParameter.Height = 600;
                showParameter.MultiSelect = true;
                showParameter.FormId = "RPM_ResultDetail";
                showParameter.ExtJoinTables.Add(extJoinTable);
                showParameter.SqlParams.Add(new SqlParam("@FID", KDDbType.udt_inttable, selectKeys));
                // Selected IDs are also passed as a custom parameter for the detail form to read.
                showParameter.CustomComplexParams.Add("ids", selectKeys);
                // Refreshes this list once the detail form closes, whatever it returns.
                this.View.ShowForm(showParameter, result => { View.RefreshByFilter(); });
            }
        }
        /// <summary>
        ///     校验是否选择行
        /// </summary>
        private bool VerifySelectRow()
        {
            var selectKeys = (View as IListView).SelectedRowsInfo.GetPrimaryKeyValues();
            // An empty selection shows a notification and returns false; callers then stop.
            if (selectKeys.Count() == 0)
            {
                this.View.ShowNotificationMessage(ResManager.LoadKDString("请选择记录行进行操作！", "0044170030008071", SubSystemType.LSSCM));
                return false;
            }
            return true;
        }
    }
}
