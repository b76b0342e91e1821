/*
 * Drives a rebate mode bill whose property entry (FRpProperty) lists the fields of a rebate policy
 * entry, and lets the user pick which fields to show, with linked and mutually exclusive choices.
 * OnInitialize must run first, because it fills the default checked and locked name lists and
 * caches the property and basis entities that later handlers read. On a new bill not created via
 * CreateFrom.Change, AfterCreateNewData builds the property rows from the policy form's layout and
 * adds fixed rows to the mode-object and basis entries. On bind, EntryDictionary (property name to
 * row index) is rebuilt from saved rows if it is empty, and the default rows are locked.
 * DataChanged routes FIsShow changes through LockEntryProperty and keeps a single checked basis
 * row, while the two lookup hooks filter the rebate way by the chosen return type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.K3.SCM.ServiceHelper;

namespace NORTEDOR.K3.RI.REBATE.Business.PlugIn
{
    /// <summary>
    /// Form plugin for the rebate mode bill. Its handlers share EntryDictionary and the two cached
    /// entities, so every index lookup assumes OnInitialize and the row-building step have already
    /// run.
    /// </summary>
    [Description("供应商返利模式表单插件")]
    public class NORTEDOR_LS_RPMode : AbstractBillPlugIn
    {
      
        //返利政策明细table rowKey
        private static string FRPPOLICY_FRPPOLICYITEMENTITY = "FRPPolicyItemEntity";
        //返利政策对象设置单据体标识
        private static string FRPMODEOBJ = "FRPModeObj";

        // 返利政策对象字段列表——返利对象类型
        private static string FRPMODEOBJ_RPOBJECTTYPE = "RpObjType";
        // 返利政策对象字段列表——是否启用
        private static string FRPMODEOBJ_ISCHECKED = "IsChecked";
        /// <summary>
        /// Key of the basis entry. It holds the rows created by CreateNewRpBasiseEntity, and
        /// DataChanged keeps it single-select.
        /// </summary>
        private static string FRPBASISE = "FRpBasise";
        // 返利政策对象字段列表——是否启用
        private static string FRPBASISE_ISCHECKED = "IsChecked";
        // 返利政策对象字段列表——单据类型
        private static string FRPBASISE_BILLTYPE = "BillType";

        //返利模式的属性明细标识
        private static string FRPPROPERTY = "FRpProperty";

        /// <summary>
        /// Set in OnInitialize from FRPBASISE. DataChanged walks its rows when one basis IsChecked
        /// box changes.
        /// </summary>
        private Entity basiseEntity;//返利模式基础单据体

        /// <summary>
        /// Set in OnInitialize from FRPPROPERTY. Used to read property rows by index and to count
        /// rows when trailing rows are removed.
        /// </summary>
        private Entity entryEntity;//返利模式的属性明细

        //默认选中的属性
        private List<string> defaultChecked = new List<string>(6);
        //默认锁定的属性
        private List<string> defaultLocked = new List<string>(6);
        //属性明细的行对应的属性，用于快速检索
        private Dictionary<string, int> EntryDictionary = new Dictionary<string, int>();

        #region 属性描述（常量）
        /// <summary>
        /// Description texts for property rows, each loaded once as a localized resource through
        /// ResManager.LoadKDString under the SCM subsystem. InitPropertyDes maps each text to its
        /// upper-case property key.
        /// </summary>
        private static string FGROUPNUMBER_DES =ResManager.LoadKDString("用于返利政策在同一周期的分组，每个分组代表一种具体返利实例，同一组的产品是可以进行组合返利政策的定义。", "0044170030007529", SubSystemType.SCM);
        private static string FRPCYCLEID_DES = ResManager.LoadKDString("根据表头的返利周期类型选择返利周期，如表头返利周期类型为月度，则返利周期为已维护的所有周期类型为月度的周期。", "0044170030007530", SubSystemType.SCM);
        private static string FMATERIALGROUPID_DES = ResManager.LoadKDString("用于按产品分类定义返利政策", "0044170030007531", SubSystemType.SCM);
        private static string FMATERIALID_DES = ResManager.LoadKDString("用于按产品定义返利政策", "0044170030007532", SubSystemType.SCM);
        private static string FMATERIALNAME_DES = ResManager.LoadKDString("勾选物料编码后自动选中，在定义返利政策时根据物料编码携带物料名称。", "0044170030007532", SubSystemType.SCM);
        private static string FMATERIALMODEL_DES = ResManager.LoadKDString("勾选物料编码后自动选中，在定义返利政策时根据物料编码携带规格型号。", "0044170030007532", SubSystemType.SCM);
        private static string FUNITID_DES = ResManager.LoadKDString("勾选物料编码后自动选中，在定义返利政策时根据物料编码携带计量单位。", "0044170030007532", SubSystemType.SCM);
        private static string FASSISTPROPERTYID_DES = ResManager.LoadKDString("用于按产品定义返利政策", "0044170030007532", SubSystemType.SCM);
        private static string FPURCHASEQTY_DES = ResManager.LoadKDString("用于定义返利政策-采购量返的数量条件。", "0044170030007533", SubSystemType.SCM);
        private static string FPURCHASEAMOUNT_DES = ResManager.LoadKDString("用于定义返利政策-采购量返的金额条件。", "0044170030007534", SubSystemType.SCM);
        private static string FTARGETQTY_DES = ResManager.LoadKDString("用于定义返利政策的返利周期内的指标完成数量。", "0044170030007535", SubSystemType.SCM);
        private static string FTARGETAMOUNT_DES = ResManager.LoadKDString("用于定义返利政策的返利周期内的指标完成金额。", "0044170030007536", SubSystemType.SCM);
        private static string FBASETARGETQTY_DES = ResManager.LoadKDString("用于定义返利的指标基本单位数量条件", "0044170030007537", SubSystemType.SCM);
        private static string FTARGETRATE_DES = ResManager.LoadKDString("用于定义返利政策的返利周期内的指标完成率条件。", "0044170030007538", SubSystemType.SCM);
        private static string FRPTYPE_DES = ResManager.LoadKDString("用于定义返利政策的返利方式", "0044170030007539", SubSystemType.SCM);
        private static string FPRESENTTYPE_DES = ResManager.LoadKDString("用于定义赠品返利政策，物料是否为赠品。", "0044170030007540", SubSystemType.SCM);
        private static string FENTRYPRESENTQTY_DES = ResManager.LoadKDString("用于定义买赠返利模式时赠品赠送数量。", "0044170030007541", SubSystemType.SCM);
        private static string FPRESENTCYCLENUM_DES = ResManager.LoadKDString("用于定义返利返还形式为返赠品时，赠送基数（如每买100个就赠送1个赠品，则基数为100）", "0044170030007542", SubSystemType.SCM);
        private static string FRPRATE_DES = ResManager.LoadKDString("根据折扣方式设置返利率。", "0044170030007543", SubSystemType.SCM);
        private static string FRPAMOUNT_DES = ResManager.LoadKDString("根据折扣方式设置单位返利额。", "0044170030007544", SubSystemType.SCM);
        private static string FREMARK_DES = ResManager.LoadKDString("用于定义返利政策时分录行填写备注信息。", "0044170030007545", SubSystemType.SCM);
        private static string FBASEPURCHASEQTY_DES = ResManager.LoadKDString("用于按产品定义返利政策，可不显示。", "0044170030007546", SubSystemType.SCM);
        private static string FBASEUNITID_DES = ResManager.LoadKDString("用于按产品定义返利政策，可不显示。", "0044170030007546", SubSystemType.SCM);
        private static string FBASEPRESENTQTY_DES = ResManager.LoadKDString("用于按产品定义返利政策，可不显示。", "0044170030007546", SubSystemType.SCM);

        /// <summary>
        /// Texts for the purchase-target and sales properties. InitPropertyDes upper-cases their
        /// keys so they match the computed field names.
        /// </summary>
        private static string FPurchaseTargetQty_DES = ResManager.LoadKDString("用于定义返利政策的返利周期内的指标完成数量。", "0044170030007535", SubSystemType.SCM);
        private static string FPurchaseTargetAmount_DES = ResManager.LoadKDString("用于定义返利政策的返利周期内的指标完成金额。", "0044170030007536", SubSystemType.SCM);
        private static string FSaleQty_DES = ResManager.LoadKDString("用于定义返利政策-销量返的数量条件。", "0044170030007535", SubSystemType.SCM);
        private static string FSaleAmount_DES = ResManager.LoadKDString("用于定义返利政策-销量返的金额条件。", "0044170030007535", SubSystemType.SCM);
        private static string FPurchaseTargetRate_DES = ResManager.LoadKDString("用于定义返利政策的返利周期内的指标完成率条件。", "0044170030007538", SubSystemType.SCM);
        private static string FBaseSaleQty_DES = ResManager.LoadKDString("用于定义返利政策的返利周期内的基本销售数量。", "0044170030007535", SubSystemType.SCM);
        private static string FBasePurchaseTargetQty_DES = ResManager.LoadKDString("用于定义返利政策的返利周期内的基本销售数量。", "0044170030007535", SubSystemType.SCM);
        #endregion

        /// <summary>
        /// 重写数据绑定完成后，确认焦点定位
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // CreateNewPolicyItemEntity fills the map on a new bill. The map is rebuilt from the
            // saved rows' Seq values only when it is still empty, as for a bill loaded from
            // storage.
            if (EntryDictionary.Count == 0)
            {
                //重置分录与行的对应关系
                ResetEntryDictionary();
            }
            //锁定默认行
            LockedDefaultField();
            //触发返利方式的值更新事件
            View.InvokeFieldUpdateService("FRpWayId", 0);
            
            
        }
        /// <summary>
        /// 重写新建时系统将属性相应字段放入返利属性表，同时将返利基础的分录新增3行。
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            // For any other creation path the three entries are filled here.
            // CreateNewPolicyItemEntity also fills EntryDictionary, so AfterBindData then skips
            // its rebuild.
            if (!View.OpenParameter.CreateFrom.Equals(CreateFrom.Change))//不是基于上游的拷贝
            {
                //填充返利属性
                CreateNewPolicyItemEntity();
                // Two object-type rows follow, then three basis rows. Each helper adds rows to the
                // data collection and refreshes its own entry view.
                CreateNewRpModeObjEntity();
                //填充返利基础
                CreateNewRpBasiseEntity();
            }
        }

        public override void AfterLoadData(EventArgs e)
        {
            base.AfterLoadData(e);
        }
        /// <summary>
        /// 根据返利方式过滤返利类型
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // The key is compared upper-cased, so any casing of FRpWayId matches.
            if (e.FieldKey.ToUpperInvariant() == "FRPWAYID")
            {
                // The list is narrowed only when a return type is chosen; with none, the F7 list
                // is not filtered by type.
                DynamicObject rpReturnType = Model.GetValue("FRPReturnTypeID") as DynamicObject;
                if (rpReturnType != null)
                {
                    string filter = string.Format(" FRPTYPEID = {0}", Convert.ToInt64(rpReturnType["Id"]));
                    // Appends to any filter already set, joined with And. Example: return type Id
                    // 5 with an existing filter X gives "X And  FRPTYPEID = 5".
                    e.ListFilterParameter.Filter += string.IsNullOrEmpty(e.ListFilterParameter.Filter) ? filter : " And " + filter;
                }
            }
        }
        /// <summary>
        /// 根据返利方式过滤返利类型
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e)
        {
            base.BeforeSetItemValueByNumber(e);
            // Same rule as BeforeF7Select, applied to values entered by number, so typing a number
            // is held to the same type restriction as the F7 list.
            switch (e.BaseDataFieldKey.ToUpperInvariant())
            {
                case "FRPWAYID":
                    DynamicObject rpReturnType = Model.GetValue("FRPReturnTypeID") as DynamicObject;
                    if (rpReturnType != null)
                    {
                        string filter = string.Format(" FRPTYPEID = {0}", Convert.ToInt64(rpReturnType["Id"]));
                        e.Filter += string.IsNullOrEmpty(e.Filter) ? filter : " AND " + filter;
                    }
                    break;
            }
        }

        #region 自定义方法

        /// <summary>
        /// 新建一个返利属性，我们默认将前6个返利属性定义为必须有的属性定义
        /// </summary>
        private void CreateNewPolicyItemEntity()
        {
            // Property rows mirror the item entry of the NORTEDOR_LS_RPPOLICY form, read from that
            // form's metadata rather than from this bill.
            var form = MetaDataServiceHelper.GetFormMetaData(this.Context, "NORTEDOR_LS_RPPOLICY");
            var entry = form.BusinessInfo.GetEntryEntity(FRPPOLICY_FRPPOLICYITEMENTITY);
            //根据清单描述的要求，加载默认描述
            var propertyDesDictionary = new Dictionary<string, string>();
            // Keys are upper-case names, so a description is found only when the computed field
            // name is in upper case.
            InitPropertyDes(propertyDesDictionary);
            //单据体的字段数目
            var entryCount = entry.Fields.Count();
            //获取排序后的所有非隐藏字段
            var sortedControls = form.GetLayoutInfo().GetEntryEntityAppearance(FRPPOLICY_FRPPOLICYITEMENTITY).Layoutinfo.Controls;
            FieldAppearance fieldAppearance = null;
            Field field = null;
            //创建新的分录行数目
            Model.BatchCreateNewEntryRow(FRPPROPERTY, entryCount);
            int rowIndex = 0;
            string tmpFieldName = null;
            string tmpFieldCaption = null;
            // Cleared so a repeat call does not hit duplicate keys on Add.
            EntryDictionary.Clear();

            foreach (ControlAppearance sorted in sortedControls)
            {
                fieldAppearance = (FieldAppearance)sorted;
                field = fieldAppearance.Field;
                // Caption text for the user's locale LCID, stored as the row's display name.
                tmpFieldCaption = (string)new LocaleValue(field.Name.ToString(), this.Context.UserLocale.LCID);
                tmpFieldName = field.FieldName;
                if (field.ControlField != null)
                {
                    // Fields with a ControlField use F plus the upper-cased property name instead
                    // of FieldName. Example: PropertyName RpType gives FRPTYPE.
                    tmpFieldName = "F" + field.PropertyName.ToUpper();
                }
                //跳过特殊字段
                if (tmpFieldName.ToUpper().StartsWith("FBASE") ||
                    tmpFieldName.Equals("FASSISTPROPERTYID"))
                {
                    // Deleting the row at rowIndex shifts later rows up, and rowIndex is not
                    // advanced, so the next field fills the same slot. The FBASE test ignores
                    // case; the FASSISTPROPERTYID test is exact. Example: 10 fields with 2 skipped
                    // leave 8 filled rows at indexes 0 to 7.
                    Model.DeleteEntryRow(FRPPROPERTY, rowIndex);
                    continue;
                }
                Model.SetValue("FProperty", tmpFieldName, rowIndex);
                Model.SetValue("FPropertyName", tmpFieldCaption, rowIndex);
                //插入描述
                if (propertyDesDictionary.ContainsKey(tmpFieldName))
                {
                    Model.SetValue("FDescription", propertyDesDictionary[tmpFieldName], rowIndex);
                }
                //从属性中确定是否默认启用
                if (defaultChecked.Contains(tmpFieldName))
                {
                    // A row starts shown only if its exact name is in defaultChecked; every other
                    // row starts hidden.
                    Model.SetValue("FIsShow", true, rowIndex);
                }
                else
                {
                    Model.SetValue("FIsShow", false, rowIndex);
                }
                //添加到分录对应索引表
                EntryDictionary.Add(tmpFieldName, rowIndex);
                // EntryDictionary.Add above throws if two fields produce the same name. rowIndex
                // counts only kept rows, so it always equals the next unfilled slot.
                rowIndex++;
            }
            //删除多余的分录
            for (int i = Model.GetEntityDataObject(this.entryEntity).Count - 1; i >= rowIndex; i--)
            {
                // Removes rows past the last filled index, for example when the layout has fewer
                // controls than the entity has fields. Counts down so the indexes stay valid while
                // deleting, and relies on entryEntity from OnInitialize.
                Model.DeleteEntryRow(FRPPROPERTY, i);
            }
        }

        /// <summary>
        /// 新建基础成功后，将新增三行并填充。
        /// </summary>

        private void CreateNewRpBasiseEntity()
        {
            //根据分录的标识loadKey获取新分录的实体（返利模式），
            var form = MetaDataServiceHelper.GetFormMetaData(this.Context, "NORTEDOR_LS_RPMode");
            // The basis entity comes from this form's own metadata under FRPBASISE.
            var rpBasiseEntity = form.BusinessInfo.GetEntryEntity(FRPBASISE); 
            //获取model层的，视图层上的数据
            var dataCollection = Model.GetEntityDataObject(rpBasiseEntity);
            // 依次新增行数据
            for (int i = 1; i <= 3; i++)
            {
                //创建一行带有类型的动态对象
                var dynamicObject = new DynamicObject(rpBasiseEntity.DynamicObjectType);
                //给动态对象赋值。传入新的动态对象，行的索引。直接在动态对象上操作赋值
                dynamicObject[FRPBASISE_ISCHECKED] = i == 1;
                // Rows get BillType "1" to "3", and only row "1" starts checked, which matches the
                // single-select rule DataChanged enforces later.
                dynamicObject[FRPBASISE_BILLTYPE] = Convert.ToString(i);
                // Rows go straight into the model's collection rather than through Model.SetValue.
                dataCollection.Add(dynamicObject);
            }
            // Needed so the directly added rows appear in the grid.
            View.UpdateView(FRPBASISE);
        }

        /// <summary>
        /// 新建返利政策对象，将新增两行并填充
        /// </summary>

        private void CreateNewRpModeObjEntity()
        {
            //根据分录的标识loadKey获取新分录的实体（返利模式），
            var form = MetaDataServiceHelper.GetFormMetaData(this.Context, "NORTEDOR_LS_RPMode");
            // The mode-object entity is read from this form's metadata, as for the basis entry.
            var rpModeObjEntity = form.BusinessInfo.GetEntryEntity(FRPMODEOBJ);
            //获取model层的，视图层上的数据
            var dataCollection = Model.GetEntityDataObject(rpModeObjEntity);
            // 依次新增行数据
            for (int i = 1; i <= 2; i++)
            {
                //创建一行带有类型的动态对象
                var dynamicObject = new DynamicObject(rpModeObjEntity.DynamicObjectType);
                //给动态对象赋值。传入新的动态对象，行的索引。直接在动态对象上操作赋值
                dynamicObject[FRPMODEOBJ_RPOBJECTTYPE] = Convert.ToString(i);
                // Both object-type rows, RpObjType "1" and "2", start enabled; nothing in this
                // class makes them exclusive.
                dynamicObject[FRPMODEOBJ_ISCHECKED] = true;
                dataCollection.Add(dynamicObject);
            }
            // Refreshes the grid so the directly added rows are shown.
            View.UpdateView(FRPMODEOBJ);
        }
        /// <summary>
        /// 当表头的值改变时应该触发的事件，考虑到表头表身变动的问题
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            // Field keys are compared upper-cased; changes to any other field fall to default and
            // are ignored.
            string tmpKey = e.Field.Key.ToUpperInvariant();
            switch (tmpKey)
            {
                //如果属性明细的显示选项变动，那么需要锁定数据相应行相关UI
                case "FISSHOW":
                    bool isShow = Convert.ToBoolean(e.NewValue);
                    // Reads the changed row from the property entry to learn which property its
                    // checkbox belongs to.
                    DynamicObject propertyRow = this.Model.GetEntityDataObject(this.entryEntity, e.Row);
                    string prop = propertyRow["Property"] as string;//返利属性字段
                    // LockEntryProperty sets other rows' FIsShow through Model.SetValue, which can
                    // raise this handler again for those rows. Nested calls that set a row to
                    // false return before the exclusion rules.
                    LockEntryProperty(prop, isShow);
                    break;
                //如果返利政策对象的启用选项有变动，那么对于返利模式基础需要单选
                case "FBASISEISCHECKED":
                    bool isChecked = Convert.ToBoolean(e.NewValue);
                    // Uses the basis entity cached in OnInitialize.
                    var collection = this.Model.GetEntityDataObject(this.basiseEntity);
                    int rowIndex = 0;
                    foreach (DynamicObject basisRow in collection)
                    {
                        // The changed row takes the new value and every other row becomes false.
                        // Example: with three rows, checking index 1 gives false, true, false;
                        // unchecking it leaves all three false.
                        basisRow["IsChecked"] = rowIndex++ == e.Row ? isChecked : false;
                    }
                    // The flags are written on the row objects directly, so the view is refreshed
                    // to show them.
                    View.UpdateView(FRPBASISE);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 初始化默认选项和默认锁定的属性列表
        /// </summary>
        /// <param name="checkedList"></param>
        /// <param name="lockedList"></param>
        private void InitDefaultList(List<string> checkedList, List<string> lockedList)
        {
            // Upper-case names of rows that start shown on a new bill. CreateNewPolicyItemEntity
            // compares its computed names against these exactly.
            checkedList.Add("FGROUPNUMBER");
            checkedList.Add("FRPCYCLEID");
            checkedList.Add("FMATERIALID");
            checkedList.Add("FMATERIALNAME");
            checkedList.Add("FMATERIALMODEL");
            checkedList.Add("FPURCHASEQTY");
            //进销返 采购量返 销量返
            checkedList.Add("FPURCHASEAMOUNT");
            checkedList.Add("FRPTYPE");
            checkedList.Add("FUNITID");
            checkedList.Add("FENTRYPRESENTQTY");
            checkedList.Add("FPRESENTCYCLENUM");
            checkedList.Add("FRPAMOUNT");
            checkedList.Add("FRPRATE");
            checkedList.Add("FPRESENTTYPE");
            // Rows whose checkbox LockedDefaultField disables on bind. FTARGETRATE and
            // FPURCHASETARGETRATE are not in the checked list, so they start hidden and are
            // changed only by LockEntryProperty.
            lockedList.Add("FRPCYCLEID");
            lockedList.Add("FRPTYPE");
            lockedList.Add("FGROUPNUMBER");
            lockedList.Add("FMATERIALNAME");
            lockedList.Add("FMATERIALMODEL");
            lockedList.Add("FUNITID");
            lockedList.Add("FENTRYPRESENTQTY");
            lockedList.Add("FPRESENTCYCLENUM");
            lockedList.Add("FTARGETRATE");
            lockedList.Add("FPurchaseTargetRate".ToUpper());
        }

        /// <summary>
        /// 初始化属性描述字典
        /// </summary>
        /// <param name="PropertyDesDictionary"></param>
        private void InitPropertyDes(Dictionary<string, string> PropertyDesDictionary)
        {
            // Dictionary.Add throws on a duplicate key, so each property name may appear only once
            // here.
            PropertyDesDictionary.Add("FGROUPNUMBER", FGROUPNUMBER_DES);
            PropertyDesDictionary.Add("FRPCYCLEID", FRPCYCLEID_DES);
            PropertyDesDictionary.Add("FMATERIALGROUPID", FMATERIALGROUPID_DES);
            PropertyDesDictionary.Add("FMATERIALID", FMATERIALID_DES);
            PropertyDesDictionary.Add("FMATERIALNAME", FMATERIALNAME_DES);
            PropertyDesDictionary.Add("FMATERIALMODEL", FMATERIALMODEL_DES);
            PropertyDesDictionary.Add("FUNITID", FUNITID_DES);
            PropertyDesDictionary.Add("FASSISTPROPERTYID", FASSISTPROPERTYID_DES);
            PropertyDesDictionary.Add("FPURCHASEQTY", FPURCHASEQTY_DES);
            PropertyDesDictionary.Add("FPURCHASEAMOUNT", FPURCHASEAMOUNT_DES);
            PropertyDesDictionary.Add("FTARGETQTY", FTARGETQTY_DES);
            PropertyDesDictionary.Add("FTARGETAMOUNT", FTARGETAMOUNT_DES);
            PropertyDesDictionary.Add("FBASETARGETQTY", FBASETARGETQTY_DES);
            PropertyDesDictionary.Add("FTARGETRATE", FTARGETRATE_DES);
            PropertyDesDictionary.Add("FRPTYPE", FRPTYPE_DES);
            PropertyDesDictionary.Add("FPRESENTTYPE", FPRESENTTYPE_DES);
            PropertyDesDictionary.Add("FENTRYPRESENTQTY", FENTRYPRESENTQTY_DES);
            PropertyDesDictionary.Add("FPRESENTCYCLENUM", FPRESENTCYCLENUM_DES);
            PropertyDesDictionary.Add("FRPRATE", FRPRATE_DES);
            PropertyDesDictionary.Add("FRPAMOUNT", FRPAMOUNT_DES);
            PropertyDesDictionary.Add("FREMARK", FREMARK_DES);
            PropertyDesDictionary.Add("FBASEPURCHASEQTY", FBASEPURCHASEQTY_DES);
            PropertyDesDictionary.Add("FBASEUNITID", FBASEUNITID_DES);
            PropertyDesDictionary.Add("FBASEPRESENTQTY", FBASEPRESENTQTY_DES);

            // Mixed-case names are upper-cased so these keys match the names computed in
            // CreateNewPolicyItemEntity.
            PropertyDesDictionary.Add("FPurchaseTargetQty".ToUpper(), FPurchaseTargetQty_DES);
            PropertyDesDictionary.Add("FPurchaseTargetAmount".ToUpper(), FPurchaseTargetAmount_DES);
            PropertyDesDictionary.Add("FSaleQty".ToUpper(), FSaleQty_DES);
            PropertyDesDictionary.Add("FSaleAmount".ToUpper(), FSaleAmount_DES);
            PropertyDesDictionary.Add("FPurchaseTargetRate".ToUpper(), FPurchaseTargetRate_DES);
            PropertyDesDictionary.Add("FBaseSaleQty".ToUpper(), FBaseSaleQty_DES);
            PropertyDesDictionary.Add("FBasePurchaseTargetQty".ToUpper(), FBasePurchaseTargetQty_DES);
        }

        /// <summary>
        /// 锁定分录的默认行
        /// </summary>
        private void LockedDefaultField()
        {
            // With no rows mapped there is nothing to lock.
            if (EntryDictionary.Count > 0)
            {
                DynamicObject rpPolicyItem = null;
                //设置默认锁定的属性行的显示选项不可编辑
                foreach (var field in defaultLocked)
                {
                    // The indexer throws KeyNotFoundException if a locked name has no row, so
                    // every defaultLocked name must exist in the property entry.
                    rpPolicyItem = this.Model.GetEntityDataObject(this.entryEntity, EntryDictionary[field]);
                    if (rpPolicyItem != null)
                    {
                        // Disables only the row's FIsShow checkbox in the view, under the
                        // OnLoadStatus key. LockEntryProperty still changes these values through
                        // the model.
                        this.View.StyleManager.SetEnabled("FIsShow", rpPolicyItem, "OnLoadStatus", false);
                    }
                }
            }
        }

        /// <summary>
        /// 根据分录行属性，设置其它行的是否启用选项
        /// </summary>
        /// <param name="rowProperty">选项分录行对应的属性字符串</param>
        /// <param name="isChecked">选项的启用（如未选中则为false）</param>
        private void LockEntryProperty(string rowProperty, bool isChecked)
        {
            //物料编码的启用选项与物料名称、规格是连带的
            if (rowProperty.ToUpper().Equals("FMATERIALID"))
            {
                // Material code drives name, model and unit, and all three follow its new value
                // either way. rowProperty must not be null, since ToUpper is called on it.
                this.Model.SetValue("FIsShow", isChecked, EntryDictionary["FMATERIALNAME"]);
                this.Model.SetValue("FIsShow", isChecked, EntryDictionary["FMATERIALMODEL"]);
                this.Model.SetValue("FIsShow", isChecked, EntryDictionary["FUNITID"]);
            }
            //买赠选项选择界面
            if (rowProperty.ToUpper().Equals("FPRESENTTYPE"))
            {
                // Present type drives present quantity and cycle count both ways. Checking it also
                // turns on material code, name, model and unit, but unchecking it leaves those
                // four alone.
                this.Model.SetValue("FIsShow", isChecked, EntryDictionary["FENTRYPRESENTQTY"]);
                this.Model.SetValue("FIsShow", isChecked, EntryDictionary["FPRESENTCYCLENUM"]);
                if (isChecked)
                {
                    this.Model.SetValue("FIsShow", isChecked, EntryDictionary["FMATERIALID"]);
                    this.Model.SetValue("FIsShow", isChecked, EntryDictionary["FMATERIALNAME"]);
                    this.Model.SetValue("FIsShow", isChecked, EntryDictionary["FMATERIALMODEL"]);
                    this.Model.SetValue("FIsShow", isChecked, EntryDictionary["FUNITID"]);

                }
            }
            //取消选中不触发互斥规则
            if (!isChecked)
            {
                // The exclusion rules below act only when a row is turned on.
                return;
            }
            //判断如果（销售）目标数量、金额（指标控制）被选中，那么锁定（销售）目标完成数量、金额的属性选项不能被选中,不锁定目标完成率
            if (rowProperty.ToUpper().Equals("FTARGETQTY") || rowProperty.ToUpper().Equals("FTARGETAMOUNT"))
            {
                // Goes on only if either target quantity or target amount is currently shown.
                bool allShowIsChecked = Convert.ToBoolean(this.Model.GetValue("FIsShow", EntryDictionary["FTARGETQTY"])) == true
                    || Convert.ToBoolean(this.Model.GetValue("FIsShow", EntryDictionary["FTARGETAMOUNT"])) == true;
                if (!allShowIsChecked)
                {
                    // Returning ends the method; no later group can match this property anyway.
                    return;
                }
                // Target group turns on the target rate and clears the purchase, purchase-target
                // and sale rows, so only one condition group stays shown.
                this.Model.SetValue("FIsShow", true, EntryDictionary["FTARGETRATE"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPURCHASEQTY"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPURCHASEAMOUNT"]);
                //先清空别的条件
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPurchaseTargetQty".ToUpper()]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPurchaseTargetAmount".ToUpper()]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPurchaseTargetRate".ToUpper()]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FSaleQty".ToUpper()]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FSaleAmount".ToUpper()]);
            }
            //判断如果（采购）金额、数量（定义返利）被选中，那么锁定（销售）目标完成数量、金额的属性选项不能被选中
            if (rowProperty.ToUpper().Equals("FPURCHASEQTY") || rowProperty.ToUpper().Equals("FPURCHASEAMOUNT"))
            {
                // Purchase group proceeds only if purchase quantity or amount is shown.
                bool allPurchaseIsChecked = Convert.ToBoolean(this.Model.GetValue("FIsShow", EntryDictionary["FPURCHASEQTY"])) == true
                    || Convert.ToBoolean(this.Model.GetValue("FIsShow", EntryDictionary["FPURCHASEAMOUNT"])) == true;
                if (!allPurchaseIsChecked)
                {
                    return;
                }
                // Clears the target, purchase-target and sale rows; no rate row is turned on.
                this.Model.SetValue("FIsShow", false, EntryDictionary["FTARGETQTY"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FTARGETAMOUNT"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FTARGETRATE"]);
                //先清空别的条件
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPurchaseTargetQty".ToUpper()]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPurchaseTargetAmount".ToUpper()]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPurchaseTargetRate".ToUpper()]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FSaleQty".ToUpper()]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FSaleAmount".ToUpper()]);
            }
            // Sale group proceeds only if sale quantity or amount is shown.
            if (rowProperty.ToUpper().Equals("FSaleQty".ToUpper()) || rowProperty.ToUpper().Equals("FSaleAmount".ToUpper()))
            {
                bool allPurchaseIsChecked = Convert.ToBoolean(this.Model.GetValue("FIsShow", EntryDictionary["FSaleQty".ToUpper()])) == true
                    || Convert.ToBoolean(this.Model.GetValue("FIsShow", EntryDictionary["FSaleAmount".ToUpper()])) == true;
                if (!allPurchaseIsChecked)
                {
                    return;
                }
                // Clears the target, purchase and purchase-target rows, including both rate rows.
                this.Model.SetValue("FIsShow", false, EntryDictionary["FTARGETRATE"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPURCHASEQTY"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPURCHASEAMOUNT"]);
                //先清空别的条件
                this.Model.SetValue("FIsShow", false, EntryDictionary["FTARGETQTY"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FTARGETAMOUNT"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPurchaseTargetQty".ToUpper()]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPurchaseTargetAmount".ToUpper()]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPurchaseTargetRate".ToUpper()]);
            }
            // Purchase-target group proceeds only if its quantity or amount is shown.
            if (rowProperty.ToUpper().Equals("FPurchaseTargetQty".ToUpper()) || rowProperty.ToUpper().Equals("FPurchaseTargetAmount".ToUpper()))
            {
                bool allPurchaseIsChecked = Convert.ToBoolean(this.Model.GetValue("FIsShow", EntryDictionary["FPurchaseTargetAmount".ToUpper()])) == true
                    || Convert.ToBoolean(this.Model.GetValue("FIsShow", EntryDictionary["FPurchaseTargetQty".ToUpper()])) == true;
                if (!allPurchaseIsChecked)
                {
                    return;
                }
                // Turns on FPURCHASETARGETRATE and clears the target, purchase and sale rows.
                // Example: with FPURCHASEQTY shown, checking FPURCHASETARGETQTY sets FPURCHASEQTY
                // to false.
                this.Model.SetValue("FIsShow", true, EntryDictionary["FPurchaseTargetRate".ToUpper()]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FTARGETQTY"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FTARGETAMOUNT"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FTARGETRATE"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPURCHASEQTY"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FPURCHASEAMOUNT"]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FSaleQty".ToUpper()]);
                this.Model.SetValue("FIsShow", false, EntryDictionary["FSaleAmount".ToUpper()]);
            }
        }

        /// <summary>
        /// 插件初始化
        /// </summary>
        /// <param name="e">插件参数</param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            // Later handlers depend on the name lists and cached entities set after this call.
            base.OnInitialize(e);

            //设置默认选中和默认锁定
            InitDefaultList(defaultChecked, defaultLocked);
            //获取返利属性单据体
            entryEntity = this.Model.BillBusinessInfo.GetEntity(FRPPROPERTY);
            //获取返利基础单据体
            basiseEntity = this.Model.BillBusinessInfo.GetEntity(FRPBASISE);
        }
        /// <summary>
        /// 重置分录与行的对应关系
        /// </summary>
        private void ResetEntryDictionary()
        {
            // Reads the saved property rows through the bill object's RPModeEntry property; if it
            // is missing or empty, the map stays empty and nothing gets locked.
            var properties = View.Model.DataObject["RPModeEntry"] as DynamicObjectCollection;
            if (properties != null && properties.Count > 0)
            {
                foreach (DynamicObject item in properties)
                {
                    // Seq is one-based, so Seq 3 maps to index 2. A repeated Property value makes
                    // Add throw.
                    EntryDictionary.Add(Convert.ToString(item["Property"]), Convert.ToInt32(item["Seq"]) - 1);
                }
            }
        }
        #endregion
    }
}
