/*
 * Fills the FEntity grid of an embedded rebate-calculation step from rows handed over by the
 * wizard. OnInitialize stores the "condition" dictionary from the show parameters. AfterBindData
 * then copies the dictionary's "doc" rows into the grid. Each kept row becomes a new checked entry
 * row, reference fields for all rows are loaded in one batch, and the grid is redrawn.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    [Description("返利计算平台--3返利计算表单插件")]
    public class NORTEDOR_LS_RPMRPCount : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Set only in OnInitialize. When it is null, CountData leaves the grid untouched.
        /// </summary>
        private Dictionary<string, object> condition = null;
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Runs on every AfterBindData, and SetData clears the grid first, so each rebind
            // replaces the grid with the condition rows again.
            CountData();
        }

        private void CountData()
        {
            if (condition != null)
            {
                // The "as" cast yields null when the value is not a DynamicObjectCollection, and
                // SetData then returns without changing anything.
                DynamicObjectCollection doc = condition["doc"] as DynamicObjectCollection;
                SetData(doc);
            }
        }

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            var param = e.Paramter.GetCustomParameters();
            object conditionParameter = param["condition"];
            if (conditionParameter != null)
            {
                condition = (Dictionary<string, object>)conditionParameter;
            }
        }

        /// <summary>
        /// 设置单据体数据包
        /// </summary>
        /// <param name="doc"></param>
        private void SetData(DynamicObjectCollection doc)
        {
            if (doc == null) return;
            if (doc.Count() < 1) return;

            //业务信息实体
            var entity = this.View.BillBusinessInfo.GetEntity("FEntity");
            //对象模型数据包
            var dataobj = this.View.Model.GetEntityDataObject(entity);
            // Existing rows are dropped first, so the grid holds exactly the passed rows instead
            // of adding to earlier ones.
            dataobj.Clear();
            DynamicObject NewRow;
            foreach (var item in doc)
            {
                // Rows whose check value converts to the string "0" are skipped. Every row that is
                // kept is added with FCheckBox set to true.
                if (Convert.ToString(item["FCheckBox"]) == "0") continue;//未选中的数据不进行返利表生成

                NewRow = new DynamicObject(entity.DynamicObjectType);
                NewRow["FCheckBox"] = true;
                // Only ids are written to the _Id properties here; the referenced objects are
                // filled in by LoadReferenceObject after the loop.
                NewRow["FSettleOrgId_Id"] = Convert.ToInt64(item["FSettleOrgId_Id"]);
                NewRow["FRPPolicyID_Id"] = Convert.ToInt64(item["FRPPolicyID_Id"]);
                NewRow["FGroupNumber"] = Convert.ToInt32(item["FGroupNumber"]);
                NewRow["FRPCycleID_Id"] = Convert.ToInt64(item["FRPCycleID_Id"]);
                NewRow["FSUPPLIERID_Id"] = Convert.ToInt64(item["FSUPPLIERID_Id"]);
                NewRow["FActualQty"] = Convert.ToDecimal(item["FActualQty"]);
                NewRow["FActualAmount"] = Convert.ToDecimal(item["FActualAmount"]);
                NewRow["FMaterialGroupID_Id"] = Convert.ToInt64(item["FMaterialGroupID_Id"]);
                NewRow["FMaterialID_Id"] = Convert.ToInt64(item["FMaterialID_Id"]);
                NewRow["FAssistPropertyID_Id"] = Convert.ToInt64(item["FAssistPropertyID_Id"]);
                NewRow["FBaseUnitID_Id"] = Convert.ToInt64(item["FBaseUnitID_Id"]);
                NewRow["FUnitID_Id"] = Convert.ToInt64(item["FUnitID_Id"]);
                NewRow["FCurrencyID_Id"] = Convert.ToInt64(item["FCurrencyID_Id"]);
                NewRow["FCustTypeID_Id"] = Convert.ToString(item["FCustTypeID_Id"]);

                NewRow["FActualQty"] = Convert.ToDecimal(item["FActualQty"]);
                NewRow["FBaseActualQty"] = Convert.ToDecimal(item["FBaseActualQty"]);
                NewRow["FActualAmount"] = Convert.ToDecimal(item["FActualAmount"]);
                NewRow["FActualTargetRate"] = Convert.ToDecimal(item["FActualTargetRate"]);
                NewRow["FSaleQty"] = Convert.ToDecimal(item["FSaleQty"]);
                NewRow["FSaleAmount"] = Convert.ToDecimal(item["FSaleAmount"]);
                NewRow["FBaseSaleQty"] = Convert.ToDecimal(item["FBaseSaleQty"]);
                NewRow["FBasePurchaseQty"] = Convert.ToDecimal(item["FBasePurchaseQty"]);
                NewRow["FPurchaseAmount"] = Convert.ToDecimal(item["FPurchaseAmount"]);
                NewRow["FPurchaseQty"] = Convert.ToDecimal(item["FPurchaseQty"]);
                NewRow["FPurchaseTargetRate"] = Convert.ToDecimal(item["FPurchaseTargetRate"]);

                dataobj.Add(NewRow);
            }

            // Loads the referenced base-data objects for all new rows in one call, instead of one
            // call per row.
            DBServiceHelper.LoadReferenceObject(this.Context, dataobj.ToArray(), entity.DynamicObjectType, false);

            // Pushes the rebuilt entity to the client so the new rows are shown.
            this.View.UpdateView("FEntity");
        }
    }
}
