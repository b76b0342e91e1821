/*
 * Gives each test its own database file in the temp folder and a context bound to it. Setup SQL,
 * grants and form openings all run through that context, and disposing the host removes the file.
 */
using System;
using System.IO;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;

namespace NORTEDOR.K3.RI.REBATE.Tests
{
    /// <summary>A temporary stand-in database and a session on it; forms open through the host.</summary>
    public sealed class TestHost : IDisposable
    {
        /// <summary>
        /// The GUID in the file name keeps hosts that run side by side from sharing a database.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), "rebate-" + Guid.NewGuid().ToString("N") + ".db");

        public TestHost(string baseData = null)
        {
            // Every call made through this host runs as user 1 in organization 1.
            Ctx = new Context { DatabasePath = path, UserId = 1, CurrentOrganizationInfo = new OrganizationInfo { ID = 1 } };
            // Seeding needs Ctx, so it runs only after Ctx is set.
            if (baseData != null) Sql(baseData);
        }

        public Context Ctx { get; }

        public void Sql(string sql) => DBUtils.Execute(Ctx, sql);

        public object Scalar(string sql) => DBUtils.ExecuteScalar<object>(Ctx, sql, null);

        public DynamicFormView Open(string formId, object pk = null) => FormHost.Open(Ctx, formId, pk);

        /// <summary>Opens a gated form the way the host does after its PreOpenForm: the test starts behind the retail check.</summary>
        public DynamicFormView OpenBehindCheck(string formId, object pk = null)
            => FormHost.Open(Ctx, new BillShowParameter { FormId = formId, PKey = pk }, null, false, null);

        /// <summary>
        /// The cast throws InvalidCastException if the opened view is not a ListView.
        /// </summary>
        public ListView OpenListBehindCheck(string formId)
            => (ListView)FormHost.Open(Ctx, new ListShowParameter { FormId = formId }, null, false, null);

        /// <summary>
        /// The grant goes to Ctx.UserId, and orgId defaults to 0.
        /// </summary>
        public void Grant(string objectId, string permissionItem, long orgId = 0)
            => Sql($"INSERT INTO T_SEC_GRANT (FUSERID, FOBJECTID, FPERMISSIONITEM, FORGID) VALUES ({Ctx.UserId}, '{objectId}', '{permissionItem}', {orgId})");

        public void Dispose()
        {
            // The context is disposed before its file is deleted.
            Ctx.Dispose();
            File.Delete(path);
        }
    }
}
