/*
 * A form plugin for choosing rebate policies and sending the checked ones on to be counted into
 * receivable data. OnInitialize reads the optional "showCountToCreate" and "condition" parameters
 * and loads the organisations the user may use. AfterBindData then shows or hides the count button
 * and, when a condition was passed, fills the header and policy grid from its "doc" rows. The
 * query button checks that organisation, rebate mode and cycle are filled, fetches policies
 * through RPMServiceHelper and rebuilds the FEntity grid. Organisation and cycle lookups, by
 * picker or by typed number, are narrowed to permitted organisations and to cycles matching the
 * chosen mode.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using NORTEDOR.K3.RI.ServiceHelper;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Util;
using System;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Resource;
namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    /// <summary>
    /// 返利计算平台--1返利政策选择表单插件
    /// </summary>
    [Description("返利计算平台--1返利政策选择表单插件")]
    public class RPMPolicySelect : AbstractDynamicFormPlugIn
    {
        // 生成应收单平台页面初始化的参数
        private Dictionary<string, object> condition;
        // 是否显示参与统计生成应收单的按钮
        private string showCountToCreate;
        // 用户有操作权限的组织
        private List<long> permtOrgList;

        /// <summary>
        /// Runs after the model is bound, so the header fields and FEntity grid exist and can be
        /// set.
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            //判断是否要显示参与统计生成应收单的按钮
            this.View.GetControl("FBtnCountToCreate").Visible = (this.showCountToCreate != null);
            if (condition != null)
            {
                // Header org, cycle and mode come from the first passed row before the grid is
                // filled.
                this.SetConditionFromParams(condition);
                DynamicObjectCollection docPolicy = condition["doc"] as DynamicObjectCollection;
                Entity entityPolicy = this.View.Model.BusinessInfo.GetEntity("FEntity");
                DynamicObjectCollection entityItems = View.Model.GetEntityDataObject(entityPolicy);
                // Clearing first drops any rows already bound. The passed rows are then added
                // as-is, unlike SetRPPolicyEntityData, which builds new rows from ids.
                entityItems.Clear();
                //判断是否有返利政策查询结果，并转化成单据体
                if (docPolicy != null && docPolicy.Count() >= 1)
                {
                    foreach (DynamicObject policyObj in docPolicy)
                    {
                        entityItems.Add(policyObj);
                    }
                    // Loads the referenced base-data objects behind the rows' id fields so the
                    // grid can show them; UpdateView then redraws the grid.
                    DBServiceHelper.LoadReferenceObject(base.Context, entityItems.ToArray<DynamicObject>(), entityPolicy.DynamicObjectType, false);
                    this.View.UpdateView("FEntity");
                }
            }
        }

        /// <summary>
        /// 基础资料选择前按权限组织和返利模式过滤
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // The field key is compared upper-case, so any casing of the key matches. Example:
            // permitted orgs 1 and 100 give "forgid in (1,100)".
            if (e.FieldKey.ToUpperInvariant() == "FQUERYORGID" && permtOrgList != null && permtOrgList.Count() > 0)
            {
                string orgFilter = string.Format("forgid in ({0})", string.Join<long>(",", permtOrgList));
                IRegularFilterParameter listFilter = e.ListFilterParameter;
                // Appending with " And " keeps any filter the platform already set; an empty
                // filter just becomes the org clause.
                listFilter.Filter = listFilter.Filter + (string.IsNullOrEmpty(e.ListFilterParameter.Filter) ? orgFilter : " And " + orgFilter);
            }
            if (e.FieldKey.ToUpperInvariant() == "FQUERYRPCYCLEID")
            {
                object rpMode = this.View.Model.GetValue("FQueryRPModeId");
                // With no rebate mode chosen the id is 0, and the subquery then looks for mode id
                // 0.
                long rpModeId = rpMode != null ? Convert.ToInt64(((DynamicObject)rpMode)["Id"]) : 0L;
                // Keeps only cycles whose circle type equals the circle type of the return-profit
                // way linked to the selected rebate mode.
                string cycleFilter = string.Format(" \r\n                    FRPCIRCLETYPE in (select w.frpcircletype from NORTEDOR_LS_RPMode m \r\n                    inner join NORTEDOR_LS_ReturnProfitWay w on m.frpwayid = w.freturnprofitwayid \r\n                    where m.frpmodeid =  {0})", rpModeId);
                IRegularFilterParameter listFilter = e.ListFilterParameter;
                listFilter.Filter = listFilter.Filter + (string.IsNullOrEmpty(e.ListFilterParameter.Filter) ? cycleFilter : " And " + cycleFilter);
            }
        }

        /// <summary>
        /// 按编码录入基础资料前按权限组织和返利模式过滤
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            string filter = null;
            // Applies the same rules as BeforeF7Select so that a typed number cannot pick an
            // organisation or cycle the picker would hide.
            switch (e.BaseDataFieldKey.ToUpperInvariant())
            {
                case "FQUERYRPCYCLEID":
                    object rpMode = this.View.Model.GetValue("FQueryRPModeId");
                    long rpModeId = rpMode != null ? Convert.ToInt64(((DynamicObject)rpMode)["Id"]) : 0L;
                    filter = string.Format(" \r\n                        FRPCIRCLETYPE in (select w.frpcircletype from NORTEDOR_LS_RPMode m \r\n                        inner join NORTEDOR_LS_ReturnProfitWay w on m.frpwayid = w.freturnprofitwayid \r\n                        where m.frpmodeid =  {0})", rpModeId);
                    e.Filter = e.Filter + (string.IsNullOrEmpty(e.Filter) ? filter : " AND " + filter);
                    break;
                case "FQUERYORGID":
                    if (permtOrgList != null && permtOrgList.Count() > 0)
                    {
                        filter = string.Format("forgid in ({0})", string.Join<long>(",", permtOrgList));
                        e.Filter = e.Filter + (string.IsNullOrEmpty(e.Filter) ? filter : " AND " + filter);
                    }
                    break;
            }
        }

        /// <summary>
        /// 合并返利政策平台工具栏按钮点击事件
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            // Keys are compared upper-case, so toolbar keys match in any casing.
            switch (e.Key.ToUpperInvariant())
            {
                //根据条件，查询返利政策
                case "FBTNQUERY":
                    if (CheckQueryCondition())
                    {
                        QueryRPPolicy();
                    }                    
                    break;
                //统计生成应收单
                case "FBTNCOUNTTOCREATE":
                    // The form closes only when the service reports data was created; otherwise
                    // CountToCreate has already shown a message and the form stays open.
                    if (CountToCreate())
                    {
                        this.View.Close();
                    }
                    break;
            }
        }
        /// <summary>
        /// 查询条件校验
        /// </summary>
        /// <returns>校验通过返回true，否则返回false</returns>
        private bool CheckQueryCondition()
        {
            // All three header lookups must be set before a query; a missing one gives a warning
            // and no query is made.
            DynamicObject QueryOrgId = this.View.Model.GetValue("FQueryOrgId") as DynamicObject;
            DynamicObject QueryRPModeId = this.View.Model.GetValue("FQueryRPModeId") as DynamicObject;
            DynamicObject QueryRPCycleId = this.View.Model.GetValue("FQueryRPCycleId") as DynamicObject;
            if (QueryOrgId == null || QueryRPModeId == null || QueryRPCycleId == null)
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("计算组织、返利模式和返利周期为必填项，请填写！", "0044170030007554", SubSystemType.SCM), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return false;
            }
            return true;
        }
        /// <summary>
        /// 统计返利政策行至生成应收单统计临时表中
        /// </summary>
        /// <returns>成功返回真，失败返回假</returns>
        private bool CountToCreate()
        {
            // Builds the condition for the counting service from the grid. It returns false, after
            // a message, when the grid is empty, no row is checked or the service finds nothing.
            Entity entity = this.View.Model.BusinessInfo.GetEntity("FEntity");
            DynamicObjectCollection entityDataObject = this.View.Model.GetEntityDataObject(entity);
            Dictionary<string, object> policyCondition = new Dictionary<string, object>();
            if (entityDataObject != null && entityDataObject.Count<DynamicObject>() > 0)
            {
                // Only rows whose FCheckBox is true take part.
                DynamicObject[] doc = entityDataObject.Where<DynamicObject>(p => Convert.ToBoolean(p["FCheckBox"])).ToArray<DynamicObject>();
                if (doc == null || doc.Length <= 0)
                {
                    this.View.ShowWarnningMessage(ResManager.LoadKDString("请选择需要参与统计的返利政策！", "0044170030007551", SubSystemType.SCM), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                    return false;
                }
                // Org, cycle and mode are taken from the first checked row only, while every
                // checked row adds its policy id. Example: checked policies 11, 12, 13 give
                // QueryRPPolicyIds [11, 12, 13].
                long queryOrgId = Convert.ToInt64(doc[0]["FOrgId_Id"]);
                long queryRpCycleId = Convert.ToInt64(doc[0]["FRPCycleID_Id"]);
                long queryRpModeId = Convert.ToInt64(doc[0]["FRPModeID_Id"]);
                long[] queryRpPolicyIds = doc.Select(p => Convert.ToInt64(p["FRPPolicyID_Id"])).ToArray<long>();
                policyCondition.Add("FQueryOrgId", queryOrgId);
                policyCondition.Add("FQueryRPModeId", queryRpModeId);
                policyCondition.Add("FQueryRPCycleId", queryRpCycleId);
                policyCondition.Add("QueryRPPolicyIds", queryRpPolicyIds);
            }
            else
            {
                this.View.ShowWarnningMessage(ResManager.LoadKDString("没有返利政策数据，请重新查询！", "0044170030007552", SubSystemType.SCM), "", MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return false;
            }
            // A false result means no data met the condition; the user gets a notice and false
            // goes back to ButtonClick.
            bool created = RPMServiceHelper.CountToCreateSaleData(base.Context, policyCondition);
            if (!created)
            {
                this.View.ShowMessage(ResManager.LoadKDString("没有满足条件的数据，请检查！", "0044170030007553", SubSystemType.SCM), MessageBoxType.Notice);
            }
            return created;
        }
        /// <summary>
        /// 获取查询条件
        /// </summary>
        /// <returns>返回条件字典</returns>
        private Dictionary<string, object> GetQueryCondition()
        {
            // Each unset lookup is sent as 0, so the result always has the three keys
            // QueryRPPolicyByCondition is given.
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            DynamicObject queryOrg = this.View.Model.GetValue("FQueryOrgId") as DynamicObject;
            DynamicObject queryRPMode = this.View.Model.GetValue("FQueryRPModeId") as DynamicObject;
            DynamicObject queryRPCycle = this.View.Model.GetValue("FQueryRPCycleId") as DynamicObject;
            dictionary.Add("FQueryOrgId", (queryOrg == null) ? 0L : Convert.ToInt64(queryOrg["Id"]));
            dictionary.Add("FQueryRPModeId", (queryRPMode == null) ? 0L : Convert.ToInt64(queryRPMode["Id"]));
            dictionary.Add("FQueryRPCycleId", (queryRPCycle == null) ? 0L : Convert.ToInt64(queryRPCycle["Id"]));
            return dictionary;
        }
        /// <summary>
        /// 初始化时获取参数
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
             
            // The casts below throw InvalidCastException if a caller passes a parameter of another
            // type.
            object showCountToCreateParameter = e.Paramter.GetCustomParameter("showCountToCreate");
            if (showCountToCreateParameter != null)
            {
                this.showCountToCreate = (string)showCountToCreateParameter;
            }
            object conditionParameter = e.Paramter.GetCustomParameter("condition");
            if (conditionParameter != null)
            {
                this.condition = (Dictionary<string, object>)conditionParameter;
            }
            BusinessObject bizobj = new BusinessObject
            {
                Id = "NORTEDOR_LS_RPCalcPlatform"

            };
            // Permission is checked against the business object id set above and a fixed
            // permission item id; the result is the list of organisation ids used by the lookup
            // filters.
            this.permtOrgList = PermissionServiceHelper.GetPermissionOrg(base.View.Context, bizobj, "0050569415dd9e7711e3c89a18d908f2");
        }

        /// <summary>
        /// Adds nothing beyond the base load.
        /// </summary>
        public override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);           
        }

        /// <summary>
        /// 查询返利政策并显示返利政策
        /// </summary>
        private void QueryRPPolicy()
        {
            // Uses the header ids from GetQueryCondition and replaces the whole grid with the
            // result.
            DynamicObjectCollection doc = RPMServiceHelper.QueryRPPolicyByCondition(base.Context, GetQueryCondition());
            SetRPPolicyEntityData(doc);
        }

        /// <summary>
        /// 用初始化页面时携带的返利政策参数初始化返利政策
        /// </summary>
        private void SetConditionFromParams(Dictionary<string, object> condition)
        {
            // Sets whole reference objects, not ids. The header is refreshed even when "doc" is
            // null or empty.
            DynamicObjectCollection doc = condition["doc"] as DynamicObjectCollection;
            if (doc != null && doc.Count() > 0)
            {
                this.View.Model.SetValue("FQueryOrgId", doc[0]["FOrgId"]);
                this.View.Model.SetValue("FQueryRPCycleId", doc[0]["FRPCycleID"]);
                this.View.Model.SetValue("FQueryRPModeId", doc[0]["FRPModeID"]);
            }
            View.UpdateView("FBillHead");
        }

        /// <summary>
        /// Rebuilds FEntity from query results, turning each result's id columns into the grid's id
        /// fields.
        /// </summary>
        private void SetRPPolicyEntityData(DynamicObjectCollection doc)
        {
           Entity entityPolicy = this.View.Model.BusinessInfo.GetEntity("FEntity");
            DynamicObjectCollection entityItems = this.View.Model.GetEntityDataObject(entityPolicy);
            entityItems.Clear();
            // Refreshing right after clearing makes an empty result show as an empty grid.
            this.View.UpdateView("FEntity");
            //判断是否有返利政策查询结果，并转化成单据体
            if (doc != null && doc.Count() >= 1)
            {
                foreach (DynamicObject policy in doc)
                {
                    DynamicObject row = new DynamicObject(entityPolicy.DynamicObjectType);
                    // New rows start checked, so counting takes every queried policy unless the
                    // user unchecks some.
                    row["FCheckBox"] = true;
                    row["FOrgId_Id"] = Convert.ToInt64(policy["FOrgId"]);
                    row["FRPPolicyID_Id"] = Convert.ToInt64(policy["FRPPolicyID"]);
                    row["FRPCycleID_Id"] = Convert.ToInt64(policy["FRPCycleID"]);
                    // The source column is FRPModeId, while the other ids use FOrgId, FRPPolicyID
                    // and FRPCycleID.
                    row["FRPModeID_Id"] = Convert.ToInt64(policy["FRPModeId"]);
                    entityItems.Add(row);
                }
                DBServiceHelper.LoadReferenceObject(base.Context, entityItems.ToArray<DynamicObject>(), entityPolicy.DynamicObjectType, false);
                this.View.UpdateView("FEntity");
            }
        }
    }
}
