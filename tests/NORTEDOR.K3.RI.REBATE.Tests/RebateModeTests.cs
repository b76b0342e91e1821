/*
 * Tests the rebate mode form: the property rows a new mode gets and the rules that show or hide
 * dependent rows. They also cover locked rows, single choice among basis rows, the rebate way
 * lookup narrowed by return type, and reopening a saved mode. The helpers find a property's row by
 * its Property value and read or edit that row's FIsShow cell. Show returns the edit's result, so
 * a test can assert whether the form accepted a change.
 */
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace NORTEDOR.K3.RI.REBATE.Tests
{
    /// <summary>返利模式：属性行、联动规则、返利基础单选、返利方式过滤、重新打开。</summary>
    public class RebateModeTests
    {
        /// <summary>
        /// Index of the RPModeEntry row whose Property equals the name; -1 when no row matches or
        /// the field holds no collection.
        /// </summary>
        private static int Row(DynamicFormView v, string property)
            => v.Model.DataObject["RPModeEntry"] is DynamicObjectCollection rows
                ? rows.ToList().FindIndex(r => (string)r["Property"] == property) : -1;

        private static bool Shown(DynamicFormView v, string property) => (bool)v.Model.GetValue("FIsShow", Row(v, property));

        /// <summary>
        /// Returns false when the form refuses the edit, which is how a locked row shows itself.
        /// </summary>
        private static bool Show(DynamicFormView v, string property, bool show) => v.Edit("FIsShow", show, Row(v, property));

        [Fact]
        public void NewModeFillsPropertyObjectAndBasisRows()
        {
            using var host = new TestHost(BaseData.Sql);
            var v = host.Open("NORTEDOR_LS_RPMode");
            var rows = v.Model.GetEntityDataObject(v.BusinessInfo.GetEntity("FRpProperty"));
            // A new mode gets 24 property rows. None is for FBASE fields or FASSISTPROPERTYID, and
            // the first three are group number, cycle and material group.
            Assert.Equal(24, rows.Count);
            Assert.DoesNotContain(rows, r => ((string)r["Property"]).StartsWith("FBASE") || (string)r["Property"] == "FASSISTPROPERTYID");
            Assert.Equal(new[] { "FGROUPNUMBER", "FRPCYCLEID", "FMATERIALGROUPID" }, rows.Take(3).Select(r => (string)r["Property"]));
            Assert.Equal("物料名称", rows[Row(v, "FMATERIALNAME")]["PropertyName"]);
            Assert.StartsWith("勾选物料编码后自动选中", (string)rows[Row(v, "FMATERIALNAME")]["Description"]);
            Assert.True(Shown(v, "FPRESENTTYPE"));
            Assert.False(Shown(v, "FTARGETQTY"));
            // Both rebate object rows start checked, but among the three basis rows only bill type
            // 1 does.
            Assert.Equal(new[] { "1:True", "2:True" }, ((DynamicObjectCollection)v.Model.DataObject["RPModeObj"]).Select(r => r["RpObjType"] + ":" + r["IsChecked"]));
            Assert.Equal(new[] { "1:True", "2:False", "3:False" }, ((DynamicObjectCollection)v.Model.DataObject["RpBasise"]).Select(r => r["BillType"] + ":" + r["IsChecked"]));
        }

        [Fact]
        public void MaterialAndGiftRowsCarryTheirDependents()
        {
            using var host = new TestHost(BaseData.Sql);
            var v = host.Open("NORTEDOR_LS_RPMode");
            // Hiding material also hides its name, model and unit. Hiding gift type hides gift
            // quantity and cycle count, and showing it again brings those back along with
            // material, name and unit.
            Assert.True(Show(v, "FMATERIALID", false));
            Assert.False(Shown(v, "FMATERIALNAME") || Shown(v, "FMATERIALMODEL") || Shown(v, "FUNITID"));
            Assert.True(Show(v, "FPRESENTTYPE", false));
            Assert.False(Shown(v, "FENTRYPRESENTQTY") || Shown(v, "FPRESENTCYCLENUM"));
            Assert.True(Show(v, "FPRESENTTYPE", true));
            Assert.True(Shown(v, "FENTRYPRESENTQTY") && Shown(v, "FPRESENTCYCLENUM") && Shown(v, "FMATERIALID") && Shown(v, "FMATERIALNAME") && Shown(v, "FUNITID"));
        }

        [Fact]
        public void TargetPurchaseAndSaleConditionsExcludeEachOther()
        {
            using var host = new TestHost(BaseData.Sql);
            // On a fresh form, showing any one of these four hides purchase quantity and purchase
            // amount.
            foreach (var p in new[] { "FTARGETQTY", "FSALEQTY", "FSALEAMOUNT", "FPURCHASETARGETAMOUNT" })
            {
                var n = host.Open("NORTEDOR_LS_RPMode");
                Show(n, p, true);
                Assert.True(Shown(n, p) && !Shown(n, "FPURCHASEQTY") && !Shown(n, "FPURCHASEAMOUNT"), p);
            }
            var v = host.Open("NORTEDOR_LS_RPMode");
            // With purchase hidden: target qty brings in its rate, sale amount then hides target
            // qty and rate, and purchase target amount brings in its rate and hides sale amount.
            // Purchase qty finally hides purchase target amount and its rate.
            Show(v, "FPURCHASEQTY", false);
            Show(v, "FPURCHASEAMOUNT", false);
            Assert.True(Show(v, "FTARGETQTY", true));
            Assert.True(Shown(v, "FTARGETRATE"));
            Assert.True(Show(v, "FSALEAMOUNT", true));
            Assert.False(Shown(v, "FTARGETQTY") || Shown(v, "FTARGETRATE"));
            Assert.True(Show(v, "FPURCHASETARGETAMOUNT", true));
            Assert.True(Shown(v, "FPURCHASETARGETRATE"));
            Assert.False(Shown(v, "FSALEAMOUNT"));
            Assert.True(Show(v, "FPURCHASEQTY", true));
            Assert.False(Shown(v, "FPURCHASETARGETAMOUNT") || Shown(v, "FPURCHASETARGETRATE"));
        }

        [Fact]
        public void DefaultLockedRowsCannotBeChanged()
        {
            using var host = new TestHost(BaseData.Sql);
            var v = host.Open("NORTEDOR_LS_RPMode");
            // Each locked row refuses a toggle in either direction, and group number stays shown
            // afterwards.
            foreach (var p in new[] { "FGROUPNUMBER", "FRPCYCLEID", "FRPTYPE", "FMATERIALNAME", "FUNITID", "FENTRYPRESENTQTY", "FTARGETRATE", "FPURCHASETARGETRATE" })
                Assert.False(Show(v, p, !Shown(v, p)), p);
            Assert.True(Shown(v, "FGROUPNUMBER"));
        }

        [Fact]
        public void CheckingABasisRowUnchecksTheOthers()
        {
            using var host = new TestHost(BaseData.Sql);
            var v = host.Open("NORTEDOR_LS_RPMode");
            // Checking row 2 clears rows 0 and 1. Unchecking it is also accepted and leaves no row
            // checked.
            Assert.True(v.Edit("FBasiseIsChecked", true, 2));
            Assert.Equal(new[] { false, false, true }, Enumerable.Range(0, 3).Select(r => (bool)v.Model.GetValue("FBasiseIsChecked", r)));
            Assert.True(v.Edit("FBasiseIsChecked", false, 2));
            Assert.Equal(new[] { false, false, false }, Enumerable.Range(0, 3).Select(r => (bool)v.Model.GetValue("FBasiseIsChecked", r)));
        }

        [Fact]
        public void RebateWayOffersOnlyWaysOfTheRebateType()
        {
            using var host = new TestHost(BaseData.Sql);
            var v = host.Open("NORTEDOR_LS_RPMode");
            // With no return type, ways 1 and 2 are offered. Return type 2 narrows the lookup to
            // way 2, so W01 is refused by number and W02 accepted.
            Assert.Equal(new object[] { 1L, 2L }, v.F7("FRpWayId"));
            v.Edit("FRPReturnTypeID", 2);
            Assert.Equal(new object[] { 2L }, v.F7("FRpWayId"));
            Assert.False(v.EditByNumber("FRpWayId", "W01"));
            Assert.True(v.EditByNumber("FRpWayId", "W02"));
        }

        [Fact]
        public void SavedModeReopensWithItsRowIndexAndLocks()
        {
            using var host = new TestHost(BaseData.Sql);
            var v = host.Open("NORTEDOR_LS_RPMode");
            v.Edit("FNumber", "MODE02");
            v.Edit("FRPReturnTypeID", 1);
            v.EditByNumber("FRpWayId", "W01");
            // Material group is shown before saving, so the reopened mode can be checked against
            // it.
            Show(v, "FMATERIALGROUPID", true);
            v.ClickBarItem("tbSave");
            var id = v.Model.DataObject["Id"];
            // Reopening by Id keeps material group shown and group number locked. Material can
            // still be hidden, and doing so still hides its model.
            var again = host.Open("NORTEDOR_LS_RPMode", id);
            Assert.True(Shown(again, "FMATERIALGROUPID"));
            Assert.False(Show(again, "FGROUPNUMBER", false));
            Assert.True(Show(again, "FMATERIALID", false));
            Assert.False(Shown(again, "FMATERIALMODEL"));
            Assert.True(Shown(again, "FMATERIALGROUPID"));
        }
    }
}
