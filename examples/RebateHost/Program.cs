// RebateHost: the host's part for a user. Opens the stand-in database (tables from all metadata),
// runs the user's SQL (their base data), opens a form by id through the stand-in K3 Cloud host,
// applies the user's edits and clicks in order, and prints the messages and the form's data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Orm.DataEntity;

const string usage = @"usage: RebateHost --db FILE [--sql FILE] [--list] FORMID[:KEY] [action...]
actions: KEY=VALUE          edit a head field (a base-data field takes the number)
         KEY[ROW]=VALUE     edit field KEY of entry row ROW (1-based)
         +ENTRY             add a row to entry ENTRY
         bar:KEY[:TARGET]   click a bar item (TARGET: the form a push goes to)
         button:KEY         click a button
         op:OPERATION       run an operation (Save, Submit, Audit, Delete, ...)
         select:KEY,KEY     select list rows by key
         next | previous    wizard steps
         answer:Yes|No|OK   answer the message box that waits";

string db = null, sql = null, form = null;
bool list = false;
var actions = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--db" && i + 1 < args.Length) db = args[++i];
    else if (args[i] == "--sql" && i + 1 < args.Length) sql = args[++i];
    else if (args[i] == "--list") list = true;
    else if (form == null) form = args[i];
    else actions.Add(args[i]);
}
if (db == null || form == null) { Console.Error.WriteLine(usage); return 2; }

using var ctx = new Context { DatabasePath = db };
if (sql != null) DBUtils.Execute(ctx, File.ReadAllText(sql));
var parts = form.Split(':', 2);
DynamicFormView view = list ? FormHost.OpenList(ctx, parts[0]) : FormHost.Open(ctx, parts[0], parts.Length > 1 ? parts[1] : null);
int shown = 0;
void PrintMessages()
{
    foreach (var m in view.Messages.Skip(shown)) Console.WriteLine(m + (m.Waiting ? $"  ({m.Options}: waits for answer)" : ""));
    shown = view.Messages.Count;
}
if (!view.IsRefused)
{
    foreach (var action in actions)
    {
        Console.WriteLine("> " + action);
        var edit = Regex.Match(action, @"^(\w+)(?:\[(\d+)\])?=(.*)$");
        var verb = action.Split(':');
        if (edit.Success)
        {
            var key = edit.Groups[1].Value;
            var row = edit.Groups[2].Success ? int.Parse(edit.Groups[2].Value) - 1 : -1;
            var value = edit.Groups[3].Value;
            var field = view.BusinessInfo.GetField(key);
            if (field != null && field.Entity.DynamicObjectType.Properties.ContainsKey(field.PropertyName + "_Id"))
                view.EditByNumber(key, value, row);
            else
                view.Edit(key, value, row);
        }
        else if (action.StartsWith("+")) view.NewEntryRow(action.Substring(1));
        else if (verb[0] == "bar") view.ClickBarItem(verb[1], verb.Length > 2 ? verb[2] : null);
        else if (verb[0] == "button") view.ClickButton(verb[1]);
        else if (verb[0] == "op") view.DoOperation(verb[1]);
        else if (verb[0] == "select") ((ListView)view).Select(verb[1].Split(','));
        else if (verb[0] == "answer") view.Answer(Enum.Parse<MessageBoxResult>(verb[1], true));
        else if (action == "next") ((WizardView)view).Next();
        else if (action == "previous") ((WizardView)view).Previous();
        else Console.WriteLine("unknown action: " + action);
        PrintMessages();
    }
}
PrintMessages();
if (view.IsRefused) return 1;
if (view.IsClosed) Console.WriteLine("(the form closed)");
foreach (var (parameter, child) in view.ShownForms)
    Console.WriteLine($"ShowForm {parameter.FormId}" + (child == null ? " (not known to the host)" : $" page {child.PageId}"));
if (view is ListView lv)
{
    foreach (var row in lv.Rows) Console.WriteLine(string.Join("  ", row.DynamicObjectType.Properties.Select(p => $"{p.Name}={row[p.Name]}")));
    return 0;
}
if (view is WizardView wv)
{
    var step = view.ShownForms.LastOrDefault(s => s.View != null && !s.View.IsClosed).View;
    Console.WriteLine($"step {wv.CurrentStep + 1}");
    if (step != null) Print(step);
    return 0;
}
Print(view);
return 0;

static string Show(object v) => v is DynamicObject o
    ? Convert.ToString(new[] { "FNumber", "FBillNo", "Id" }.Where(o.DynamicObjectType.Properties.ContainsKey).Select(p => o[p]).First())
    : Convert.ToString(v);

static void Print(DynamicFormView view)
{
    Console.WriteLine($"[{view.BusinessInfo.GetForm().Id}]");
    foreach (var entity in view.BusinessInfo.Entrys)
    {
        var rows = entity.Key == "FBillHead" ? new[] { view.Model.DataObject } : view.Model.GetEntityDataObject(entity).ToArray();
        if (entity.Key != "FBillHead") Console.WriteLine($"{entity.Key}: {rows.Length} row(s)");
        for (int r = 0; r < rows.Length; r++)
            Console.WriteLine((entity.Key == "FBillHead" ? "" : $"  {r + 1}: ")
                + string.Join("  ", entity.Fields.Where(f => view.GetControl(f.Key).Visible).Select(f => $"{f.Key}={Show(rows[r][f.PropertyName])}")));
    }
}
