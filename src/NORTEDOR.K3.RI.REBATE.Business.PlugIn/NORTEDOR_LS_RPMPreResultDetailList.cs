/*
 * Adds two toolbar actions to the rebate data-preparation detail list. OnInitialize keeps an "ids"
 * array passed in by the opener. The view-detail button uses those ids to open a modal
 * export-detail list limited to them. The delete button removes the selected rows straight from
 * the detail table by SQL and then refreshes the list.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;


namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    [Description("数据准备返利明细列表插件")]
    public class NORTEDOR_LS_RPMPreResultDetailList : AbstractListPlugIn
    {
        /// <summary>
        /// Stays null when the opener passed no "ids" parameter, and then the view-detail button
        /// does nothing.
        /// </summary>
        string[] ids;   //第一个从频道链接打开，做为参数传值过来
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            switch (e.BarItemKey)
            {
                case "tbViewDetailExp":
                    //从返利明细导出单号跳过来
                    //返利明细导出单查看数据准备每行明细
                    ViewDetailExp();
                    break;
                case "tbDelete":
                    DeleteDataForExp();
                    break;
                default:
                    break;
            }
        }

        private void DeleteDataForExp()
        {
            var keys = ((IListView)this.View).SelectedRowsInfo.GetPrimaryKeyValues();
            // Rows are deleted by SQL rather than through a form operation. The selected primary
            // keys travel as one table-valued @FID parameter, and Refresh reloads the list so the
            // deleted rows disappear.
            DBUtils.Execute(this.Context, "DELETE FROM NORTEDOR_LS_T_RPRESULTDETAIL WHERE FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))",
                new SqlParam("@FID", KDDbType.udt_inttable, keys));
            this.View.Refresh();
        }

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            var param = e.Paramter.GetCustomParameters();
            if (param != null && param.ContainsKey("ids"))
            {
                // The cast expects a string array; any other value type here throws
                // InvalidCastException.
                ids = (string[])param["ids"];
            }
        }

        private void ViewDetailExp()
        {
            if (ids != null && ids.Length > 0)
            {
                //用自定义的方式弹出，需要自定义join函数转为内连接方式处理
                ExtJoinTableDescription extJoinTable = new ExtJoinTableDescription
                {
                    TableName = "table(fn_StrSplit(@FID,',',1))",
                    TableNameAs = " sp",
                    FieldName = "FID",
                    ScourceKey = "FRPID",

                };
                var showP = new ListShowParameter
                {
                    ParentPageId = this.View.PageId
                };
                showP.OpenStyle.ShowType = ShowType.Modal;
                showP.Width = 800;
                showP.Height = 600;
                showP.MultiSelect = true;

                showP.FormId = "RPM_PreResultDetailExp";
                // The extra join inner-joins the list's FRPID to the FID column of the split id
                // table aliased sp, so only details of the passed ids are listed.
                showP.ExtJoinTables.Add(extJoinTable);
                // Distinct drops duplicate ids before binding @FID, the parameter the join table
                // expression reads. For example, {"5","5","7"} becomes {"5","7"}.
                showP.SqlParams.Add(new Kingdee.BOS.SqlParam("@FID", KDDbType.udt_inttable, ids.Distinct().ToArray()));

                this.View.ShowForm(showP);
            }

        }
    }
}
