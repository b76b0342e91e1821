/*
 * Checks the statement-detail filter form's lookups, linked fields and OK rule. It also checks the
 * two rebate-detail lists, opened with a list parameter built by hand in OpenDetail. The detail
 * tests seed policy and inbound data taken from the purchase-preparation tests.
 */
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.SqlBuilder;
using Xunit;

namespace NORTEDOR.K3.RI.REBATE.Tests
{
    /// <summary>返利结算明细表过滤 and the rebate-detail lists (issue 8).</summary>
    public class StatementDetailFilterAndRebateDetailListTests
    {
        private const string Filter = "NORTEDOR_LS_RPSTATEMENTLISTDETAILFILTER";

        [Fact]
        public void FilterOffersPermittedOrgsAndTheModesCyclesThenOkCloses()
        {
            using var host = new TestHost(BaseData.Sql);
            // Before any grant, orgs 1 and 2 are both expected. The grant on the calc-platform
            // form leaves only org 2.
            Assert.Equal(new object[] { 1L, 2L }, host.Open(Filter).F7("FQueryOrgId"));
            host.Grant("NORTEDOR_LS_RPCalcPlatform", "0050569415dd9e7711e3c89a18d908f2", 2);
            var view = host.Open(Filter);
            Assert.Equal(new object[] { 2L }, view.F7("FQueryOrgId"));
            view.Edit("FQueryOrgId", 2);
            view.Edit("FQueryRPModeId", 1);
            Assert.Equal(new object[] { 1L, 2L }, view.F7("FQueryRPCycleId"));
            view.Edit("FQueryRPCycleId", 2);
            // Setting FORGID after FNEXTORGID clears FNEXTORGID. With org, mode and cycle filled,
            // OK closes without a message.
            view.Edit("FNEXTORGID", 2);
            view.Edit("FORGID", 1);
            Assert.Null(view.Model.GetValue("FNEXTORGID"));
            view.ClickButton("FBTNOK");
            Assert.True(view.IsClosed);
            Assert.Empty(view.Messages);
        }

        [Theory]
        [InlineData("FQueryOrgId")]
        [InlineData("FQueryRPModeId")]
        [InlineData("FQueryRPCycleId")]
        public void FilterRefusesOkWhenOrgModeOrCycleIsMissing(string missing)
        {
            using var host = new TestHost(BaseData.Sql);
            var view = host.Open(Filter);
            // Each case fills two of the three required fields with 1 and leaves the named one
            // empty.
            foreach (var key in new[] { "FQueryOrgId", "FQueryRPModeId", "FQueryRPCycleId" }.Where(k => k != missing))
                view.Edit(key, 1);
            view.ClickButton("FBTNOK");
            Assert.False(view.IsClosed);
            Assert.Equal("计算组织、返利模式和返利周期为必填项，请填写！", view.Messages.Single().Text);
        }

        /// <summary>The callers' open: the selected bills' ids joined to FRPID, and the ids as a custom parameter.</summary>
        private static ListView OpenDetail(TestHost host, string formId, params string[] ids)
        {
            var param = new ListShowParameter { FormId = formId };
            // The joined table is built from @FID, and its FID is matched to FRPID of the list
            // rows.
            param.ExtJoinTables.Add(new ExtJoinTableDescription { TableName = "table(fn_StrSplit(@FID,',',1))", TableNameAs = " sp", FieldName = "FID", ScourceKey = "FRPID" });
            param.SqlParams.Add(new SqlParam("@FID", KDDbType.udt_inttable, ids));
            // With no ids the custom parameter is left out, which is the case the none list
            // exercises.
            if (ids.Length > 0) param.CustomComplexParams.Add("ids", ids);
            return (ListView)FormHost.Open(host.Ctx, param, null, true, null);
        }

        [Theory]
        [InlineData("NORTEDOR_LS_PreResultDetail")]
        [InlineData("RPM_ResultDetail")]
        public void DetailListShowsTheBillsRowsOpensTheirExportOnceAndDeletesTheSelected(string formId)
        {
            using var host = new TestHost(BaseData.Sql + PurchaseDataPreparationTests.Policy + PurchaseDataPreparationTests.Inbound);
            PurchaseDataPreparationTests.Count(host, 1);
            // Id 3 is passed twice and row 5 appears twice, while the export list shows each of 1,
            // 2 and 5 once.
            var list = OpenDetail(host, formId, "1", "3", "3");
            Assert.Equal(new object[] { 1L, 2L, 5L, 5L }, list.Rows.Select(r => r["FID"]));
            list.ClickBarItem("tbViewDetailExp");
            var (param, exp) = list.ShownForms.Single();
            Assert.Equal("RPM_PreResultDetailExp", param.FormId);
            Assert.Equal(new object[] { 1L, 2L, 5L }, ((ListView)exp).Rows.Select(r => r["FID"]));
            // Deleting row 2 drops it from the list and leaves 4 rows in the result-detail table.
            list.Select(2L);
            list.ClickBarItem("tbDelete");
            Assert.Equal(new object[] { 1L, 5L, 5L }, list.Rows.Select(r => r["FID"]));
            Assert.Equal(4L, host.Scalar("SELECT COUNT(1) FROM NORTEDOR_LS_T_RPRESULTDETAIL"));

            // Opened with no ids, the export button shows no form.
            var none = OpenDetail(host, formId);
            none.ClickBarItem("tbViewDetailExp");
            Assert.Empty(none.ShownForms);
        }
    }
}
