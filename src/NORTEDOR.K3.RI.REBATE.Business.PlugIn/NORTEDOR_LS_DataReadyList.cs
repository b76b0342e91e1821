/*
 * Drives the rebate data-preparation list: it gates the form on a retail feature check, sends
 * toolbar clicks to permission checks and then to pop-up forms, and narrows the list by a status
 * filter. Counting and batch-adding each open a child form and refresh the list afterwards.
 * Viewing the rebate detail takes the selected primary keys and passes them on twice. They go as
 * an SQL parameter that limits the detail list through a join, and as the custom parameter "ids",
 * which the detail list plug-in reads back when it initializes.
 */
using NORTEDOR.K3.RI.STORE.Contract;
using NORTEDOR.K3.RI.STORE.ServiceHelper;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using System;
using System.ComponentModel;
using System.Linq;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    /// <summary>
    /// 返利数据准备列表插件
    /// </summary>
    [Description("返利数据准备新增插件")]
    public class NORTEDOR_LS_DataReadyList : AbstractListPlugIn
    {
        private const string VIEWDETAILPERMISSIONITEM = "553d94c5b7469e"; //查看--《返利明细》页面-权限点ID

        public override void PreOpenForm(PreOpenFormEventArgs e)
        {
            base.PreOpenForm(e);
            // Runs before the form opens, so the check against the RP retail feature applies
            // before any list data or toolbar action is reached.
            RetailServiceHelper.CheckRetailFeature(e.Context, RetailFeatureType.RP);
        }

        public override void AfterBarItemClick(AfterBarItemClickEventArgs e)
        {
            base.AfterBarItemClick(e);
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);

            // Keys are upper-cased before matching, so toolbar keys match in any letter case.
            switch (e.BarItemKey.ToUpperInvariant())
            {
                case "TBCOUNT":
                    // Count and batch add share the same function-permission check, and nothing
                    // opens when it fails.
                    if (CheckAddNewPermission())
                    {
                       this.CountToCreateSaleData();
                    }
                    break;
                case "TBBATCHADD":
                    if (CheckAddNewPermission())
                    {
                        this.BatchAddSaleData();
                    }
                    break;
                case "TBVIEWRESULTDETAIL":
                    // A failed check cancels the click after CheckPermission has already shown the
                    // denial message, so the caller shows nothing more.
                    if (!this.CheckPermission(VIEWDETAILPERMISSIONITEM, ResManager.LoadKDString("查看返利明细", "0044170030008077", SubSystemType.SCM))){
                        e.Cancel = true;
                        return;
                    }
                    ShowResultDetailForm();
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// 批量添加返利销售数据
        /// </summary>
        private void BatchAddSaleData()
        {
            var showParam = new DynamicFormShowParameter
            {
                FormId = "CRM_LS_RPSaleDataAdd",
                ParentPageId = View.PageId
            };
            // The list refreshes only when the child form closes with no result or no return data;
            // a close that returns data leaves the list as it is.
            View.ShowForm(showParam, (result) =>
            {
                // 刷新界面
                if (result == null || result.ReturnData == null)
                    View.Refresh();
            });
        }

        private bool CheckAddNewPermission()
        {
            // The permission object is scoped to the current organization and user and to the
            // model's subsystem; the permission item id is passed as a fixed string.
            var permObject = new BusinessObject(this.Context.CurrentOrganizationInfo.ID)
            {
                Id = "NORTEDOR_LS_DataReady",
                PermissionObjectID= "NORTEDOR_LS_DataReady",
                SubSystemId = this.View.Model.SubSytemId,
                UserId = this.Context.UserId,
            };
            var permResult = PermissionServiceHelper.FuncPermissionAuth(this.Context, permObject, "fce8b1aca2144beeb3c6655eaf78bc34");
            // Only the Passed flag is used; the result is not checked for null here, unlike in
            // CheckPermission.
            return permResult.Passed;
        }

        /// <summary>
        /// 检查权限点
        /// </summary>
        /// <param name="permissionItem"></param>
        /// <param name="operationName"></param>
        /// <returns></returns>
        private bool CheckPermission(string permissionItem, string operationName)
        {
            // A blank permission item means nothing to check, so the action is allowed.
            if (string.IsNullOrWhiteSpace(permissionItem))
                return true;
            bool hasPermission = true;
            // Metadata is loaded only to get the form id for the permission object and the form
            // name for the message.
            FormMetadata formMetadata = (FormMetadata)MetaDataServiceHelper.Load(Context, "NORTEDOR_LS_DataReady", true);
            var businessInfo = formMetadata.BusinessInfo;
            string id = businessInfo.GetForm().Id;
            var businessObject = new BusinessObject { Id = id };
            var permissionAuthResult = PermissionServiceHelper.FuncPermissionAuth(View.Context, businessObject, permissionItem);
            // A null auth result counts as passed; only an explicit failure denies the action and
            // shows the message.
            if (permissionAuthResult != null && !permissionAuthResult.Passed)
            {

                // The message names the form and the operation, for example the data-preparation
                // form name and "查看返利明细".
                string permissionErrorTip = string.Format(ResManager.LoadKDString("你没有“{0}”的“{1}”权限！", "0044170030008080", SubSystemType.SCM), new[]
                        {
                            businessInfo.GetForm().Name, operationName
                        });
                View.ShowMessage(permissionErrorTip);
                hasPermission = false;
            }
            return hasPermission;
        }

        /// <summary>
        /// 计数生成返利销售数据
        /// </summary>
        private void CountToCreateSaleData()
        {
            var showParam = new DynamicFormShowParameter
            {
                FormId = "CRM_LS_RPCountPolicySelect",
                ParentPageId = View.PageId
            };
            showParam.CustomComplexParams.Add("showCountToCreate", "showCountToCreate");
            View.ShowForm(showParam, (result) =>
            {
                //刷新列表
                if (result == null || result.ReturnData == null)
                    View.Refresh();
            });
        }

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

        }

        /// <summary>
        ///   列表数据过滤时事件，在准备过滤数据时发生，可添加附加过滤条件。
        /// </summary>
        public override void PrepareFilterParameter(FilterArgs e)
        {
            base.PrepareFilterParameter(e);

            #region 按状态过滤

            string filterValue = ListModel.FilterParameter.StatusFilterString;
            string status = "";
            if (!string.IsNullOrEmpty(filterValue))
            {
                // Takes the single character just before the last single quote. For a status
                // filter ending in "= '1'", the last quote is the closing one and the character
                // before it is 1.
                status = filterValue.Substring(filterValue.LastIndexOf("'") - 1, 1);

                //过滤后，将过滤值清空
                ListModel.FilterParameter.StatusFilterString = "";
            }

            // Status 0 keeps rows that have no statement entry for the same policy, rebate object
            // (the row's supplier) and cycle, newest bill number first.
            if (status.Equals("0"))
            {
                e.SortString = "FBILLNO DESC";

                if (!string.IsNullOrEmpty(e.FilterString))
                {
                    // Joins with any existing filter using AND, so the status condition narrows it
                    // instead of replacing it.
                    e.FilterString += " And ";
                }
                
                var stringBuilder = new System.Text.StringBuilder();
                //不存在
                stringBuilder.Append(" NOT EXISTS (");

                stringBuilder.Append(" SELECT 1 FROM NORTEDOR_LS_T_RPSTATEMENTENTRY E "); 
                stringBuilder.Append(" WHERE  E.FRPPOLICYID = t0.FRPPOLICYID AND E.FRPOBJECTID = t0.FSUPPLIERID AND E.FRPCYCLEID = t0.FRPCYCLEID) ");

                e.FilterString += stringBuilder.ToString();
            }
            // Status 1 is the opposite condition: it keeps rows that already have such a statement
            // entry, and the sort order is left unchanged.
            if (status.Equals("1"))
            {
                if (!string.IsNullOrEmpty(e.FilterString))
                {
                    e.FilterString += " And ";
                }

                var stringBuilder = new System.Text.StringBuilder();

                stringBuilder.Append(" EXISTS (");

                stringBuilder.Append(" SELECT 1 FROM NORTEDOR_LS_T_RPSTATEMENTENTRY E ");
                stringBuilder.Append(" WHERE  E.FRPPOLICYID = t0.FRPPOLICYID AND E.FRPOBJECTID = t0.FSUPPLIERID AND E.FRPCYCLEID = t0.FRPCYCLEID) ");
           
                e.FilterString += stringBuilder.ToString();
            }

            #endregion
        }

        private void ShowResultDetailForm()
        {
            if (!this.VerifySelectRow())
                return;

            // The selected primary keys become the SQL parameter and are also sent to the detail
            // form as the custom parameter "ids".
            string[] ids = (this.View as IListView).SelectedRowsInfo.GetPrimaryKeyValues();
            // An extra join splits @FID on commas with fn_StrSplit and matches its FID column to
            // the detail's FRPID, so the detail list only holds rows of the selected records.
            var sp = new ExtJoinTableDescription
            { 
                TableName = "table(fn_StrSplit(@FID,',',1))",
                TableNameAs = " sp",
                FieldName = "FID",
                ScourceKey = "FRPID"
            };
            var param = new ListShowParameter();
            param.ParentPageId = View.PageId;
            param.OpenStyle.ShowType = ShowType.Floating;
            param.Width = 800;
            param.Height = 600;
            param.MultiSelect = true;
            param.FormId = "NORTEDOR_LS_PreResultDetail";
            param.ExtJoinTables.Add(sp);
            param.SqlParams.Add(new Kingdee.BOS.SqlParam("@FID", Kingdee.BOS.KDDbType.AnyType, ids));
            param.CustomComplexParams.Add("ids", ids);
            this.View.ShowForm(param);
        }

        private bool VerifySelectRow()
        {
            // With no selected rows, a notification is shown and the detail form is not opened.
            if ((this.View as IListView).SelectedRowsInfo.GetPrimaryKeyValues().Count() == 0)
            {
                this.View.ShowNotificationMessage(ResManager.LoadKDString("请选择记录行进行操作！", "0044170030008071", SubSystemType.SCM));
                return false;
            }
            return true;
        }
    }
}
