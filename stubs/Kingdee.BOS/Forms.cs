// Stand-in for the Kingdee K3 Cloud BOS platform: forms, their data model, lists and wizards. The
// host opens a form from its metadata, creates the plug-ins the metadata names and runs their
// events in BOS order: PreOpenForm, OnInitialize, AfterCreateNewData or AfterLoadData, OnLoad,
// AfterBindData (creating or loading the data, the model is in its initialising state:
// no DataChanged). The public members without a K3 counterpart are the user's part (edits, clicks,
// answers) for callers such as RebateHost and the tests; an exception thrown in an event during
// the user's action is shown as an error message and the form stays, as K3 does.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args.WizardForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn.WizardForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.DynamicForm
{
    public class DynamicFormModel
    {
        private readonly DynamicFormView view;
        private int initi;
        private readonly Dictionary<string, int> currentRows = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        internal DynamicFormModel(DynamicFormView view) { this.view = view; }

        public DynamicObject DataObject { get; internal set; }
        public BusinessInfo BusinessInfo => view.BusinessInfo;
        public BusinessInfo BillBusinessInfo => view.BusinessInfo;
        public FormShowParameter OpenParameter => view.OpenParameter;
        public string SubSytemId => "SCM";

        public void BeginIniti() => initi++;
        public void EndIniti() => initi--;

        internal Field Field(string key) => BusinessInfo.GetField(key) ?? throw new ArgumentException($"{view.OpenParameter.FormId} 没有字段 {key}");

        private DynamicObjectCollection Rows(Entity entity) => (DynamicObjectCollection)DataObject[entity.EntryName];

        internal int RowIndex(Entity entity, int row) => entity.IsHead ? 0 : row >= 0 ? row : GetEntryCurrentRowIndex(entity.Key);

        internal DynamicObject RowObject(Field f, int row)
        {
            if (f.Entity.IsHead) return DataObject;
            var rows = Rows(f.Entity);
            row = RowIndex(f.Entity, row);
            return row < rows.Count ? rows[row] : null;
        }

        private static object Comparable(Field f, DynamicObject obj)
        {
            var v = obj[f.IsBaseData ? f.PropertyName + "_Id" : f.PropertyName];
            return f.IsBaseData && Database.IsEmptyId(v) || v is string s && s == "" ? null : v;
        }

        public object GetValue(string key) => GetValue(key, -1);

        public object GetValue(string key, int row)
        {
            var f = Field(key);
            return RowObject(f, row)?[f.PropertyName];
        }

        public void SetValue(string key, object value) => SetValue(key, value, -1);

        public void SetValue(string key, object value, int row)
        {
            var f = Field(key);
            var obj = RowObject(f, row);
            if (obj == null) return;
            var old = Comparable(f, obj);
            if (f.IsBaseData)
            {
                var target = value as DynamicObject;
                if (target == null && !Database.IsEmptyId(value))
                    target = Database.Reference(view.Context, f, value);
                obj[f.PropertyName] = target;
                if (target == null) obj[f.PropertyName + "_Id"] = null;
            }
            else obj[f.PropertyName] = value;
            var now = Comparable(f, obj);
            if (initi == 0 && !Equals(old, now))
                view.Fire(p => p.DataChanged(new DataChangedEventArgs(f, now, old, RowIndex(f.Entity, row))));
        }

        public void SetItemValueByID(string key, object id, int row) => SetValue(key, id, row);

        public DynamicObjectCollection GetEntityDataObject(Entity entity) => entity.IsHead ? null : Rows(entity);

        public DynamicObject GetEntityDataObject(Entity entity, int row)
        {
            if (entity.IsHead) return DataObject;
            var rows = Rows(entity);
            return row >= 0 && row < rows.Count ? rows[row] : null;
        }

        public int GetEntryCurrentRowIndex(string key) => currentRows.TryGetValue(key, out var r) ? r : 0;

        internal void SetEntryCurrentRow(string key, int row) => currentRows[key] = row;

        internal static DynamicObject NewObject(Entity entity)
        {
            var obj = new DynamicObject(entity.DynamicObjectType);
            foreach (var f in entity.Fields.Where(f => f.DefaultValue != null)) obj[f.PropertyName] = f.DefaultValue;
            return obj;
        }

        public void CreateNewEntryRow(string key) => CreateNewEntryRow(BusinessInfo.GetEntity(key), -1);

        public void CreateNewEntryRow(Entity entity, int row)
        {
            var rows = Rows(entity);
            if (row < 0 || row > rows.Count) row = rows.Count;
            rows.Insert(row, NewObject(entity));
            Renumber();
            currentRows[entity.Key] = row;
            view.Fire(p => p.AfterCreateNewEntryRow(new CreateNewEntryEventArgs { Entity = entity, Row = row }));
        }

        public void BatchCreateNewEntryRow(string key, int count)
        {
            for (int i = 0; i < count; i++) CreateNewEntryRow(BusinessInfo.GetEntity(key), -1);
        }

        public void DeleteEntryRow(string key, int row)
        {
            var rows = Rows(BusinessInfo.GetEntity(key));
            if (row < 0 || row >= rows.Count) return;
            rows.RemoveAt(row);
            Renumber();
        }

        internal int CopyEntryRow(string key, int row)
        {
            var entity = BusinessInfo.GetEntity(key);
            var rows = Rows(entity);
            var copy = Clone(rows[row]);
            rows.Insert(row + 1, copy);
            Renumber();
            currentRows[entity.Key] = row + 1;
            return row + 1;
        }

        /// <summary>A copy of an object, keys cleared, references shared.</summary>
        internal static DynamicObject Clone(DynamicObject source)
        {
            var copy = new DynamicObject(source.DynamicObjectType);
            foreach (var p in source.DynamicObjectType.Properties.Where(p => p.Name != "Id"))
            {
                if (p.ItemType == null) { copy[p.Name] = source[p.Name]; continue; }
                var rows = (DynamicObjectCollection)copy[p.Name];
                foreach (var row in (DynamicObjectCollection)source[p.Name]) rows.Add(Clone(row));
            }
            return copy;
        }

        internal void Renumber()
        {
            foreach (var entity in BusinessInfo.Entrys.Where(e => !e.IsHead))
            {
                int seq = 0;
                foreach (var row in Rows(entity)) row["Seq"] = ++seq;
            }
        }
    }

    public class DynamicFormView
    {
        internal readonly FormMetadata Meta;
        internal List<AbstractDynamicFormPlugIn> PlugIns = new List<AbstractDynamicFormPlugIn>();
        internal Action<FormResult> CloseCallback;
        private readonly Dictionary<string, DynamicFormView> children = new Dictionary<string, DynamicFormView>();
        private readonly Dictionary<string, Control> controls = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);

        internal DynamicFormView(Context ctx, FormMetadata meta, FormShowParameter parameter)
        {
            Context = ctx;
            Meta = meta;
            OpenParameter = parameter;
            PageId = parameter.PageId ??= Guid.NewGuid().ToString();
            Model = new DynamicFormModel(this);
        }

        public Context Context { get; }
        public string PageId { get; }
        public FormShowParameter OpenParameter { get; }
        public DynamicFormModel Model { get; }
        public BusinessInfo BusinessInfo => Meta.BusinessInfo;
        public BusinessInfo BillBusinessInfo => Meta.BusinessInfo;
        public LayoutInfo LayoutInfo => Meta.GetLayoutInfo();
        public StyleManager StyleManager { get; } = new StyleManager();
        public List<ViewMessage> Messages { get; } = new List<ViewMessage>();
        /// <summary>Every ShowForm call, with the view the host opened for it (null when its metadata is unknown).</summary>
        public List<(FormShowParameter Parameter, DynamicFormView View)> ShownForms { get; } = new List<(FormShowParameter, DynamicFormView)>();
        /// <summary>True when PreOpenForm stopped the open; the message says why.</summary>
        public bool IsRefused { get; internal set; }
        public bool IsClosed { get; private set; }
        public DynamicFormView ParentFormView { get; internal set; }
        /// <summary>The form on top: the last form ShowForm opened that is still open (the form on top of it), else this one.</summary>
        public DynamicFormView Top => ShownForms.LastOrDefault(s => s.View != null && !s.View.IsRefused && !s.View.IsClosed).View?.Top ?? this;

        internal void Fire(Action<AbstractDynamicFormPlugIn> action)
        {
            foreach (var p in PlugIns.ToList()) action(p);
        }

        /// <summary>The user's action: an exception thrown in an event is shown as an error message, the form stays.</summary>
        internal T Guard<T>(Func<T> action)
        {
            try { return action(); }
            catch (Exception ex)
            {
                ShowErrMessage(ex.Message);
                return default;
            }
        }

        internal void Guard(Action action) => Guard(() => { action(); return true; });

        #region 插件调用的视图方法
        public Control GetControl(string key) => GetControl<Control>(key);

        public T GetControl<T>(string key) where T : Control, new()
        {
            if (!HasControl(key))
                throw new ArgumentException($"{Meta.Id} 没有控件 {key}");
            if (!controls.TryGetValue(key, out var c)) controls[key] = c = new T { Key = key };
            return (T)c;
        }

        public FieldEditor GetFieldEditor(string key, int row)
        {
            Model.Field(key);
            if (!controls.TryGetValue(key + "#" + row, out var c)) controls[key + "#" + row] = c = new FieldEditor { Key = key };
            return (FieldEditor)c;
        }

        /// <summary>
        /// In this stub, InvokeFieldUpdateService only checks that the field exists and throws
        /// ArgumentException if it does not. The row is ignored and no value-update rules run. In
        /// K3 Cloud, the call runs the update services configured on the field, which can set other
        /// fields.
        /// </summary>
        public void InvokeFieldUpdateService(string key, int row) => Model.Field(key);

        /// <summary>
        /// In this stub, UpdateView only renumbers the Seq of every entry's rows, whatever key or
        /// row it is given. In K3 Cloud, UpdateView pushes the model's current values to the client
        /// so the page shows them. Nothing here redraws anything, because there is no client.
        /// </summary>
        public void UpdateView() => Model.Renumber();
        public void UpdateView(string key) => Model.Renumber();
        public void UpdateView(string key, int row) => Model.Renumber();

        private ViewMessage Show(MessageBoxType type, string text, string title = "", MessageBoxOptions options = MessageBoxOptions.OK, Action<MessageBoxResult> callback = null)
        {
            var m = new ViewMessage { Type = type, Text = text, Title = title, Options = options, Callback = callback };
            Messages.Add(m);
            return m;
        }

        public void ShowMessage(string msg, MessageBoxType type = MessageBoxType.Notice) => Show(type, msg);
        public void ShowMessage(string msg, MessageBoxOptions options, Action<MessageBoxResult> action, string title = "", MessageBoxType type = MessageBoxType.Notice) => Show(type, msg, title, options, action);
        public void ShowErrMessage(string msg, string title = "", MessageBoxType type = MessageBoxType.Error) => Show(MessageBoxType.Error, msg, title);
        public void ShowWarnningMessage(string msg, string title = "", MessageBoxOptions options = MessageBoxOptions.OK, Action<MessageBoxResult> action = null, MessageBoxType type = MessageBoxType.Warning)
            => Show(MessageBoxType.Warning, msg, title, options, action);
        public void ShowNotificationMessage(string msg) => Show(MessageBoxType.Notice, msg);

        public void ShowForm(FormShowParameter parameter) => ShowForm(parameter, null);

        public void ShowForm(FormShowParameter parameter, Action<FormResult> callback) => ShowForm(parameter, callback, null);

        /// <summary>Opens the child form (with given data, such as a pushed bill) when its metadata is known.</summary>
        internal void ShowForm(FormShowParameter parameter, Action<FormResult> callback, DynamicObject data)
        {
            DynamicFormView child = null;
            if (MetadataStore.Get(parameter.FormId) != null)
            {
                parameter.ParentPageId ??= PageId;
                child = App.FormHost.Open(Context, parameter, this, true, data);
                if (child.IsRefused) Messages.AddRange(child.Messages);
                else { children[child.PageId] = child; child.CloseCallback = callback; }
            }
            ShownForms.Add((parameter, child));
        }

        public DynamicFormView GetView(string pageId) => pageId != null && children.TryGetValue(pageId, out var v) ? v : null;

        /// <summary>
        /// In this stub the body is empty. In K3 Cloud, SendDynamicFormAction sends the given
        /// view's pending client actions, such as a form it opened or a message it showed, to the
        /// browser. Here a child view's forms and messages stay in its own ShownForms and Messages
        /// lists.
        /// </summary>
        public void SendDynamicFormAction(DynamicFormView view) { }

        public void Close()
        {
            if (IsClosed) return;
            IsClosed = true;
            if (ParentFormView != null && ParentFormView.GetView(PageId) == this) ParentFormView.children.Remove(PageId);
            CloseCallback?.Invoke(new FormResult());
        }

        public virtual void Refresh()
        {
            if (Meta.HasTable && !Database.IsEmptyId(Model.DataObject?["Id"]))
                Model.DataObject = Database.Load(Context, Meta, new[] { Model.DataObject["Id"] }, 2).FirstOrDefault() ?? Model.DataObject;
        }

        public void RefreshByFilter() => Refresh();
        #endregion

        #region 用户操作
        public bool HasControl(string key)
            => BusinessInfo.GetField(key) != null || BusinessInfo.GetEntity(key) != null || LayoutInfo.GetControlAppearance(key) != null || Meta.BarItems.ContainsKey(key);

        internal bool IsEnabled(Field f, DynamicObject row)
            => (!controls.TryGetValue(f.Key, out var c) || c.Enabled) && StyleManager.IsEnabled(f.Key, f.Entity.IsHead ? null : row);

        /// <summary>The user types a value (a base-data field takes the referenced key): BeforeUpdateValue, then the model.</summary>
        public bool Edit(string key, object value, int row = -1) => Guard(() =>
        {
            var f = Model.Field(key);
            var obj = Model.RowObject(f, row);
            if (obj == null || !IsEnabled(f, obj)) return false;
            if (f.IsBaseData && value != null && !(value is DynamicObject) && !Database.IsEmptyId(value))
                value = Database.Reference(Context, f, value);
            var e = new BeforeUpdateValueEventArgs { Key = f.Key, Value = value, Row = Model.RowIndex(f.Entity, row) };
            Fire(p => p.BeforeUpdateValue(e));
            if (e.Cancel) return false;
            Model.SetValue(f.Key, e.Value, row);
            return true;
        });

        /// <summary>The lookup form's rows (FKEY, FNUMBER) that the filter (and number) leave.</summary>
        private List<DynamicObject> Lookup(Field f, string filter, string number)
        {
            var form = MetadataStore.Get(f.LookUpFormId);
            var pk = form.BusinessInfo.Head.EntryPkFieldName;
            var where = new List<string>();
            if (!string.IsNullOrWhiteSpace(filter)) where.Add("(" + filter + ")");
            if (number != null) where.Add(form.NumberField.FieldName + " = @number");
            var sql = $"SELECT t0.{pk} AS FKEY, t0.{form.NumberField?.FieldName ?? pk} AS FNUMBER FROM {form.BusinessInfo.Head.TableName} t0" + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + $" ORDER BY t0.{pk}";
            return Database.Query(Context, sql, new SqlParam("@number", KDDbType.String, number)).ToList();
        }

        private List<DynamicObject> F7Rows(string key, int row)
        {
            var f = Model.Field(key);
            var e = new BeforeF7SelectEventArgs { FieldKey = f.Key, Row = Model.RowIndex(f.Entity, row) };
            Fire(p => p.BeforeF7Select(e));
            return e.Cancel ? new List<DynamicObject>() : Lookup(f, e.ListFilterParameter.Filter, null);
        }

        /// <summary>F7: BeforeF7Select, then the lookup form's query with the plug-ins' filter; the keys found.</summary>
        public List<object> F7(string key, int row = -1) => Guard(() => F7Rows(key, row).Select(r => r["FKEY"]).ToList()) ?? new List<object>();

        /// <summary>The numbers of the choices F7 offers.</summary>
        public List<string> F7Numbers(string key, int row = -1) => Guard(() => F7Rows(key, row).Select(r => Convert.ToString(r["FNUMBER"]).Trim()).ToList()) ?? new List<string>();

        /// <summary>The user picks the choice of that number among those F7 offers.</summary>
        public bool PickF7(string key, string number, int row = -1)
        {
            var pick = Guard(() => F7Rows(key, row)).FirstOrDefault(r => Convert.ToString(r["FNUMBER"]).Trim() == number);
            if (pick == null) ShowMessage($"没有可选的编码为“{number}”的{Model.Field(key).Name}");
            return pick != null && Edit(key, pick["FKEY"], row);
        }

        /// <summary>Entry by number: BeforeSetItemValueByNumber, then the lookup with the plug-ins' filter; sets what it finds.</summary>
        public bool EditByNumber(string key, string number, int row = -1) => Guard(() =>
        {
            var f = Model.Field(key);
            var e = new BeforeSetItemValueByNumberArgs { BaseDataFieldKey = f.Key, Number = number, Row = Model.RowIndex(f.Entity, row) };
            Fire(p => p.BeforeSetItemValueByNumber(e));
            var found = e.Cancel ? new List<DynamicObject>() : Lookup(f, e.Filter, number);
            if (found.Count == 0)
            {
                ShowMessage($"没有找到编码为“{number}”的{f.Name}");
                return false;
            }
            return Edit(f.Key, found[0]["FKEY"], row);
        });

        /// <summary>The user adds a row to an entry (the new row becomes current).</summary>
        public void NewEntryRow(string entryKey) => Guard(() => Model.CreateNewEntryRow(entryKey));

        public void ClickBarItem(string key, string argument = null) => Guard(() =>
        {
            var e = new BarItemClickEventArgs(key);
            Fire(p => p.BarItemClick(e));
            if (e.Cancel) return;
            Fire(p => p.AfterBarItemClick(new AfterBarItemClickEventArgs(key)));
            if (Meta.BarItems.TryGetValue(key, out var op)) DoOperation(op, argument);
        });

        /// <summary>An entry's bar item, on the given row (else the current row).</summary>
        public void ClickEntryBarItem(string entryKey, string key, int row = -1) => Guard(() =>
        {
            if (row >= 0) Model.SetEntryCurrentRow(entryKey, row);
            var e = new BarItemClickEventArgs(key);
            Fire(p => p.EntryBarItemClick(e));
            if (e.Cancel) return;
            row = Model.GetEntryCurrentRowIndex(entryKey);
            switch (key)
            {
                case "tbNewEntry": Model.CreateNewEntryRow(entryKey); break;
                case "tbInsertEntry": Model.CreateNewEntryRow(BusinessInfo.GetEntity(entryKey), row); break;
                case "tbCopyEntry": CopyEntryRow(entryKey, row); break;
                case "tbDeleteEntry": Model.DeleteEntryRow(entryKey, row); break;
            }
            Fire(p => p.AfterEntryBarItemClick(new AfterBarItemClickEventArgs(key)));
        });

        public void CopyEntryRow(string entryKey, int row) => Guard(() =>
        {
            var newRow = Model.CopyEntryRow(entryKey, row);
            Fire(p => p.AfterCopyRow(new AfterCopyRowEventArgs { EntityKey = entryKey, Row = row, NewRow = newRow }));
        });

        /// <summary>A button; false when the form does not offer it (hidden or disabled).</summary>
        public bool ClickButton(string key)
        {
            if (controls.TryGetValue(key, out var c) && !(c.Visible && c.Enabled)) return false;
            Guard(() =>
            {
                var e = new ButtonClickEventArgs(key);
                Fire(p => p.ButtonClick(e));
                if (e.Cancel) return;
                OnButton(key);
                Fire(p => p.AfterButtonClick(new AfterButtonClickEventArgs(key)));
            });
            return true;
        }

        internal virtual void OnButton(string key)
        {
            if (Meta.Kind == "filter" && key.Equals("FBtnOK", StringComparison.OrdinalIgnoreCase)) Close();
        }

        /// <summary>The user answers the oldest message box that waits.</summary>
        public void Answer(MessageBoxResult result) => Guard(() =>
        {
            var m = Messages.FirstOrDefault(x => x.Callback != null);
            if (m == null) return;
            var callback = m.Callback;
            m.Callback = null;
            callback(result);
        });

        internal virtual object[] OperationIds()
            => Database.IsEmptyId(Model.DataObject?["Id"]) ? new string[0] : new[] { Convert.ToString(Model.DataObject["Id"]) };

        /// <summary>An operation: BeforeDoOperation (Cancel stops), the host's part, AfterDoOperation.</summary>
        public IOperationResult DoOperation(string operation, string argument = null) => Guard<IOperationResult>(() =>
        {
            var before = new BeforeDoOperationEventArgs { Operation = new DynamicFormOperation { FormOperation = new FormOperation { Operation = operation } }, Ids = OperationIds() };
            Fire(p => p.BeforeDoOperation(before));
            if (before.Cancel) return new OperationResult();
            var result = new OperationResult { IsSuccess = Run(operation, argument, before.Ids) };
            Fire(p => p.AfterDoOperation(new AfterDoOperationEventArgs { Operation = before.Operation.FormOperation, OperationResult = result }));
            return result;
        }) ?? new OperationResult();

        internal virtual bool Run(string operation, string argument, object[] ids)
        {
            switch (operation)
            {
                case "Save":
                    var e = new BeforeSaveEventArgs();
                    Fire(p => p.BeforeSave(e));
                    if (e.Cancel) return false;
                    var saved = ConvertService.WriteBackRules(Meta.Id).Any() ? Database.Load(Context, Meta, OperationIds(), 0) : new DynamicObject[0];
                    Database.Save(Context, new[] { Model.DataObject });
                    ConvertService.WriteBack(Context, saved, -1);
                    ConvertService.WriteBack(Context, new[] { Model.DataObject }, 1);
                    OpenParameter.Status = OperationStatus.EDIT;
                    Fire(p => p.AfterSave(new AfterSaveEventArgs()));
                    return true;
                case "Submit":
                case "Audit":
                    Model.DataObject["DocumentStatus"] = operation == "Submit" ? "B" : "C";
                    Database.Save(Context, new[] { Model.DataObject });
                    return true;
                case "Delete":
                    var bills = Database.Load(Context, Meta, ids, 0);
                    var status = BusinessInfo.GetField("FDocumentStatus");
                    var locked = bills.Where(b => status != null && Convert.ToString(b[status.PropertyName]).Trim() is "B" or "C").ToList();
                    if (locked.Count > 0)
                    {
                        ShowErrMessage(string.Join("、", locked.Select(b => Meta.NumberField == null ? b["Id"] : b[Meta.NumberField.PropertyName])) + "：已提交或已审核的单据不能删除！");
                        return false;
                    }
                    ConvertService.WriteBack(Context, bills, -1);
                    Database.Delete(Context, Meta, ids);
                    return true;
                case "Copy":
                    Model.DataObject = DynamicFormModel.Clone(Model.DataObject);
                    // 新单据：单据编号保存时重新生成，单据状态为创建
                    foreach (var f in new[] { Meta.NumberField, BusinessInfo.GetField("FDocumentStatus") }.Where(f => f != null && f.Entity.IsHead))
                        Model.DataObject[f.PropertyName] = f.DefaultValue;
                    OpenParameter.Status = OperationStatus.ADDNEW;
                    OpenParameter.CreateFrom = CreateFrom.Copy;
                    Fire(p => p.AfterCopyData(new CopyDataEventArgs()));
                    Fire(p => p.AfterBindData(EventArgs.Empty));
                    return true;
                case "Push":
                    var rules = MetadataStore.Rules.Where(r => r.SourceFormId == Meta.Id && (argument == null || r.TargetFormId.Equals(argument, StringComparison.OrdinalIgnoreCase))).ToList();
                    if (rules.Count != 1 || ids.Length == 0)
                    {
                        ShowMessage("请选择下推的目标单据：" + string.Join("、", MetadataStore.Rules.Where(r => r.SourceFormId == Meta.Id).Select(r => r.TargetFormId)));
                        return false;
                    }
                    foreach (var bill in ConvertService.Push(Context, rules[0], ids, false))
                        ShowForm(new BillShowParameter { FormId = rules[0].TargetFormId, CreateFrom = CreateFrom.Push }, null, bill);
                    return true;
                default:
                    return true;
            }
        }
        #endregion
    }

    public class ListView : DynamicFormView, IListView
    {
        internal ListView(Context ctx, FormMetadata meta, FormShowParameter parameter) : base(ctx, meta, parameter) { }

        public ListSelectedRowCollection SelectedRowsInfo { get; } = new ListSelectedRowCollection();
        public ListModel ListModel { get; } = new ListModel();
        /// <summary>The rows of the list's last query (the head table's columns).</summary>
        public DynamicObjectCollection Rows { get; private set; }

        /// <summary>The user selects rows by key.</summary>
        public void Select(params object[] keys) => SelectedRowsInfo.Keys = keys.Select(k => Convert.ToString(k)).ToList();

        /// <summary>The user picks a status of the list's status filter: StatusFilterString in K3's form (FSTATUS = '0'), then the query.</summary>
        public void FilterByStatus(string status)
        {
            if (!Meta.Statuses.ContainsKey(status))
            {
                ShowMessage("状态：" + string.Join("、", Meta.Statuses.Select(s => s.Key + " " + s.Value)));
                return;
            }
            ListModel.FilterParameter.StatusFilterString = $"FSTATUS = '{status}'";
            Guard(Refresh);
        }

        public override void Refresh()
        {
            var e = new FilterArgs();
            foreach (var p in PlugIns.OfType<AbstractListPlugIn>()) p.PrepareFilterParameter(e);
            var head = Meta.BusinessInfo.Head;
            var show = OpenParameter as ListShowParameter;
            var sql = $"SELECT t0.* FROM {head.TableName} t0" + ExtJoinTableDescription.Joins(show?.ExtJoinTables ?? new List<ExtJoinTableDescription>())
                + (string.IsNullOrWhiteSpace(e.FilterString) ? "" : " WHERE " + e.FilterString)
                + " ORDER BY " + (string.IsNullOrWhiteSpace(e.SortString) ? "t0." + head.EntryPkFieldName : e.SortString);
            Rows = Database.Query(Context, sql, show?.SqlParams.ToArray() ?? new SqlParam[0]);
        }

        internal override object[] OperationIds() => SelectedRowsInfo.GetPrimaryKeyValues();

        internal override bool Run(string operation, string argument, object[] ids)
        {
            if (operation != "Delete" && operation != "Push") return true;
            var done = base.Run(operation, argument, ids);
            Refresh();
            return done;
        }
    }

    public class WizardView : DynamicFormView
    {
        internal WizardView(Context ctx, FormMetadata meta, FormShowParameter parameter) : base(ctx, meta, parameter) { }

        private List<WizardStep> Steps => Meta.Steps.Select((k, i) => new WizardStep { WizardIndex = i, Key = k }).ToList();
        public int CurrentStep { get; private set; } = -1;

        internal void MoveTo(int index)
        {
            if (index < 0 || index >= Steps.Count) return;
            var old = CurrentStep < 0 ? null : Steps[CurrentStep];
            var e = new WizardStepChangingEventArgs { OldWizardStep = old, NewWizardStep = Steps[index] };
            foreach (var p in PlugIns.OfType<AbstractWizardFormPlugIn>()) p.WizardStepChanging(e);
            if (e.Cancel) return;
            CurrentStep = index;
            GetControl("FFinish").Enabled = index == Steps.Count - 1;
            foreach (var p in PlugIns.OfType<AbstractWizardFormPlugIn>()) p.WizardStepChanged(new WizardStepChangedEventArgs { OldWizardStep = old, NewWizardStep = Steps[index] });
        }

        public void Next() => ClickButton("FNext");
        public void Previous() => ClickButton("FPrevious");

        internal override void OnButton(string key)
        {
            if (key.Equals("FNext", StringComparison.OrdinalIgnoreCase)) MoveTo(CurrentStep + 1);
            if (key.Equals("FPrevious", StringComparison.OrdinalIgnoreCase)) MoveTo(CurrentStep - 1);
        }
    }
}

namespace Kingdee.BOS.App
{
    using Kingdee.BOS.Core.DynamicForm;

    /// <summary>Opens forms as K3 Cloud does: from the metadata, with the plug-ins it names, events in BOS order.</summary>
    public static class FormHost
    {
        /// <summary>Opens a bill or form: new, by its key, or with given (pushed) data.</summary>
        public static DynamicFormView Open(Context ctx, string formId, object pk = null, DynamicObject data = null)
            => Open(ctx, new BillShowParameter { FormId = formId, PKey = pk }, null, true, data);

        public static ListView OpenList(Context ctx, string formId)
            => (ListView)Open(ctx, new ListShowParameter { FormId = formId }, null, true, null);

        internal static DynamicFormView Open(Context ctx, FormShowParameter p, DynamicFormView parent, bool preOpen, DynamicObject data)
        {
            var meta = MetadataStore.Get(p.FormId) ?? throw new ArgumentException("没有表单 " + p.FormId);
            var list = p is ListShowParameter;
            var view = list ? new ListView(ctx, meta, p) : meta.Kind == "wizard" ? new WizardView(ctx, meta, p) : new DynamicFormView(ctx, meta, p);
            view.ParentFormView = parent;
            view.PlugIns = (list ? meta.ListPlugIns : meta.PlugIns)
                .Select(n => (AbstractDynamicFormPlugIn)Activator.CreateInstance(Type.GetType(n, true))).ToList();
            if (preOpen)
            {
                var e = new PreOpenFormEventArgs(ctx, p);
                try { view.Fire(x => x.PreOpenForm(e)); }
                catch (Exception ex) { e.Cancel = true; e.CancelMessage = ex.Message; }
                if (e.Cancel)
                {
                    view.IsRefused = true;
                    view.ShowErrMessage(e.CancelMessage);
                    return view;
                }
            }
            foreach (var x in view.PlugIns) x.View = view;
            void Fire(Action<AbstractDynamicFormPlugIn> action) => view.Guard(() => view.Fire(action));
            Fire(x => x.OnInitialize(new InitializeEventArgs(p)));
            var pk = (p as BillShowParameter)?.PKey;
            view.Model.BeginIniti();
            if (data != null || !Database.IsEmptyId(pk) && meta.HasTable && !list)
            {
                view.Model.DataObject = data ?? Database.Load(ctx, meta, new[] { pk }, 2).FirstOrDefault() ?? throw new ArgumentException($"{meta.Id} 没有 {pk}");
                p.Status = data != null ? OperationStatus.ADDNEW : OperationStatus.EDIT;
                Fire(x => x.AfterLoadData(EventArgs.Empty));
            }
            else
            {
                p.Status = OperationStatus.ADDNEW;
                view.Model.DataObject = DynamicFormModel.NewObject(meta.BusinessInfo.Head);
                if (!list)
                {
                    foreach (var f in meta.BusinessInfo.Head.Fields.Where(f => f.IsMainOrg)) view.Model.SetValue(f.Key, ctx.CurrentOrganizationInfo.ID);
                    view.Guard(() =>
                    {
                        foreach (var entry in meta.BusinessInfo.Entrys.Where(x => !x.IsHead))
                            for (int i = 0; i < entry.NewRows; i++) view.Model.CreateNewEntryRow(entry, -1);
                    });
                    Fire(x => x.AfterCreateNewData(EventArgs.Empty));
                }
            }
            view.Model.EndIniti();
            Fire(x => x.OnLoad(EventArgs.Empty));
            if (list) view.Guard(view.Refresh);
            Fire(x => x.AfterBindData(EventArgs.Empty));
            view.Guard(() => (view as WizardView)?.MoveTo(0));
            return view;
        }
    }
}
