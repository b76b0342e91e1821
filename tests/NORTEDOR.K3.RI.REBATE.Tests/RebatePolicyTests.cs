/*
 * Drives the rebate-policy form through edits, new rows, message answers and toolbar clicks, then
 * checks model values, control state and the stored status. The form is opened past the retail
 * check on a host seeded with quarterly mode 2. Tests without a key open a new policy. Tests
 * passing 1 open the seeded policy, which starts in mode 1 with one item row.
 */
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Xunit;

namespace NORTEDOR.K3.RI.REBATE.Tests
{
    /// <summary>返利政策（零售检查之后）：模式列与对象、切换模式、组内联动、新行默认、提交校验、周期过滤、复制。</summary>
    public class RebatePolicyTests
    {
        // 季度模式 2：显示目标数量、隐藏采购数量；只启用供应商类别
        private const string Mode2 = BaseData.Sql + @"
INSERT INTO NORTEDOR_LS_RPMode (FRPMODEID, FNUMBER, FNAME, FRPRETURNTYPEID, FRPWAYID) VALUES (2,'MODE02','季度销售返利',2,2);
INSERT INTO NORTEDOR_LS_RPModeEntry (FEntryID, FRPMODEID, FSEQ, FPROPERTY, FISSHOW) VALUES (11,2,1,'FGROUPNUMBER',1),(12,2,2,'FTARGETQTY',1),(13,2,3,'FPURCHASEQTY',0);
INSERT INTO NORTEDOR_LS_RPModeObj (FEntryID, FRPMODEID, FSEQ, FRPOBJTYPE, FISCHECKED) VALUES (11,2,1,'1',0),(12,2,2,'2',1);
UPDATE NORTEDOR_LS_RPPOLICY SET FCONTENT = '每月返5%' WHERE FID = 1;";

        private static TestHost Host(out DynamicFormView v, object pk = null)
        {
            var host = new TestHost(Mode2);
            v = host.OpenBehindCheck("NORTEDOR_LS_RPPOLICY", pk);
            return host;
        }

        private static int Rows(DynamicFormView v) => v.Model.GetEntityDataObject(v.BusinessInfo.GetEntity("FRPPolicyItemEntity")).Count;

        private static decimal Dec(DynamicFormView v, string key, int row) => (decimal)v.Model.GetValue(key, row);

        [Fact]
        public void ModeSetsColumnsCycleTypeAndObjectFields()
        {
            using var host = Host(out var v);
            Assert.True(v.Edit("FRPModeID", 2));
            Assert.Empty(v.Messages);
            Assert.True(v.GetControl("FTargetQty").Visible);
            Assert.False(v.GetControl("FPurchaseQty").Visible);
            Assert.Equal("Q", v.Model.GetValue("FRPCycleType"));
            Assert.False(v.StyleManager.IsEnabled("FSUPPLIERID"));
            Assert.True(v.StyleManager.IsEnabled("FSupplierTypeId"));
            v.NewEntryRow("FRPPolicySupplier");
            Assert.False(v.Edit("FSUPPLIERID", 100, 0));
        }

        [Fact]
        public void ChangingTheModeAsksAndClearingItLeavesOneEmptyRow()
        {
            using var host = Host(out var v, 1);
            // Policy 1 already has mode 1, so the change waits on a Yes/No question. No restores
            // mode 1 and keeps its item row, with the target quantity still hidden.
            v.Edit("FRPModeID", 2);
            Assert.Equal(MessageBoxOptions.YesNo, v.Messages.Single(m => m.Waiting).Options);
            v.Answer(MessageBoxResult.No);
            Assert.Equal(1L, ((DynamicObject)v.Model.GetValue("FRPModeID"))["Id"]);
            Assert.Equal(1, Rows(v));
            Assert.False(v.GetControl("FTargetQty").Visible);
            v.Edit("FRPModeID", 2);
            v.Answer(MessageBoxResult.Yes);
            Assert.Equal(0, Rows(v));
            Assert.True(v.GetControl("FTargetQty").Visible);
            Assert.Equal("Q", v.Model.GetValue("FRPCycleType"));
            // Clearing the mode, once confirmed, leaves a single blank item row with no cycle and
            // hides the first panel of BOS_List.
            v.Edit("FRPModeID", null);
            v.Answer(MessageBoxResult.Yes);
            Assert.Null(v.Model.GetValue("FRPModeID"));
            Assert.Equal(1, Rows(v));
            Assert.Null(v.Model.GetValue("FRPCycleID", 0));
            Assert.True(v.GetControl<SplitContainer>("BOS_List").FirstPanelHidden);
        }

        [Fact]
        public void NewEntryRowTakesGroupAndCycleOfTheRowAbove()
        {
            using var host = Host(out var v, 1);
            // Row 0 of policy 1 carries cycle 1. After its group is set to 3, a new row copies
            // group 3 and cycle 1 from the row above it.
            v.Edit("FGroupNumber", 3, 0);
            v.NewEntryRow("FRPPolicyItemEntity");
            Assert.Equal(3, v.Model.GetValue("FGroupNumber", 1));
            Assert.Equal(1L, v.Model.GetValue("FRPCycleID", 1) is DynamicObject c ? c["Id"] : null);
        }

        [Fact]
        public void EntryValuesClearTheirPairAndGoToTheGroupsRows()
        {
            using var host = Host(out var v, 1);
            // Of the three rows, row 2 moves to group 2 and row 1 becomes a gift row, so only row
            // 0 and the gift row share group 1.
            v.NewEntryRow("FRPPolicyItemEntity");
            v.NewEntryRow("FRPPolicyItemEntity");
            v.Edit("FGroupNumber", 2, 2);
            v.Edit("FPresentType", "1", 1);
            // A purchase amount of 500 on row 0 zeroes its paired purchase quantity. It is not
            // copied to the gift row or to row 2 in another group.
            Assert.True(v.Edit("FPurchaseAmount", 500m, 0));
            Assert.Equal(0m, Dec(v, "FPurchaseQty", 0));
            Assert.Equal(0m, Dec(v, "FPurchaseAmount", 1)); // 赠品行不联动
            Assert.Equal(0m, Dec(v, "FPurchaseAmount", 2)); // 别的组号
            v.Edit("FPresentType", "0", 1);
            v.Edit("FTargetQty", 20m, 0);
            Assert.Equal(20m, Dec(v, "FTargetQty", 1));
            v.Edit("FRPRate", 8m, 0);
            Assert.Equal(0m, Dec(v, "FRPAmount", 0));
            Assert.Equal(0m, Dec(v, "FRPRate", 1)); // 累计方式 1：返利率不联动
            // After switching to cumulation type 2, rebate amount 3 is copied within the group and
            // row 0's paired rate is zeroed.
            v.Edit("FCumulatationType", "2");
            v.Edit("FRPAmount", 3m, 0);
            Assert.Equal(3m, Dec(v, "FRPAmount", 1));
            Assert.Equal(0m, Dec(v, "FRPRate", 0));
            // Row 1 becomes a gift row again to show that the rebate type, unlike the amounts
            // above, still reaches it, while row 2 stays empty.
            v.Edit("FPresentType", "1", 1);
            v.Edit("FRPType", "2", 0);
            Assert.Equal("2", v.Model.GetValue("FRPType", 1)); // 返利方式到组内每一行
            Assert.Null(v.Model.GetValue("FRPType", 2));
            Assert.True(v.Edit("FRPType", null, 0)); // 清空不联动，也不出错
            Assert.Equal("2", v.Model.GetValue("FRPType", 1));
        }

        [Fact]
        public void SubmitRefusesAGiftRowWithoutGiftQuantity()
        {
            using var host = Host(out var v, 1);
            // The new row 1 is a gift row with no gift quantity. The message counts rows from 1,
            // so index 1 is reported as row 2.
            v.NewEntryRow("FRPPolicyItemEntity");
            v.Edit("FPresentType", "1", 1);
            v.ClickBarItem("tbSubmit");
            Assert.Equal("第2行物料范围的“赠品数量”必须大于0！", v.Messages.Single(m => m.Type == MessageBoxType.Error).Text);
            // The refused submit leaves the stored status at C. After a gift quantity of 1, the
            // same submit stores B.
            Assert.Equal("C", host.Scalar("SELECT FDOCUMENTSTATUS FROM NORTEDOR_LS_RPPOLICY WHERE FID = 1"));
            v.Edit("FEntryPresentQty", 1m, 1);
            v.ClickBarItem("tbSubmit");
            Assert.Equal("B", host.Scalar("SELECT FDOCUMENTSTATUS FROM NORTEDOR_LS_RPPOLICY WHERE FID = 1"));
        }

        [Fact]
        public void SubmitRefusesRowsOfOneGroupAndCycleThatDiffer()
        {
            using var host = Host(out var v, 1);
            // The new row joins group 1 and cycle C202601. Its quantity 50 is set while it sits in
            // C202602, and then it moves back. It ends in row 0's group and cycle with a different
            // purchase quantity, which submit refuses.
            v.NewEntryRow("FRPPolicyItemEntity");
            v.EditByNumber("FRPCycleID", "C202602", 1);
            v.Edit("FRPType", "1", 1);
            v.Edit("FPurchaseQty", 50m, 1);
            v.EditByNumber("FRPCycleID", "C202601", 1);
            v.ClickBarItem("tbSubmit");
            Assert.Equal("同一组号（1）的非赠品行的购买数量、购买金额、指标数量或指标金额必须相同！", v.Messages.Single(m => m.Type == MessageBoxType.Error).Text);
            Assert.Equal("C", host.Scalar("SELECT FDOCUMENTSTATUS FROM NORTEDOR_LS_RPPOLICY WHERE FID = 1"));
        }

        [Fact]
        public void CycleOffersOnlyCyclesOfTheCycleType()
        {
            using var host = Host(out var v, 1);
            // Row 0 expects cycle ids 1 and 2 and refuses C2026Q1 by number under the policy's
            // cycle type.
            Assert.Equal(new object[] { 1L, 2L }, v.F7("FRPCycleID", 0));
            Assert.False(v.EditByNumber("FRPCycleID", "C2026Q1", 0));
            // With the cycle type blanked, C202602 is accepted and fills the cycle type back in as
            // M.
            v.Edit("FRPCycleType", "");
            Assert.True(v.EditByNumber("FRPCycleID", "C202602", 0));
            Assert.Equal("M", v.Model.GetValue("FRPCycleType"));
        }

        [Fact]
        public void CopyDropsNameAndContentAndNewPolicyTakesTheCurrentOrg()
        {
            using var host = Host(out var v, 1);
            // Copying policy 1 blanks the name and the content seeded by Mode2 and keeps its one
            // item row. The copy starts unsaved, with no bill number and status A.
            v.ClickBarItem("tbCopy");
            Assert.True(string.IsNullOrWhiteSpace((string)v.Model.GetValue("FName")));
            Assert.True(string.IsNullOrWhiteSpace((string)v.Model.GetValue("FContent")));
            Assert.Equal(1, Rows(v));
            Assert.Equal((null, "A"), (v.Model.GetValue("FBillNo"), v.Model.GetValue("FDocumentStatus")));
            v.ClickBarItem("tbSave");
            Assert.Equal(2L, host.Scalar("SELECT COUNT(DISTINCT FBILLNO) FROM NORTEDOR_LS_RPPOLICY"));
            // A brand-new policy fills FSaleOrgID on row 0 with the org numbered 100.
            var n = host.OpenBehindCheck("NORTEDOR_LS_RPPOLICY");
            Assert.Equal("100", ((DynamicObject)n.Model.GetValue("FSaleOrgID", 0))["FNumber"]);
        }
    }
}
