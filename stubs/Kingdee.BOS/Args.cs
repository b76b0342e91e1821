// Stand-in for the Kingdee K3 Cloud BOS platform: the event arguments, show parameters, messages
// and controls of forms as the plug-ins use them.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.CommonFilter
{
    public interface IRegularFilterParameter
    {
        string Filter { get; set; }
    }

    internal class RegularFilterParameter : IRegularFilterParameter
    {
        public string Filter { get; set; } = "";
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public enum ShowType { Default, Floating, Modal, Embbed }
    public enum MessageBoxType { Notice, Advise, Error, Warning }
    public enum MessageBoxOptions { OK, YesNo, OKCancel }
    public enum MessageBoxResult { None, OK, Yes, No, Cancel }

    public class OpenStyle
    {
        public ShowType ShowType { get; set; }
        public string TagetKey { get; set; }
    }

    public class FormShowParameter
    {
        public string FormId { get; set; }
        public string PageId { get; set; }
        public string ParentPageId { get; set; }
        public OpenStyle OpenStyle { get; } = new OpenStyle();
        public Dictionary<string, object> CustomComplexParams { get; } = new Dictionary<string, object>();
        public CreateFrom CreateFrom { get; set; }
        public OperationStatus Status { get; set; }
        public object GetCustomParameter(string key) => CustomComplexParams.TryGetValue(key, out var v) ? v : null;
        public Dictionary<string, object> GetCustomParameters() => CustomComplexParams;
    }

    public class DynamicFormShowParameter : FormShowParameter { }

    public class FormResult
    {
        public object ReturnData { get; set; }
    }

    /// <summary>A message the form showed; a message box with a callback waits for the caller's answer.</summary>
    public class ViewMessage
    {
        public MessageBoxType Type { get; internal set; }
        public string Text { get; internal set; }
        public string Title { get; internal set; }
        public MessageBoxOptions Options { get; internal set; }
        internal Action<MessageBoxResult> Callback;
        public bool Waiting => Callback != null;
        public override string ToString() => $"[{Type}] {Text}";
    }

    /// <summary>Row- and field-level enabled states set by the plug-ins.</summary>
    public class StyleManager
    {
        internal readonly Dictionary<(string, DynamicObject), bool> Enabled = new Dictionary<(string, DynamicObject), bool>();
        public void SetEnabled(string key, DynamicObject row, string tag, bool enabled) => Enabled[(key.ToUpperInvariant(), row)] = enabled;
        public void SetEnabled(string key, string tag, bool enabled) => Enabled[(key.ToUpperInvariant(), null)] = enabled;
        public bool IsEnabled(string key, DynamicObject row = null)
            => (!Enabled.TryGetValue((key.ToUpperInvariant(), row), out var r) || r) && (!Enabled.TryGetValue((key.ToUpperInvariant(), null), out var h) || h);
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel
{
    public class Control
    {
        public string Key { get; internal set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
    }

    public class SplitContainer : Control
    {
        public bool FirstPanelHidden { get; private set; }
        public void HideFirstPanel(bool hide) => FirstPanelHidden = hide;
    }

    public class FieldEditor : Control
    {
        public object Value { get; private set; }
        public void SetValue(object value) => Value = value;
    }
}

namespace Kingdee.BOS.Core.Bill
{
    public class BillShowParameter : DynamicFormShowParameter
    {
        public object PKey { get; set; }
    }
}

namespace Kingdee.BOS.Core.List
{
    public class ListShowParameter : DynamicFormShowParameter
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool MultiSelect { get; set; }
        public List<ExtJoinTableDescription> ExtJoinTables { get; } = new List<ExtJoinTableDescription>();
        public List<SqlParam> SqlParams { get; } = new List<SqlParam>();
    }

    public interface IListView
    {
        ListSelectedRowCollection SelectedRowsInfo { get; }
    }

    public class ListSelectedRowCollection
    {
        internal List<string> Keys = new List<string>();
        public string[] GetPrimaryKeyValues() => Keys.ToArray();
    }

    public class FilterParameter
    {
        public string StatusFilterString { get; set; }
    }

    public class ListModel
    {
        public FilterParameter FilterParameter { get; } = new FilterParameter();
    }
}

namespace Kingdee.BOS.Core.List.PlugIn.Args
{
    public class FilterArgs
    {
        public string FilterString { get; set; } = "";
        public string SortString { get; set; } = "";
    }
}

namespace Kingdee.BOS.Core.Bill.PlugIn.Args
{
    public class CopyDataEventArgs : EventArgs { }
    public class ShowConvertOpFormEventArgs : EventArgs { }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class PreOpenFormEventArgs : EventArgs
    {
        public PreOpenFormEventArgs(Context ctx, FormShowParameter p) { Context = ctx; OpenParameter = p; }
        public Context Context { get; }
        public FormShowParameter OpenParameter { get; }
        public bool Cancel { get; set; }
        public string CancelMessage { get; set; }
    }

    public class InitializeEventArgs : EventArgs
    {
        public InitializeEventArgs(FormShowParameter p) { Paramter = p; }
        public FormShowParameter Paramter { get; }
    }

    public class DataChangedEventArgs : EventArgs
    {
        public DataChangedEventArgs(Field field, object newValue, object oldValue, int row) { Field = field; NewValue = newValue; OldValue = oldValue; Row = row; }
        public Field Field { get; }
        public object NewValue { get; }
        public object OldValue { get; }
        public int Row { get; }
    }

    public class BeforeUpdateValueEventArgs : EventArgs
    {
        public string Key { get; internal set; }
        public object Value { get; set; }
        public int Row { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class BeforeF7SelectEventArgs : EventArgs
    {
        public string FieldKey { get; internal set; }
        public int Row { get; internal set; }
        public IRegularFilterParameter ListFilterParameter { get; } = new RegularFilterParameter();
        public bool Cancel { get; set; }
    }

    public class BeforeSetItemValueByNumberArgs : EventArgs
    {
        public string BaseDataFieldKey { get; internal set; }
        public string Number { get; internal set; }
        public int Row { get; internal set; }
        public string Filter { get; set; } = "";
        public bool Cancel { get; set; }
    }

    public class BarItemClickEventArgs : EventArgs
    {
        public BarItemClickEventArgs(string key) { BarItemKey = key; }
        public string BarItemKey { get; }
        public bool Cancel { get; set; }
    }

    public class AfterBarItemClickEventArgs : EventArgs
    {
        public AfterBarItemClickEventArgs(string key) { BarItemKey = key; }
        public string BarItemKey { get; }
    }

    public class ButtonClickEventArgs : EventArgs
    {
        public ButtonClickEventArgs(string key) { Key = key; }
        public string Key { get; }
        public bool Cancel { get; set; }
    }

    public class AfterButtonClickEventArgs : EventArgs
    {
        public AfterButtonClickEventArgs(string key) { Key = key; }
        public string Key { get; }
    }

    public class FormOperation
    {
        public string Operation { get; internal set; }
        public override string ToString() => Operation;
    }

    public class DynamicFormOperation
    {
        public FormOperation FormOperation { get; internal set; }
    }

    public class BeforeDoOperationEventArgs : EventArgs
    {
        public DynamicFormOperation Operation { get; internal set; }
        public object[] Ids { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class AfterDoOperationEventArgs : EventArgs
    {
        public FormOperation Operation { get; internal set; }
        public IOperationResult OperationResult { get; internal set; }
    }

    public class BeforeSaveEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class AfterSaveEventArgs : EventArgs { }

    public class CreateNewEntryEventArgs : EventArgs
    {
        public Entity Entity { get; internal set; }
        public int Row { get; internal set; }
    }

    public class AfterCopyRowEventArgs : EventArgs
    {
        public string EntityKey { get; internal set; }
        public int Row { get; internal set; }
        public int NewRow { get; internal set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args.WizardForm
{
    public class WizardStep
    {
        public int WizardIndex { get; internal set; }
        public string Key { get; internal set; }
    }

    public class WizardStepChangingEventArgs : EventArgs
    {
        public WizardStep OldWizardStep { get; internal set; }
        public WizardStep NewWizardStep { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class WizardStepChangedEventArgs : EventArgs
    {
        public WizardStep OldWizardStep { get; internal set; }
        public WizardStep NewWizardStep { get; internal set; }
    }
}
