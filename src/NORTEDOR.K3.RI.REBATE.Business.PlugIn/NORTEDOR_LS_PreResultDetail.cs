/*
 * Runs the rebate detail list that the data-preparation list opens. When the list initializes, it
 * stores the parent record ids passed in as the custom parameter "ids". The delete button removes
 * the currently selected detail rows directly in the database and refreshes the list. The view
 * button opens a further detail list filtered by the stored parent ids, not by the rows selected
 * here.
 */
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.SqlBuilder;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    /// <summary>
    /// 《返利明细》列表插件
    /// </summary>
    [Description("数据准备返利明细列表插件")]
    public class NORTEDOR_LS_PreResultDetail : AbstractListPlugIn
    {
        /// <summary>
        /// Parent data-preparation ids from the opening form; stays null if the list was opened
        /// without the "ids" parameter.
        /// </summary>
        string[] ids;
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            // Keys are matched with exact case here, unlike the upper-cased match in the
            // data-preparation list.
            switch (e.BarItemKey)
            {
                case "tbDelete":
                    this.DeleteDataForExp();
                    break;
                case "tbViewDetailExp":
                    this.ViewDetailExp();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 删除返利明细数据
        /// </summary>
        private void DeleteDataForExp()
        {
            object[] primaryKeyValues = (this.View as IListView).SelectedRowsInfo.GetPrimaryKeyValues();
            // Deletes by the selected FID values split from @FID, as a single SQL statement run
            // straight through DBUtils. The refresh afterwards removes the deleted rows from view.
            DBUtils.Execute(this.Context, "DELETE FROM NORTEDOR_LS_T_RPRESULTDETAIL WHERE FID IN (SELECT FID FROM table(fn_StrSplit(@FID,',',1)))",
                new Kingdee.BOS.SqlParam("@FID", Kingdee.BOS.KDDbType.udt_inttable, primaryKeyValues));
            this.View.Refresh();
        }

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            Dictionary<string, object> customParameters = e.Paramter.GetCustomParameters();
            if (customParameters != null)
            {
                if (customParameters.ContainsKey("ids"))
                {
                     // The value is cast to string[], which matches what the data-preparation list
                     // puts under "ids".
                     ids = (string[])customParameters["ids"];
                }
            }
        }

        /// <summary>
        /// 查看明细
        /// </summary>
        private void ViewDetailExp()
        {
            // Without stored parent ids there is nothing to filter by, so the click does nothing
            // and shows no message.
            if (ids == null || ids.Length == 0)
                return;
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
            param.FormId = "RPM_PreResultDetailExp";
            param.ExtJoinTables.Add(sp);
            // Duplicate ids are removed before they are bound as a varchar table parameter for the
            // fn_StrSplit join on FRPID.
            param.SqlParams.Add(new Kingdee.BOS.SqlParam("@FID", Kingdee.BOS.KDDbType.udt_varchartable, ids.Distinct().ToArray()));
            this.View.ShowForm(param);
        }
    }
}
