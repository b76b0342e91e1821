/*
 * Tests purchase data preparation: the add form, the data-ready list with its count, batch add and
 * result detail buttons, and the rebate service helper. The add form saves one data-ready bill per
 * filled row, and the helper counts audited inbound into data-ready bills. Policy and Inbound are
 * SQL scripts added to the base data. Count and Details are internal so other test classes can
 * reuse them. Tests drive views through edits, lookups and bar items, then check messages, view
 * state and NORTEDOR_LS_T_DATAREADY directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using NORTEDOR.K3.RI.ServiceHelper;
using Xunit;

namespace NORTEDOR.K3.RI.REBATE.Tests
{
    /// <summary>Issue 4: data-preparation add, the data-ready list and bill, and the rebate service's counting.</summary>
    public class PurchaseDataPreparationTests
    {
        /// <summary>
        /// Permission item that the list's batch add and count buttons need before they open any
        /// form; without it neither click shows one.
        /// </summary>
        private const string AddPermission = "fce8b1aca2144beeb3c6655eaf78bc34";

        // Policy 1 targets (its row also names group 5); a group row (group 5) and a gift row in cycle 1; a policy of org 2.
        internal const string Policy = @"
UPDATE NORTEDOR_LS_RPPOLICYEntry SET FTARGETAMOUNT = 1000, FBASETARGETQTY = 200, FPURCHASETARGETAMOUNT = 4000, FBASEPURCHASETARGETQTY = 400, FMATERIALGROUPID = 5 WHERE FEntryID = 1;
INSERT INTO NORTEDOR_LS_RPPOLICYEntry (FEntryID, FID, FSEQ, FGROUPNUMBER, FRPCYCLEID, FMATERIALGROUPID, FMATERIALID, FUNITID, FBASEUNITID, FRPTYPE, FPRESENTTYPE)
 VALUES (2,1,2,2,1,5,0,2,1,'1','0'),(3,1,3,3,1,0,12,1,1,'1','1');
INSERT INTO NORTEDOR_LS_RPPOLICY (FID, FBILLNO, FDOCUMENTSTATUS, FCOMPANYORGUNITID, FRPMODEID) VALUES (2,'POL002','C',2,1);";

        // Inbounds 1, 2 count (supplier 102 has master 100); 3 is outside cycle 1, 4 unaudited, 5 of org 2, 6 of another supplier.
        internal const string Inbound = @"
INSERT INTO T_STK_INSTOCK (FID, FBILLNO, FDATE, FDOCUMENTSTATUS, FPURCHASEORGID, FSUPPLIERID, FSETTLECURRID) VALUES
 (1,'IN1','2026-01-10 00:00:00','C',1,100,7),(2,'IN2','2026-01-31 12:00:00','C',1,102,7),(3,'IN3','2026-02-01 00:00:00','C',1,100,7),
 (4,'IN4','2026-01-15 00:00:00','B',1,100,7),(5,'IN5','2026-01-15 00:00:00','C',2,100,7),(6,'IN6','2026-01-15 00:00:00','C',1,101,7);
INSERT INTO T_STK_INSTOCKENTRY (FEntryID, FID, FSEQ, FMATERIALID, FUNITID, FBASEUNITID, FREALQTY, FBASEUNITQTY, FAMOUNT) VALUES
 (1,1,1,10,1,1,30,60,300),(2,1,2,11,1,1,5,5,50),(3,1,3,12,1,1,7,7,70),(4,2,1,10,1,1,20,40,200),
 (5,3,1,10,1,1,1000,1000,9),(6,4,1,10,1,1,1000,1000,9),(7,5,1,10,1,1,1000,1000,9),(8,6,1,10,1,1,1000,1000,9);";

        /// <summary>
        /// Calls the counting service for org 1, mode 1, policy 1 and the given cycle. In these
        /// tests it returns true when it created bills, and false when there was nothing to create
        /// or the cycle was already counted.
        /// </summary>
        internal static bool Count(TestHost host, long cycleId) => RPMServiceHelper.CountToCreateSaleData(host.Ctx, new Dictionary<string, object>
            { { "FQueryOrgId", 1L }, { "FQueryRPModeId", 1L }, { "FQueryRPCycleId", cycleId }, { "QueryRPPolicyIds", new[] { 1L } } });

        /// <summary>
        /// Sets the head in the order the first test uses, org first. Changing the org afterwards
        /// clears policy, cycle, object and rows, so the org must come first.
        /// </summary>
        private static void Pick(DynamicFormView view)
        {
            view.Edit("FSettleOrgId", 1L);
            view.EditByNumber("FRPPolicyID", "POL001");
            view.EditByNumber("FRPCycleID", "C202601");
            view.EditByNumber("FRPObjectID", "S01-2");
        }

        /// <summary>
        /// Rows of the FRPSaleData entry, filled from the policy's entry rows once the head is
        /// complete.
        /// </summary>
        private static DynamicObjectCollection Rows(DynamicFormView view)
            => view.Model.GetEntityDataObject(view.BusinessInfo.GetEntity("FRPSaleData"));

        /// <summary>A detail list's rows: "bill:inbound:date:supplier:material:unit:qty:amount".</summary>
        internal static string Details(DynamicFormView list) => string.Join(";", ((ListView)list).Rows.Select(r => string.Join(":",
            new[] { "FRPID", "FBILLNO", "FDATE", "FSUPPLIERID", "FMATERIALID", "FUNITID", "FQTY", "FAMOUNT" }.Select(k => r[k]))));

        [Fact]
        public void SaleDataAddSavesADataReadyBillPerRowWithActualsOnceOnly()
        {
            using var host = new TestHost(BaseData.Sql + Policy);
            var view = host.Open("CRM_LS_RPSaleDataAdd");
            view.Edit("FSettleOrgId", 1L);
            // Each lookup offers only what fits the picks before it: policy 1 for org 1, then
            // cycle 1, and C202602 is refused by number.
            Assert.Equal(new object[] { 1L }, view.F7("FRPPolicyID"));
            view.EditByNumber("FRPPolicyID", "POL001");
            Assert.Equal(new object[] { 1L }, view.F7("FRPCycleID"));
            Assert.False(view.EditByNumber("FRPCycleID", "C202602"));
            view.EditByNumber("FRPCycleID", "C202601");
            Assert.Equal(new object[] { 100L }, view.F7("FRPObjectID"));
            view.EditByNumber("FRPObjectID", "S01-2");
            view.Edit("FCurrencyID", 1L);
            // One row per policy entry: material 10, the group row with material 0, and the gift
            // row's material 12.
            Assert.Equal(new long[] { 10, 0, 12 }, Rows(view).Select(r => Convert.ToInt64(r["FMaterialID_Id"])));

            view.Edit("FActualAmount", 500m, 0);
            view.Edit("FPurchaseAmount", 1000m, 0);
            // No base quantity is entered, so rates come from amounts in percent: 500 / 1000 = 50,
            // and 1000 / 4000 = 25 against the policy's purchase target amount.
            Assert.Equal(50m, view.Model.GetValue("FActualTargetRate", 0));
            Assert.Equal(25m, view.Model.GetValue("FPurchaseTargetRate", 0));
            // Only the row with actuals is saved: the entry keeps a single row, and the table gets
            // one bill for group 1, material 10.
            view.ClickBarItem("tbSave");

            Assert.Equal("采购数据准备保存成功！", view.Messages.Last().Text);
            Assert.Equal("1", view.Model.GetValue("FIsSave"));
            Assert.Single(Rows(view));
            Assert.Equal("1|100|1|10|500|50|1000|25", host.Scalar(@"SELECT FSETTLEORGID||'|'||FSUPPLIERID||'|'||FGROUPNUMBER||'|'||FMATERIALID||'|'||FACTUALAMOUNT
                ||'|'||FACTUALTARGETRATE||'|'||FPURCHASEAMOUNT||'|'||FPURCHASETARGETRATE FROM NORTEDOR_LS_T_DATAREADY"));
            // Opening the saved bill works the rate out again from stored values and shows the
            // same 50.
            Assert.Equal(50m, host.OpenBehindCheck("NORTEDOR_LS_DataReady", host.Scalar("SELECT FID FROM NORTEDOR_LS_T_DATAREADY")).Model.GetValue("FActualTargetRate"));

            // Saving the same org, policy, cycle and object again gives an error message and adds
            // no bill.
            view.ClickBarItem("tbSave");
            Assert.Equal((MessageBoxType.Error, "已经新增或统计生成过准备数据，不能重复生成！"), (view.Messages.Last().Type, view.Messages.Last().Text));
            Assert.Equal(1L, host.Scalar("SELECT COUNT(1) FROM NORTEDOR_LS_T_DATAREADY"));
        }

        [Fact]
        public void SaleDataAddRefusesIncompleteDataAndClearsOnNewCopyAndOrg()
        {
            using var host = new TestHost(BaseData.Sql + Policy);
            var view = host.Open("CRM_LS_RPSaleDataAdd");
            Pick(view);
            view.ClickBarItem("tbSave");
            // The currency is still empty, so the required-fields message appears.
            Assert.Equal("结算组织、返利政策、返利对象、返利周期和币别为必录项！请录入完整。", view.Messages.Last().Text);
            view.Edit("FCurrencyID", 1L);
            view.ClickBarItem("tbSave");
            // With the head complete but no actual quantity or amount entered, the save stops at a
            // warning and writes no bill.
            Assert.Equal((MessageBoxType.Warning, "没有录入实际销售数量和实际销售金额，请录入！"), (view.Messages.Last().Type, view.Messages.Last().Text));
            Assert.Equal(0L, host.Scalar("SELECT COUNT(1) FROM NORTEDOR_LS_T_DATAREADY"));

            view.Edit("FActualQty", 5m, 0);
            view.Edit("FBaseActualQty", 5m, 0);
            view.Edit("FActualAmount", 9m, 0);
            // Copy keeps the row but sets its actual quantity, base quantity and amount to 0.
            view.ClickBarItem("tbCopy");
            Assert.All(new[] { "FActualQty", "FBaseActualQty", "FActualAmount" }, k => Assert.Equal(0m, view.Model.GetValue(k, 0)));

            // Add new clears policy, cycle and object and empties the entry. Changing the org on a
            // filled head does the same.
            view.ClickBarItem("tbAddNew");
            Assert.Equal(new object[] { null, null, null, 0 }, new object[] { view.Model.GetValue("FRPPolicyID"), view.Model.GetValue("FRPCycleID"), view.Model.GetValue("FRPObjectID"), Rows(view).Count });
            Pick(view);
            view.Edit("FSettleOrgId", 2L);
            Assert.Equal(new object[] { null, null, null, 0 }, new object[] { view.Model.GetValue("FRPPolicyID"), view.Model.GetValue("FRPCycleID"), view.Model.GetValue("FRPObjectID"), Rows(view).Count });
        }

        [Fact]
        public void DataReadyListCountsThroughThePolicySelectAndOpensTheAdd()
        {
            using var host = new TestHost(BaseData.Sql);
            var list = host.OpenListBehindCheck("NORTEDOR_LS_DataReady");
            list.ClickBarItem("TBCOUNT");
            list.ClickBarItem("TBBATCHADD");
            Assert.Empty(list.ShownForms);
            host.Grant("NORTEDOR_LS_DataReady", AddPermission, 1);
            list.ClickBarItem("TBBATCHADD");
            Assert.Equal("CRM_LS_RPSaleDataAdd", list.ShownForms.Single().View.OpenParameter.FormId);
            // With the permission, count opens the policy select form, whose count-to-create
            // button is visible.
            list.ClickBarItem("TBCOUNT");
            var select = list.ShownForms.Last().View;
            Assert.Equal("CRM_LS_RPCountPolicySelect", select.OpenParameter.FormId);
            Assert.True(select.GetControl("FBtnCountToCreate").Visible);

            // Query needs org, mode and cycle. Once they are set, it lists policy 1 in the first
            // row.
            select.ClickButton("FBtnQuery");
            Assert.Equal("计算组织、返利模式和返利周期为必填项，请填写！", select.Messages.Last().Text);
            select.Edit("FQueryOrgId", 1L);
            select.Edit("FQueryRPModeId", 1L);
            select.Edit("FQueryRPCycleId", 1L);
            select.ClickButton("FBtnQuery");
            Assert.Equal(1L, select.Model.GetEntityDataObject(select.BusinessInfo.GetEntity("FEntity"), 0)["FRPPolicyID_Id"]);

            select.Edit("FCheckBox", false, 0);
            select.ClickButton("FBtnCountToCreate");
            Assert.Equal("请选择需要参与统计的返利政策！", select.Messages.Last().Text);
            select.Edit("FCheckBox", true, 0);
            select.ClickButton("FBtnCountToCreate");
            // A checked policy with no inbound in the base data counts nothing, and the form stays
            // open.
            Assert.Equal("没有满足条件的数据，请检查！", select.Messages.Last().Text);
            Assert.False(select.IsClosed);

            host.Sql(Inbound);
            select.ClickButton("FBtnCountToCreate");
            Assert.True(select.IsClosed);
            // With Inbound loaded the form closes and the list shows one bill: 30 + 20 = 50 of
            // material 10 from IN1 and IN2.
            Assert.Equal(50m, Convert.ToDecimal(list.Rows.Single()["FACTUALQTY"]));
        }

        [Fact]
        public void DataReadyListAsksPermissionAndSelectionForResultDetailAndFiltersByStatement()
        {
            using var host = new TestHost(BaseData.Sql + @"
INSERT INTO NORTEDOR_LS_T_DATAREADY (FID, FBILLNO, FRPPOLICYID, FSUPPLIERID, FRPCYCLEID) VALUES (1,'D1',1,100,1),(2,'D2',1,100,2);
INSERT INTO NORTEDOR_LS_T_RPSTATEMENTENTRY (FEntryID, FID, FRPPOLICYID, FRPOBJECTID, FRPCYCLEID) VALUES (1,1,1,100,1);");
            var list = host.OpenListBehindCheck("NORTEDOR_LS_DataReady");
            list.ClickBarItem("TBVIEWRESULTDETAIL");
            // Result detail needs its own permission item. After it is granted, clicking with no
            // row selected gives a select-a-row message and opens no form.
            Assert.Equal("你没有“采购数据准备”的“查看返利明细”权限！", list.Messages.Last().Text);
            host.Grant("NORTEDOR_LS_DataReady", "553d94c5b7469e");
            list.ClickBarItem("TBVIEWRESULTDETAIL");
            Assert.Equal("请选择记录行进行操作！", list.Messages.Last().Text);
            Assert.Empty(list.ShownForms);

            // Status "0" lists bill 2, which has no statement entry. Status "1" lists bill 1,
            // whose policy 1, supplier 100 and cycle 1 match the statement entry's policy, object
            // and cycle.
            list.FilterByStatus("0");
            Assert.Equal(new object[] { 2L }, list.Rows.Select(r => r["FID"]));
            list.FilterByStatus("1");
            Assert.Equal(new object[] { 1L }, list.Rows.Select(r => r["FID"]));
        }

        [Fact]
        public void CountedBillsShowTheirInboundRowsInResultDetailAndItsExport()
        {
            using var host = new TestHost(BaseData.Sql + Policy + Inbound);
            Count(host, 1);
            host.Grant("NORTEDOR_LS_DataReady", "553d94c5b7469e");
            var list = host.OpenListBehindCheck("NORTEDOR_LS_DataReady");
            // Bill 1 lists both inbound rows of material 10 (IN1 from supplier 100, IN2 from 102),
            // and bill 3 lists IN1's material 11 row in unit 1. The export form shows the same
            // rows.
            list.Select(1L, 3L);
            list.ClickBarItem("TBVIEWRESULTDETAIL");
            var detail = list.ShownForms.Single().View;
            const string rows = "1:IN1:2026-01-10 00:00:00:100:10:1:30:300;1:IN2:2026-01-31 12:00:00:102:10:1:20:200;3:IN1:2026-01-10 00:00:00:100:11:1:5:50";
            Assert.Equal(rows, Details(detail));
            detail.ClickBarItem("tbViewDetailExp");
            Assert.Equal(rows, Details(detail.ShownForms.Single().View));
        }

        [Fact]
        public void DataReadyBillOpensWithTheRateOfBaseQuantityElseAmount()
        {
            using var host = new TestHost(BaseData.Sql + @"
INSERT INTO NORTEDOR_LS_T_DATAREADY (FID, FBILLNO, FBASEACTUALQTY, FBASETARGETQTY, FACTUALAMOUNT, FTARGETAMOUNT) VALUES (1,'D1',50,200,300,400),(2,'D2',50,0,300,400);");
            // Bill 1 has base target 200, so its rate uses base quantities: 50 / 200 = 25. Bill 2
            // has base target 0, so its rate falls back to amounts: 300 / 400 = 75.
            Assert.Equal(25m, host.OpenBehindCheck("NORTEDOR_LS_DataReady", 1L).Model.GetValue("FActualTargetRate"));
            Assert.Equal(75m, host.OpenBehindCheck("NORTEDOR_LS_DataReady", 2L).Model.GetValue("FActualTargetRate"));
        }

        [Fact]
        public void CountSumsAuditedInboundOfTheCycleByMasterSupplierMaterialAndUnitOnce()
        {
            using var host = new TestHost(BaseData.Sql + Policy + Inbound);
            // 物料 11 另有一行以箱入库：按入库单位另成一张
            host.Sql("INSERT INTO T_STK_INSTOCKENTRY (FEntryID, FID, FSEQ, FMATERIALID, FUNITID, FBASEUNITID, FREALQTY, FBASEUNITQTY, FAMOUNT) VALUES (9,1,4,11,2,1,2,24,100)");
            // Cycle 2 yields nothing, and cycle 1 creates the bills.
            Assert.False(Count(host, 2));
            Assert.True(Count(host, 1));
            // Each row is flattened in this column order: org, policy, cycle, supplier, group,
            // material group, material, unit, currency, actual qty, base actual, actual amount,
            // purchase qty, base purchase, purchase amount, base target, target amount, actual
            // rate, purchase rate. The purchase columns repeat the actual ones.
            var rows = Kingdee.BOS.App.Data.DBUtils.ExecuteDynamicObject(host.Ctx, @"SELECT FSETTLEORGID||'|'||FRPPOLICYID||'|'||FRPCYCLEID||'|'||FSUPPLIERID||'|'||FGROUPNUMBER||'|'||FMATERIALGROUPID||'|'||FMATERIALID
                ||'|'||FUNITID||'|'||FCURRENCYID||'|'||FACTUALQTY||'|'||FBASEACTUALQTY||'|'||FACTUALAMOUNT||'|'||FPURCHASEQTY||'|'||FBASEPURCHASEQTY||'|'||FPURCHASEAMOUNT
                ||'|'||FBASETARGETQTY||'|'||FTARGETAMOUNT||'|'||FACTUALTARGETRATE||'|'||FPURCHASETARGETRATE AS R, FBILLNO FROM NORTEDOR_LS_T_DATAREADY ORDER BY FGROUPNUMBER, FMATERIALID, FUNITID");
            // Group 1 (material 10) sums IN1 and IN2: 30 + 20 = 50, base 60 + 40 = 100, amount
            // 500, rates 100 / 200 = 50 and 100 / 400 = 25. Group 2 (material group 5, no
            // material) splits by material and unit into material 10, material 11 in unit 1 (5, 5,
            // 50) and material 11 in box unit 2 (2, 24, 100), with no targets and rates of 0.
            Assert.Equal(new[]
            {
                "1|1|1|100|1|5|10|1|7|50|100|500|50|100|500|200|1000|50|25",
                "1|1|1|100|2|5|10|1|7|50|100|500|50|100|500|0|0|0|0",
                "1|1|1|100|2|5|11|1|7|5|5|50|5|5|50|0|0|0|0",
                "1|1|1|100|2|5|11|2|7|2|24|100|2|24|100|0|0|0|0",
            }, rows.Select(r => (string)r["R"]));
            // Each of the four bills gets its own non-blank bill number.
            Assert.Equal(4, rows.Select(r => (string)r["FBILLNO"]).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().Count());

            // Counting cycle 1 again returns false and leaves the four bills as they are.
            Assert.False(Count(host, 1));
            Assert.Equal(4L, host.Scalar("SELECT COUNT(1) FROM NORTEDOR_LS_T_DATAREADY"));
        }
    }
}
