// Stand-in for the Kingdee K3 Cloud BOS platform: the plug-in base classes whose events the host
// calls, in BOS order (see Forms.cs).
using System;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args.WizardForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract class AbstractDynamicFormPlugIn
    {
        public DynamicFormView View { get; internal set; }
        public DynamicFormModel Model => View?.Model;
        public Context Context => View.Context;

        public virtual void PreOpenForm(PreOpenFormEventArgs e) { }
        public virtual void OnInitialize(InitializeEventArgs e) { }
        public virtual void AfterCreateNewData(EventArgs e) { }
        public virtual void AfterLoadData(EventArgs e) { }
        public virtual void OnLoad(EventArgs e) { }
        public virtual void AfterBindData(EventArgs e) { }
        public virtual void BeforeUpdateValue(BeforeUpdateValueEventArgs e) { }
        public virtual void DataChanged(DataChangedEventArgs e) { }
        public virtual void BeforeF7Select(BeforeF7SelectEventArgs e) { }
        public virtual void BeforeSetItemValueByNumber(BeforeSetItemValueByNumberArgs e) { }
        public virtual void BarItemClick(BarItemClickEventArgs e) { }
        public virtual void AfterBarItemClick(AfterBarItemClickEventArgs e) { }
        public virtual void EntryBarItemClick(BarItemClickEventArgs e) { }
        public virtual void AfterEntryBarItemClick(AfterBarItemClickEventArgs e) { }
        public virtual void ButtonClick(ButtonClickEventArgs e) { }
        public virtual void AfterButtonClick(AfterButtonClickEventArgs e) { }
        public virtual void BeforeDoOperation(BeforeDoOperationEventArgs e) { }
        public virtual void AfterDoOperation(AfterDoOperationEventArgs e) { }
        public virtual void BeforeSave(BeforeSaveEventArgs e) { }
        public virtual void AfterSave(AfterSaveEventArgs e) { }
        public virtual void AfterCreateNewEntryRow(CreateNewEntryEventArgs e) { }
        public virtual void AfterCopyRow(AfterCopyRowEventArgs e) { }
        public virtual void AfterCopyData(CopyDataEventArgs e) { }
        public virtual void OnShowConvertOpForm(ShowConvertOpFormEventArgs e) { }
    }
}

namespace Kingdee.BOS.Core.Bill.PlugIn
{
    public abstract class AbstractBillPlugIn : DynamicForm.PlugIn.AbstractDynamicFormPlugIn { }
}

namespace Kingdee.BOS.Core.CommonFilter.PlugIn
{
    public abstract class AbstractCommonFilterPlugIn : DynamicForm.PlugIn.AbstractDynamicFormPlugIn { }
}

namespace Kingdee.BOS.Core.List.PlugIn
{
    public abstract class AbstractListPlugIn : DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        public ListModel ListModel => ((ListView)View).ListModel;
        public virtual void PrepareFilterParameter(FilterArgs e) { }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.WizardForm
{
    public abstract class AbstractWizardFormPlugIn : DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        public virtual void WizardStepChanging(WizardStepChangingEventArgs e) { }
        public virtual void WizardStepChanged(WizardStepChangedEventArgs e) { }
    }
}

namespace Kingdee.BOS.Core
{
    public class ExtendedDataEntity
    {
        public DynamicObject DataEntity { get; internal set; }
    }

    public class ExtendedDataEntitySet
    {
        internal ExtendedDataEntity[] Heads;
        /// <summary>
        /// In this stub only the key FBillHead gives data, the heads. Any other entity key gives an
        /// empty array, whereas the platform also returns extended entities for entry keys such as
        /// an entry table's key.
        /// </summary>
        public ExtendedDataEntity[] FindByEntityKey(string entityKey) => entityKey == "FBillHead" ? Heads : new ExtendedDataEntity[0];
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn.Args
{
    public class GetSourceDataEventArgs : EventArgs
    {
        public DynamicObjectCollection SourceData { get; internal set; }
    }

    public class GetDrawSourceDataEventArgs : EventArgs
    {
        public DynamicObjectCollection SourceData { get; internal set; }
    }

    public class AfterConvertEventArgs : EventArgs
    {
        public ExtendedDataEntitySet Result { get; internal set; }
        public BusinessInfo TargetBusinessInfo { get; internal set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.ConvertElement.PlugIn
{
    public abstract class AbstractConvertPlugIn
    {
        public Context Context { get; internal set; }
        public virtual void OnGetSourceData(GetSourceDataEventArgs e) { }
        public virtual void OnGetDrawSourceData(GetDrawSourceDataEventArgs e) { }
        public virtual void AfterConvert(AfterConvertEventArgs e) { }
    }
}
