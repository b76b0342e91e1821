/*
 * Prepares sale data for one step of the rebate wizard. The checked policy rows passed in as
 * "condition" are turned into a query range: organization, cycle and mode come from the first
 * checked row, plus every checked policy id. The rebate service is then asked for prepared sale
 * data in that range, and the result fills the FEntity grid. The query runs after binding and on
 * the import button. The count button first has the service generate sale data for the same range
 * and then queries again. After the grid is filled, FBaseActualQty is run through the field update
 * service row by row.
 */
using NORTEDOR.K3.RI.ServiceHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    [Description("返利计算平台--2返利销售数据准备表单插件")]
    public class NORTEDOR_LS_RPMSaleDataPrepare : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Set in OnInitialize from the "condition" parameter; SetCondition reads its "doc" rows.
        /// </summary>
        private Dictionary<string, object> condition = null;

       
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Loads already prepared data as soon as the form is bound, so the grid is filled
            // without a button press.
            CountFromReadyData();
        }
        public override void AfterButtonClick(AfterButtonClickEventArgs e)
        {
            base.AfterButtonClick(e);
            switch (e.Key.ToUpperInvariant())
            {
                case "FBTNCOUNT":
                    CountSaleData();
                    break;
                case "FBTNIMPORT":
                    CountFromReadyData();
                    break;
                // FBTNEDIT has no action here.
                case "FBTNEDIT":
                    break;
                default:
                    break;
            }

        }
        /// <summary>
        /// 从已计算的销售数据统计返利数据
        /// </summary>
        private void CountFromReadyData()
        {
            var param = SetCondition(condition);
            var doc = RPMServiceHelper.GetSaleDataFromReady(this.Context, param);
            // A null or empty result shows a notice and leaves the grid as it was, because SetData
            // is not called.
            if (doc == null || doc.Count() < 1)
            {
                this.View.ShowMessage(ResManager.LoadKDString("当前条件下返利数据还没有准备，请先进行数据准备后再进行计算；或者已生成返利结算单", "0044170030007645", SubSystemType.SCM), MessageBoxType.Notice);
                return;
            }

            SetData(doc);
        }

        /// <summary>
        ///统计销售数据
        /// </summary>
        private void CountSaleData()
        {
            if(condition != null)
            {
                // Generates sale data first, then reloads through CountFromReadyData so the grid
                // shows what was just produced. SetCondition is built a second time from the same
                // condition there.
                RPMServiceHelper.CountToCreateSaleData(this.Context, SetCondition(condition));
                CountFromReadyData();
            }
        }

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            var param = e.Paramter.GetCustomParameters();
            object conditionParameter = param["condition"];
            if(conditionParameter != null)
            {
                condition = (Dictionary<string, object>)conditionParameter;
            }
        }

        /// <summary>
        /// 设置返利销售数据准备表单传递给统计返利数据函数的参数：统计范围
        /// </summary>
        /// <param name="condition">返利计算列表  选中的政策内容参数</param>
        /// <returns></returns>
        private Dictionary<string, object> SetCondition(Dictionary<string, object> condition)
        {
            Dictionary<string, object> returnValue = new Dictionary<string, object>();
            DynamicObjectCollection doc = condition["doc"] as DynamicObjectCollection;
            if (doc != null && doc.Count() > 0)
            {
                DynamicObject[] selectedRows = (from p in doc
                                                where Convert.ToBoolean(p["FCheckBox"])
                                                select p).ToArray();//过滤获取选中的数据
                // With no checked rows an empty dictionary is returned, the same as when "doc" is
                // missing or empty.
                if (selectedRows == null || selectedRows.Length <= 0)
                {
                    return returnValue;
                }

                // Only the first checked row's org, cycle and mode are used; other checked rows
                // contribute just their policy ids. For example, checked policies 11 and 12 give
                // QueryRPPolicyIds {11, 12} together with the first row's org.
                long queryOrgId = Convert.ToInt64(selectedRows[0]["FOrgId_Id"]);//交易组织   传参使用的是活动组织
                long queryRPCycleId = Convert.ToInt64(selectedRows[0]["FRPCycleID_Id"]);//返利周期
                long queryRPModeId = Convert.ToInt64(selectedRows[0]["FRPModeID_Id"]);//返利模式
                long[] queryRPPolicyIds = (from p in selectedRows select Convert.ToInt64(p["FRPPolicyID_Id"])).ToArray();//政策编码

                returnValue.Add("FQueryOrgId", queryOrgId);
                returnValue.Add("FQueryRPModeId", queryRPModeId);
                returnValue.Add("FQueryRPCycleId", queryRPCycleId);
                returnValue.Add("QueryRPPolicyIds", queryRPPolicyIds);
            }
            return returnValue;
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
            // The grid is cleared first, so it holds only the rows of this result.
            dataobj.Clear();
            DynamicObject NewRow;
            foreach (var item in doc)
            {
                NewRow = new DynamicObject(entity.DynamicObjectType);
                NewRow["FCheckBox"] = true;
                // Ids come from upper-case column names of the service result and are written to
                // the grid's _Id properties.
                NewRow["FSettleOrgId_Id"] = Convert.ToInt64(item["FSETTLEORGID"]);
                NewRow["FRPPolicyID_Id"] = Convert.ToInt64(item["FRPPOLICYID"]);
                NewRow["FGroupNumber"] = Convert.ToInt32(item["FGROUPNUMBER"]);
                NewRow["FRPCycleID_Id"] = Convert.ToInt64(item["FRPCYCLEID"]);
                NewRow["FSUPPLIERID_Id"] = Convert.ToInt64(item["FSUPPLIERID"]);

                NewRow["FActualQty"] = Convert.ToDecimal(item["FBASEACTUALQTY"]);
                NewRow["FActualAmount"] = Convert.ToDecimal(item["FACTUALAMOUNT"]);
                NewRow["FMaterialGroupID_Id"] = Convert.ToInt64(item["FMATERIALGROUPID"]);
                NewRow["FMaterialID_Id"] = Convert.ToInt64(item["FMATERIALID"]);
                NewRow["FAssistPropertyID_Id"] = Convert.ToInt64(item["FASSISTPROPERTYID"]);
                NewRow["FBaseUnitID_Id"] = Convert.ToInt64(item["FBASEUNITID"]);
                NewRow["FUnitID_Id"] = Convert.ToInt64(item["FUNITID"]);
                NewRow["FCurrencyID_Id"] = Convert.ToInt64(item["FCURRENCYID"]);
                NewRow["FCustTypeID_Id"] = Convert.ToString(item["FCUSTTYPEID"]);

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

            // Loads the referenced base-data objects for all new rows in one call.
            DBServiceHelper.LoadReferenceObject(this.Context, dataobj.ToArray(), entity.DynamicObjectType, false);

            this.View.UpdateView("FEntity");
            // The entity collection is read again after UpdateView, and its count sets the loop
            // range.
            dataobj = this.View.Model.GetEntityDataObject(entity);
            //数量使用交互的方式来重算  
            int dataobjCount = dataobj.Count();
            for (int i = 0; i < dataobjCount; i++)
            {
                // Runs the update logic of FBaseActualQty for each row index as if the field had
                // been edited. For example, 3 rows trigger it for indexes 0, 1 and 2. The final
                // UpdateView then shows the recalculated values.
                this.View.InvokeFieldUpdateService("FBaseActualQty", i);
            }
            this.View.UpdateView("FEntity");
        }
    }
}
