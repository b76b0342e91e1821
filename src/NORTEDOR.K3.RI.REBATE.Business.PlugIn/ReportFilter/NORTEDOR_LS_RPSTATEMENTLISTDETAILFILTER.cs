/*
 * A filter plug-in for a rebate settlement detail report. On init it fetches the orgs the user
 * holds a given permission for on the "NORTEDOR_LS_RPCalcPlatform" object, and the query-org
 * lookup is then limited to those orgs. The cycle lookup is limited to cycle types linked through
 * the chosen rebate mode's way. The OK button is cancelled until org, mode and cycle are all
 * filled, and changing FORGID resets FNEXTORGID.
 */
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.CommonFilter.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.ImportAndExport.PlugIn;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn.ReportFilter
{
    [Description("返利结算明细表")]
    public class NORTEDOR_LS_RPSTATEMENTLISTDETAILFILTER : AbstractCommonFilterPlugIn
    {
        /// <summary>
        /// Org ids filled in OnInitialize. When it is null or empty, no org condition is added to
        /// the lookup.
        /// </summary>
        private List<long> permtOrgList;
        /// <summary>
        /// 插件初始化
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.InitializeEventArgs e)
        {
            base.OnInitialize(e);
            Kingdee.BOS.Core.Permission.BusinessObject permObj = new Kingdee.BOS.Core.Permission.BusinessObject() { Id = "NORTEDOR_LS_RPCalcPlatform" };
            // The permission item is passed as a fixed id string together with the business object
            // above.
            this.permtOrgList = Kingdee.BOS.ServiceHelper.PermissionServiceHelper.GetPermissionOrg(this.View.Context, permObj, "0050569415dd9e7711e3c89a18d908f2");
        }

        /// <summary>
        /// 通过按钮操作
        /// </summary>
        /// <param name="e"></param>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            // Only the OK button is validated. Other buttons pass through unchanged.
            if (e.Key.ToUpperInvariant() == "FBTNOK")
                this.CheckValidator(e);
        }
        /// <summary>
        /// 检查数据
        /// </summary>
        /// <param name="e"></param>
        private void CheckValidator(ButtonClickEventArgs e)
        {
            if (this.View.Model.GetValue("FQueryOrgId") == null || this.View.Model.GetValue("FQueryRPModeId") == null || this.View.Model.GetValue("FQueryRPCycleId") == null)
            {
                this.View.ShowWarnningMessage(Kingdee.BOS.Resource.ResManager.LoadKDString("计算组织、返利模式和返利周期为必填项，请填写！", "0044170030007554", Kingdee.BOS.Resource.SubSystemType.SCM), "", Kingdee.BOS.Core.DynamicForm.MessageBoxOptions.OK, null, Kingdee.BOS.Core.DynamicForm.MessageBoxType.Advise);
                // Cancelling the click stops the OK action, so the filter form stays open for the
                // user to finish.
                e.Cancel = true;
            }
        }
        /// <summary>
        /// 数据变更事件
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            var sKey = e.Field.Key.ToUpperInvariant();
            if (sKey == "FORGID")
            {
                //清空生成的 返利组织变化时需要清空重新加载
                this.View.Model.SetValue("FNEXTORGID", "");
            }
        }
        /// <summary>
        /// F7值选中前事件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            if (e.FieldKey.ToUpperInvariant() == "FQUERYORGID"
                && (this.permtOrgList != null && this.permtOrgList.Count() > 0))
            {
                // The ids are joined with commas. For example, ids 101 and 102 give "forgid in
                // (101,102)".
                string orgFilter = string.Format("forgid in ({0})", string.Join(",", permtOrgList));
                e.ListFilterParameter.Filter = e.ListFilterParameter.Filter + (string.IsNullOrEmpty(e.ListFilterParameter.Filter) ? orgFilter : " And " + orgFilter);

            }
            if (e.FieldKey.ToUpperInvariant() == "FQUERYRPCYCLEID")
            {
                var rpMode = this.View.Model.GetValue("FQueryRPModeId");
                // With no mode chosen, the id becomes 0 and the cycle condition is still added
                // with that value.
                long rpModeId = rpMode == null ? 0L : Convert.ToInt64(((DynamicObject)rpMode)["Id"]);
                var cycleFilter = string.Format(@" 
                    FRPCIRCLETYPE in (select w.frpcircletype from NORTEDOR_LS_RPMode m 
                    inner join NORTEDOR_LS_ReturnProfitWay w on m.frpwayid = w.freturnprofitwayid 
                    where m.frpmodeid =  {0})", rpModeId);
                // The cycle-type condition is added to any existing filter with " And ", the same
                // way as the org condition.
                e.ListFilterParameter.Filter = e.ListFilterParameter.Filter + (string.IsNullOrEmpty(e.ListFilterParameter.Filter) ? cycleFilter : " And " + cycleFilter);
            }
        }
    }
}
