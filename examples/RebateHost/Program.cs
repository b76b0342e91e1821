// RebateHost: the host's part for a user. Opens the stand-in database (tables from all metadata),
// runs the user's SQL (their base data), opens a form by id through the stand-in K3 Cloud host,
// applies the user's edits and clicks in order to the form on top, and prints the messages of every
// open form and the data of the form on top.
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
Each action goes to the form on top: the wizard's current step, else the last form ShowForm opened
that is still open (a pushed bill, a detail list, …), else FORMID.
actions: KEY=VALUE          edit a head field (a base-data field takes the number; empty clears it)
         KEY[ROW]=VALUE     edit field KEY of entry row ROW (1-based)
         f7:KEY[ROW]        list the numbers F7 offers for base-data field KEY
         f7:KEY[ROW]=NUMBER pick the choice of that number among them
         +ENTRY             add a row to entry ENTRY
         bar:KEY[:TARGET]   click a bar item (TARGET: the form a push goes to)
         entrybar:ENTRY:KEY[:ROW]  click a bar item of entry ENTRY (on row ROW)
         button:KEY         click a button (of the form on top, else of the form below that has it)
         op:OPERATION       run an operation (Save, Submit, Audit, Delete, Copy, ...)
         select:KEY,KEY     select list rows by key
         status:STATUS      filter the list by one of its statuses
         next | previous    wizard steps
         answer:Yes|No|OK   answer the message box that waits
         close              close the form on top";

// The first argument that is neither an option nor an option's value becomes FORMID and every
// later one becomes an action. A trailing "--db" or "--sql" with no value fails its bounds test
// and is taken as the form or as an action.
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
// Exit codes are 2 when --db or FORMID is missing, 1 when the root form refused to open, and 0
// otherwise.
if (db == null || form == null) { Console.Error.WriteLine(usage); return 2; }

// The using declaration disposes the context when the top-level program returns.
using var ctx = new Context { DatabasePath = db };
// The SQL file runs as one batch before any form opens, so the form finds its base data when it
// loads.
if (sql != null) DBUtils.Execute(ctx, File.ReadAllText(sql));
// Split(':', 2) keeps anything after the first colon as the key, so "A:B:C" gives form "A" and key
// "B:C"; with --list the key is not used.
var parts = form.Split(':', 2);
DynamicFormView root = list ? FormHost.OpenList(ctx, parts[0]) : FormHost.Open(ctx, parts[0], parts.Length > 1 ? parts[1] : null);
// The dictionary holds how many messages of each view have been printed, so PrintMessages prints
// only new ones.
var shown = new Dictionary<DynamicFormView, int>();
// 打开的表单：根表单及其 ShowForm 打开的子表单（逐层）
IEnumerable<DynamicFormView> Views(DynamicFormView v) => new[] { v }.Concat(v.ShownForms.Where(s => s.View != null && !s.View.IsRefused).SelectMany(s => Views(s.View)));
// Views are visited root first, then their open children in depth-first order. A view seen for the
// first time gets 0 from TryGetValue, so all of its messages print. Non-root messages are prefixed
// with their form id.
void PrintMessages()
{
    foreach (var v in Views(root))
    {
        shown.TryGetValue(v, out var n);
        foreach (var m in v.Messages.Skip(n)) Console.WriteLine((v == root ? "" : $"[{v.OpenParameter.FormId}] ") + m + (m.Waiting ? $"  ({m.Options}: waits for answer)" : ""));
        shown[v] = v.Messages.Count;
    }
}
// When the root refused to open, no action runs; its messages still print below and the program
// exits with 1.
if (!root.IsRefused)
{
    foreach (var action in actions)
    {
        Console.WriteLine("> " + action);
        var view = root.Top;
        // The last wizard among the open views is used only by next and previous.
        var wizard = Views(root).OfType<WizardView>().LastOrDefault();
        // Group 1 is "f7:", group 2 the key, group 3 the row and group 4 the value. "FQty[2]=5"
        // gives FQty, 2 and 5. A bare word such as "close" also matches, so the test below
        // requires the f7 prefix or an '=' before treating the action as an edit.
        var edit = Regex.Match(action, @"^(f7:)?(\w+)(?:\[(\d+)\])?(?:=(.*))?$");
        var verb = action.Split(':');
        if (edit.Success && (edit.Groups[1].Success || edit.Groups[4].Success))
        {
            var key = edit.Groups[2].Value;
            // The 1-based row becomes 0-based, with -1 for a head field, so "FQty[2]" gives 1.
            var row = edit.Groups[3].Success ? int.Parse(edit.Groups[3].Value) - 1 : -1;
            var value = edit.Groups[4].Value;
            var field = view.BusinessInfo.GetField(key);
            // A field counts as base data when its entity type has a "<PropertyName>_Id" property;
            // an unknown key gives a null field and counts as plain.
            var baseData = field != null && field.Entity.DynamicObjectType.Properties.ContainsKey(field.PropertyName + "_Id");
            // "f7:KEY" lists choices and "f7:KEY=N" picks one. A base-data field with a value is
            // set by number. Otherwise the value is set directly, with an empty base-data value
            // passed as null to clear the field.
            if (edit.Groups[1].Success && !edit.Groups[4].Success)
                Console.WriteLine("choices: " + string.Join(", ", view.F7Numbers(key, row)));
            else if (edit.Groups[1].Success)
                view.PickF7(key, value, row);
            else if (baseData && value != "")
                view.EditByNumber(key, value, row);
            else
                view.Edit(key, baseData ? null : value, row);
        }
        else if (action.StartsWith("+")) view.NewEntryRow(action.Substring(1));
        else if (verb[0] == "bar") view.ClickBarItem(verb[1], verb.Length > 2 ? verb[2] : null);
        else if (verb[0] == "entrybar") view.ClickEntryBarItem(verb[1], verb[2], verb.Length > 3 ? int.Parse(verb[3]) - 1 : -1);
        else if (verb[0] == "button")
        {
            // The search climbs from the top form through its parents to the first one that has
            // the control. When none has it, the last form reached is clicked, and a false result
            // prints "not offered now".
            var target = view;
            while (!target.HasControl(verb[1]) && target.ParentFormView != null) target = target.ParentFormView;
            if (!target.ClickButton(verb[1])) Console.WriteLine("not offered now: " + verb[1]);
        }
        else if (verb[0] == "op") view.DoOperation(verb[1]);
        else if (verb[0] == "select") ((ListView)view).Select(verb[1].Split(','));
        else if (verb[0] == "status") ((ListView)view).FilterByStatus(verb[1]);
        else if (verb[0] == "answer") (Views(root).FirstOrDefault(v => v.Messages.Any(m => m.Waiting)) ?? view).Answer(Enum.Parse<MessageBoxResult>(verb[1], true));
        else if ((action == "next" || action == "previous") && wizard == null) Console.WriteLine("no wizard open: " + action);
        else if (action == "next") wizard.Next();
        else if (action == "previous") wizard.Previous();
        else if (action == "close") view.Close();
        else Console.WriteLine("unknown action: " + action);
        // Printing after each action keeps each action's messages under its "> action" line.
        PrintMessages();
    }
}
// This call catches messages from opening the form, which is the only output when there are no
// actions or the root refused.
PrintMessages();
if (root.IsRefused) return 1;
if (root.IsClosed) Console.WriteLine("(the form closed)");
// Unlike Views, this loop lists every ShowForm of every open view, including children that are
// null or closed.
foreach (var v in Views(root))
    foreach (var (parameter, child) in v.ShownForms)
        Console.WriteLine($"ShowForm {parameter.FormId}" + (child == null ? " (not known to the host)" : $" page {child.PageId}" + (child.IsClosed ? " (closed)" : "")));
var top = root.Top;
// The wizard's step is printed 1-based.
if (root is WizardView wv) Console.WriteLine($"step {wv.CurrentStep + 1}");
// A list on top prints its rows and returns without printing form fields.
if (top is ListView lv)
{
    Console.WriteLine($"[{lv.BusinessInfo.GetForm().Id}] {lv.Rows.Count} row(s)");
    foreach (var row in lv.Rows) Console.WriteLine(string.Join("  ", row.DynamicObjectType.Properties.Select(p => $"{p.Name}={row[p.Name]}")));
    return 0;
}
// Form data is printed unless the top form is the root wizard itself.
if (top != root || !(root is WizardView)) Print(top);
return 0;

// For an object, Show prints the first of FNumber, FBillNo or Id that its type has, so a base-data
// reference shows its number.
static string Show(object v) => v is DynamicObject o
    ? Convert.ToString(new[] { "FNumber", "FBillNo", "Id" }.Where(o.DynamicObjectType.Properties.ContainsKey).Select(p => o[p]).First())
    : Convert.ToString(v);

static void Print(DynamicFormView view)
{
    Console.WriteLine($"[{view.BusinessInfo.GetForm().Id}]");
    foreach (var entity in view.BusinessInfo.Entrys)
    {
        // The head entity "FBillHead" is printed as one unnumbered row from the model's
        // DataObject, and other entities list their rows 1-based.
        var rows = entity.Key == "FBillHead" ? new[] { view.Model.DataObject } : view.Model.GetEntityDataObject(entity).ToArray();
        if (entity.Key != "FBillHead") Console.WriteLine($"{entity.Key}: {rows.Length} row(s)");
        for (int r = 0; r < rows.Length; r++)
            Console.WriteLine((entity.Key == "FBillHead" ? "" : $"  {r + 1}: ")
                + string.Join("  ", entity.Fields.Where(f => view.GetControl(f.Key).Visible).Select(f => $"{f.Key}={Show(rows[r][f.PropertyName])}")));
    }
}
