/*
 * These tests drive the rebate calculation wizard through a TestHost seeded with base data. Step 0
 * queries policies by organisation, mode and cycle, and successive Next calls pass through
 * prepared data and the count to the results grid at step index 3. Finish then writes statements.
 * The helpers insert prepared rows with organisation 1, cycle 1 and currency 1 fixed, and policy 2
 * with its entries, so each test spells out only the columns that vary. Show flattens grid rows
 * into a short string, and the tests compare that string, balance rows and statement rows with
 * expected values.
 */
using System;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace NORTEDOR.K3.RI.REBATE.Tests
{
    /// <summary>The rebate calculation wizard NORTEDOR_LS_RPCalcPlatform: policies, prepared data, count, results, statements.</summary>
    public class CalculationWizardTests
    {
        private const string Wizard = "NORTEDOR_LS_RPCalcPlatform";

        /// <summary>
        /// Reads the step's FEntity grid from its model's data object. The cast throws if that
        /// property is not a collection.
        /// </summary>
        private static DynamicObjectCollection Rows(DynamicFormView step) => (DynamicObjectCollection)step.Model.DataObject["FEntity"];

        /// <summary>
        /// Fields within a row are joined with ':' and rows with ';'. Decimals use the invariant
        /// "0.##" format, so 16.6665 shows as "16.67" and 30.00 as "30". Other values go through
        /// Convert.ToString, so a null shows as an empty string.
        /// </summary>
        private static string Show(DynamicObjectCollection rows, params string[] keys) => string.Join(";", rows.Select(r => string.Join(":",
            keys.Select(k => r[k] is decimal d ? d.ToString("0.##", CultureInfo.InvariantCulture) : Convert.ToString(r[k])))));

        /// <summary>Prepared rows of org 1, cycle 1, currency 1: "policy,group,supplier,material,material group,qty,amount,purchase amount".</summary>
        private static void Ready(TestHost host, params string[] rows) => host.Sql("INSERT INTO NORTEDOR_LS_T_DATAREADY (FSETTLEORGID, FRPCYCLEID, FCURRENCYID, FUNITID, FRPPOLICYID, FGROUPNUMBER, FSUPPLIERID, FMATERIALID, FMATERIALGROUPID, FACTUALQTY, FACTUALAMOUNT, FPURCHASEAMOUNT) VALUES "
            + string.Join(",", rows.Select(r => $"(1,1,1,1,{r})")));

        /// <summary>Audited policy 2 of org 1, mode 1, rows in cycle 1: "group, material, rebate type, " then the given columns.</summary>
        private static void Policy(TestHost host, string cumulation, string columns, params string[] rows)
        {
            // Policy 2 has status 'C', organisation 1, mode 1 and return type '1'. Only its
            // cumulation type comes from the caller, so QueryPolicies finds it.
            host.Sql($"INSERT INTO NORTEDOR_LS_RPPOLICY (FID, FBILLNO, FDOCUMENTSTATUS, FCOMPANYORGUNITID, FRPMODEID, FCUMULATATIONTYPE, FRETURNTYPE) VALUES (2,'POL002','C',1,1,'{cumulation}','1')");
            // Each entry string is prefixed with FID 2, cycle 1 and unit 1. Its own values must
            // follow the order of group, material, rebate type and then the caller's column list.
            // For example, "1,10,'1',5,100,1000,0,0" becomes (2,1,1,1,10,'1',5,100,1000,0,0).
            host.Sql($"INSERT INTO NORTEDOR_LS_RPPOLICYEntry (FID, FRPCYCLEID, FUNITID, FGROUPNUMBER, FMATERIALID, FRPTYPE, {columns}) VALUES " + string.Join(",", rows.Select(r => $"(2,1,1,{r})")));
        }

        /// <summary>
        /// Leaves the wizard on step 0 with the policies found for organisation 1, mode 1 and cycle
        /// 1 listed, and their check boxes as the wizard set them.
        /// </summary>
        private static WizardView QueryPolicies(TestHost host)
        {
            var wizard = (WizardView)host.OpenBehindCheck(Wizard);
            var step = wizard.Top;
            step.Edit("FQueryOrgId", 1L);
            step.Edit("FQueryRPModeId", 1L);
            step.Edit("FQueryRPCycleId", 1L);
            step.ClickButton("FBtnQuery");
            return wizard;
        }

        /// <summary>Policy 2's results at step 4: "group/material:rebate" (and gift quantities when asked).</summary>
        private static string Results(TestHost host, params string[] more)
        {
            var wizard = QueryPolicies(host);
            // Three Next calls from step 0 should land on index 3, the results step. The assertion
            // fails if any step kept the wizard back with a message.
            wizard.Next(); wizard.Next(); wizard.Next();
            Assert.Equal(3, wizard.CurrentStep);
            // Each result row shows as policy, group, supplier, material and rebate, then any
            // extra keys in order, e.g. "2:3:100:10:50".
            return Show(Rows(wizard.Top), new[] { "FRPPolicyID_Id", "FGroupNumber", "FSUPPLIERID_Id", "FMaterialID_Id", "FRPAmount" }.Concat(more).ToArray());
        }

        [Fact]
        public void WizardTakesCheckedPoliciesToStatementsAndBalances()
        {
            using var host = new TestHost(BaseData.Sql);
            host.Grant(Wizard, "0050569415dd9e7711e3c89a18d908f2", 1);
            // These are three cycle-1 rows of policy 1: two for supplier 100 (quantity 60, amount
            // 600 each) and one for supplier 101 (quantity 200, amount 1000).
            Ready(host, "1,1,100,10,5,60,600,0", "1,1,100,10,5,60,600,0", "1,1,101,10,5,200,1000,0");
            // This row is in cycle 2, so it must not reach any step of the cycle-1 query.
            host.Sql("INSERT INTO NORTEDOR_LS_T_DATAREADY (FSETTLEORGID, FRPCYCLEID, FRPPOLICYID, FGROUPNUMBER, FSUPPLIERID, FMATERIALID, FACTUALQTY, FACTUALAMOUNT) VALUES (1,2,1,1,100,10,500,5000)");
            // Supplier 100 already has a balance with receivable 10, received 4 and balance 6.
            // This row is the starting point for the balance check after the results step.
            host.Sql("INSERT INTO NORTEDOR_T_LS_AccountBalance (FORGID, FACCOUNTID, FSUPPLYID, FCURRENCYID, FRECEIVABLEREBATE, FRECEIVEDREBATE, FBALANCEAMOUNT) VALUES (1,1,100,1,10,4,6)");

            var wizard = (WizardView)host.OpenBehindCheck(Wizard);
            var step = wizard.Top;
            // The organisation lookup offers only organisation 1. It is then picked by its number
            // "100" rather than set by id.
            Assert.Equal(new object[] { 1L }, step.F7("FQueryOrgId"));
            Assert.True(step.EditByNumber("FQueryOrgId", "100"));
            step.Edit("FQueryRPModeId", 1L);
            Assert.Equal(new object[] { 1L, 2L }, step.F7("FQueryRPCycleId"));
            Assert.True(step.EditByNumber("FQueryRPCycleId", "C202601"));
            step.ClickButton("FBtnQuery");
            // The query finds exactly one policy, policy 1 of organisation 1 in cycle 1.
            Assert.Equal("1:1:1", Show(Rows(step), "FOrgId_Id", "FRPPolicyID_Id", "FRPCycleID_Id"));

            wizard.Next();
            // Step 1 lists only the three cycle-1 rows. The cycle-2 row with quantity 500 is
            // absent.
            Assert.Equal("100:60:600;100:60:600;101:200:1000", Show(Rows(wizard.Top), "FSUPPLIERID_Id", "FActualQty", "FActualAmount"));
            wizard.Next();
            Assert.Equal(3, Rows(wizard.Top).Count);
            wizard.Next();
            var result = wizard.Top;
            // Each rebate here is 5% of its row's amount: 600 gives 30 and 1000 gives 50.
            Assert.Equal("100:30;100:30;101:50", Show(Rows(result), "FSUPPLIERID_Id", "FRPAmount"));
            // Reaching the results step has already updated balances. Supplier 100's receivable
            // goes from 10 to 70 (10+30+30) and its balance from 6 to 66. Supplier 101 gets a new
            // row of 50:50.
            Assert.Equal("100:70:66;101:50:50", host.Scalar("SELECT group_concat(FSUPPLYID||':'||FRECEIVABLEREBATE||':'||FBALANCEAMOUNT, ';') FROM (SELECT * FROM NORTEDOR_T_LS_AccountBalance WHERE FACCOUNTID = 1 AND FORGID = 1 AND FCURRENCYID = 1 ORDER BY FSUPPLYID)"));

            // Unchecks the second result row, supplier 100's second rebate of 30, so Finish leaves
            // it out.
            result.Edit("FCheckBox", false, 1);
            wizard.ClickButton("FFinish");
            var head = $"1/1/1/1/111A/{DateTime.Today:yyyy-MM-dd} 00:00:00";
            // Two statement heads are written. Return type, return type ex, bill source and
            // document status are concatenated with no separator, and the bill date is today.
            Assert.Equal(head + ";" + head, host.Scalar("SELECT group_concat(FFINANCEORGID||'/'||FSETTLECURRID||'/'||FEXCHANGERATE||'/'||FACCOUNTID||'/'||FRETURNTYPE||FRETURNTYPEEX||FBILLSOURCE||FDOCUMENTSTATUS||'/'||FBILLDATE, ';') FROM NORTEDOR_LS_T_RPSTATEMENT"));
            // There is one entry per supplier. Supplier 100 carries 30 rather than 60 because its
            // unchecked row is excluded, and supplier 101 carries 50.
            Assert.Equal("5:100:1:1:10:30:30;6:101:1:1:10:50:50", host.Scalar("SELECT group_concat(FID||':'||FRPOBJECTID||':'||FRPPOLICYID||':'||FRPCYCLEID||':'||FMATERIALID||':'||FRPAMOUNT||':'||FCONAMOUNT, ';') FROM NORTEDOR_LS_T_RPSTATEMENTENTRY"));

            wizard.Previous();
            Assert.Equal(3, Rows(wizard.Top).Count);
            wizard.Previous();
            // Going back keeps step 2's three rows, while step 1's grid is empty after the return.
            Assert.Empty(Rows(wizard.Top));
        }

        [Fact]
        public void BalancesStayAsTheyWereWhenSavingTheNewOnesFails()
        {
            using var host = new TestHost(BaseData.Sql);
            Ready(host, "1,1,100,10,5,120,1200,0", "1,1,101,10,5,120,1200,0");
            host.Sql("INSERT INTO NORTEDOR_T_LS_AccountBalance (FORGID, FACCOUNTID, FSUPPLYID, FCURRENCYID, FRECEIVABLEREBATE, FRECEIVEDREBATE, FBALANCEAMOUNT) VALUES (1,1,100,1,10,4,6)");
            // The trigger aborts every insert into the balance table. Supplier 101, which has no
            // balance row, therefore fails while the new balances are saved.
            host.Sql("CREATE TRIGGER NewBalanceFails BEFORE INSERT ON NORTEDOR_T_LS_AccountBalance BEGIN SELECT RAISE(ABORT, '余额保存失败'); END");
            var wizard = QueryPolicies(host);
            wizard.Next(); wizard.Next(); wizard.Next();
            // The database error text reaches the results step as its single message.
            Assert.Contains("余额保存失败", wizard.Top.Messages.Single().Text);
            // Supplier 100's existing row is still 10:6, so its update was not kept when the
            // insert failed.
            Assert.Equal("100:10:6", host.Scalar("SELECT group_concat(FSUPPLYID||':'||FRECEIVABLEREBATE||':'||FBALANCEAMOUNT) FROM NORTEDOR_T_LS_AccountBalance"));
        }

        [Fact]
        public void FinishMakesNoStatementWithoutTodaysRateOfTheSettleCurrency()
        {
            using var host = new TestHost(BaseData.Sql);
            // The prepared row uses settle currency 7. By the test's name, that currency has no
            // exchange rate valid today.
            host.Sql("INSERT INTO NORTEDOR_LS_T_DATAREADY (FSETTLEORGID, FRPCYCLEID, FCURRENCYID, FUNITID, FRPPOLICYID, FGROUPNUMBER, FSUPPLIERID, FMATERIALID, FACTUALQTY, FACTUALAMOUNT) VALUES (1,1,7,1,1,1,100,10,120,1200)");
            var wizard = QueryPolicies(host);
            wizard.Next(); wizard.Next(); wizard.Next();
            wizard.ClickButton("FFinish");
            Assert.Equal("结算币别没有当天有效的汇率，不能生成返利结算单！", wizard.Messages.Last().Text);
            // Finish shows the message and writes no statement head.
            Assert.Equal(0L, host.Scalar("SELECT COUNT(*) FROM NORTEDOR_LS_T_RPSTATEMENT"));
        }

        [Fact]
        public void FinishedStatementShowsTheInboundRowsBehindItApartFromItsDataReadyBill()
        {
            using var host = new TestHost(BaseData.Sql + @"
INSERT INTO T_STK_INSTOCK (FID, FBILLNO, FDATE, FDOCUMENTSTATUS, FPURCHASEORGID, FSUPPLIERID, FSETTLECURRID) VALUES (1,'IN1','2026-01-10','C',1,100,1),(2,'IN2','2026-01-20','C',1,102,1);
INSERT INTO T_STK_INSTOCKENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FUNITID, FREALQTY, FAMOUNT) VALUES (1,1,1,10,1,60,600),(2,2,1,10,1,50,500);");
            // Runs the preparation count of PurchaseDataPreparationTests on the two audited
            // inbound bills IN1 and IN2 before the wizard is opened.
            PurchaseDataPreparationTests.Count(host, 1);
            var wizard = QueryPolicies(host);
            wizard.Next(); wizard.Next(); wizard.Next();
            wizard.ClickButton("FFinish");
            long id = Convert.ToInt64(host.Scalar("SELECT FID FROM NORTEDOR_LS_T_RPSTATEMENT"));
            // The same detail view is opened from the statement list, keyed by the statement's id,
            // and from the data-ready list, keyed by 1. The bar item key is written in different
            // case for the two lists.
            foreach (var (form, key, item, rpId) in new[] { ("NORTEDOR_LS_RPM_RPStatements", id, "tbViewResultDetail", id), ("NORTEDOR_LS_DataReady", 1L, "TBVIEWRESULTDETAIL", 1L) })
            {
                host.Grant(form, "553d94c5b7469e");
                var list = host.OpenListBehindCheck(form);
                list.Select(key);
                list.ClickBarItem(item);
                // Both views list the same two inbound rows. The only difference is the first
                // column, which is the id of the bill the view was opened from.
                Assert.Equal($"{rpId}:IN1:2026-01-10 00:00:00:100:10:1:60:600;{rpId}:IN2:2026-01-20 00:00:00:102:10:1:50:500", PurchaseDataPreparationTests.Details(list.ShownForms.Single().View));
            }
        }

        [Fact]
        public void NextWithNothingCheckedStaysWithTheStepsMessage()
        {
            using var host = new TestHost(BaseData.Sql);
            var wizard = QueryPolicies(host);
            var step = wizard.Top;
            // Unchecks the only policy row, so step 0 has nothing checked.
            step.Edit("FCheckBox", false, 0);
            // Finish is refused on step 0.
            Assert.False(wizard.ClickButton("FFinish"));
            wizard.Next();
            Assert.Equal(0, wizard.CurrentStep);
            // Next stays on step 0 and the wizard shows the step's message.
            Assert.Equal("请选择需要进行返利计算的政策！", wizard.Messages.Single().Text);

            step.Edit("FCheckBox", true, 0);
            wizard.Next();
            Assert.Equal(1, wizard.CurrentStep);
            // With no prepared data, step 1 opens with its own message saying the data is not yet
            // prepared.
            Assert.StartsWith("当前条件下返利数据还没有准备", wizard.Top.Messages.Single().Text);
            wizard.Next();
            Assert.Equal(1, wizard.CurrentStep);
            // A further Next stays on step 1 and adds the full message at wizard level.
            Assert.Equal("当前条件下返利数据还没有准备，请先进行数据准备后再进行计算", wizard.Messages.Last().Text);
        }

        [Fact]
        public void CountAtStepTwoPreparesTheAuditedInboundThenLoadsIt()
        {
            using var host = new TestHost(BaseData.Sql);
            host.Sql("INSERT INTO T_STK_INSTOCK (FID, FBILLNO, FDATE, FDOCUMENTSTATUS, FPURCHASEORGID, FSUPPLIERID, FSETTLECURRID) VALUES (1,'IN1','2026-01-15 00:00:00','C',1,100,1)");
            // This is one audited inbound entry for supplier 100 with quantity 120 and amount
            // 1200.
            host.Sql("INSERT INTO T_STK_INSTOCKENTRY (FENTRYID, FID, FSEQ, FMATERIALID, FUNITID, FBASEUNITID, FREALQTY, FBASEUNITQTY, FAMOUNT) VALUES (1,1,1,10,1,1,120,120,1200)");
            var wizard = QueryPolicies(host);
            wizard.Next();
            var step = wizard.Top;
            Assert.Empty(Rows(step));
            // Step 1 starts empty, and the count button prepares the inbound data and loads it
            // into the grid.
            step.ClickButton("FBTNCOUNT");
            Assert.Equal("100:120:1200", Show(Rows(step), "FSUPPLIERID_Id", "FActualQty", "FActualAmount"));
        }

        [Fact]
        public void RebateOnlyWhereEveryThresholdIsReached()
        {
            using var host = new TestHost(BaseData.Sql);
            Policy(host, "1", "FRPRATE, FPURCHASEQTY, FPURCHASEAMOUNT, FPURCHASETARGETAMOUNT, FPURCHASETARGETRATE",
                "1,10,'1',5,100,1000,0,0", "2,10,'1',5,0,0,1000,80", "3,10,'1',5,100,1000,0,0");
            Ready(host, "2,1,100,10,5,120,900,0", "2,2,100,10,5,10,1200,700", "2,3,100,10,5,120,1000,0", "2,3,101,10,5,60,1000,0");
            // Group 1's quantity 120 passes but its amount 900 falls short, so it gets no rebate.
            // Group 2 reaches the 1000 amount but still gives nothing. In group 3, supplier 101's
            // quantity 60 falls short, so only supplier 100, with 120 and 1000, gets 5% of 1000 =
            // 50.
            Assert.Equal("2:3:100:10:50", Results(host));
        }

        [Fact]
        public void FullCumulationRebatesEachRowByRateOrAmountOfItsPolicyRow()
        {
            using var host = new TestHost(BaseData.Sql);
            Policy(host, "1", "FMATERIALGROUPID, FRPRATE, FRPAMOUNT, FPURCHASEQTY",
                "1,10,'1',5,5,0,10", "1,0,'1',5,2,0,10", "2,10,'2',5,0,1.5,10");
            Ready(host, "2,1,100,10,5,10,333.33,0", "2,1,100,11,5,5,500,0", "2,2,100,10,5,8,80,0", "2,2,100,10,5,4,40,0");
            // Material 10 takes 5% of 333.33 = 16.67. Material 11 matches the material-0 row
            // through material group 5 and takes 2% of 500 = 10. Group 2 uses type '2' at 1.5 per
            // unit: 8 gives 12 and 4 gives 6.
            Assert.Equal("2:1:100:10:16.67;2:1:100:11:10;2:2:100:10:12;2:2:100:10:6", Results(host));
            // Supplier 100's new balance is the sum of the four rebates: 16.67+10+12+6 = 44.67.
            Assert.Equal("100:44.67:44.67", host.Scalar("SELECT group_concat(FSUPPLYID||':'||FRECEIVABLEREBATE||':'||FBALANCEAMOUNT) FROM NORTEDOR_T_LS_AccountBalance"));
        }

        [Fact]
        public void ExcessCumulationRebatesThePartAboveTheLargestThresholdOnce()
        {
            using var host = new TestHost(BaseData.Sql);
            Policy(host, "2", "FRPRATE, FRPAMOUNT, FPURCHASEQTY, FPURCHASEAMOUNT, FPURCHASETARGETAMOUNT",
                "1,10,'1',10,0,0,1000,1500", "1,11,'1',10,0,0,1000,1500", "2,10,'2',0,2,100,0,0");
            Ready(host, "2,1,100,11,5,1,1200,0", "2,1,100,10,5,1,800,0", "2,2,100,10,5,70,700,0", "2,2,100,10,5,60,600,0");
            // Group 1 totals 2000 against a largest threshold of 1500, so the excess of 500 at 10%
            // gives 50. Group 2 totals quantity 130 against 100, so the excess of 30 at 2 per unit
            // gives 60. Each group's rebate appears on a single row.
            Assert.Equal("2:1:100:11:50;2:2:100:10:60", Results(host));
        }

        [Fact]
        public void GiftsPerGiftRowByWholeMultiplesOfTheBase()
        {
            using var host = new TestHost(BaseData.Sql);
            Policy(host, "1", "FPRESENTTYPE, FPURCHASEQTY, FPRESENTCYCLENUM, FENTRYPRESENTQTY, FBASEPRESENTQTY",
                "1,10,'3','0',10,10,0,0", "1,12,'3','1',0,0,2,24", "2,10,'3','0',5,0,0,0", "2,12,'3','1',0,0,3,3");
            Ready(host, "2,1,100,10,5,25,250,0", "2,2,100,10,5,6,60,0");
            // Gifts land on the gift row of material 12 with rebate 0. Group 1's quantity of 25
            // holds two whole 10s, giving 2×2 = 4 gifts and 2×24 = 48 base. Group 2's quantity of
            // 6 holds one 5, giving 3 and 3.
            Assert.Equal("2:1:100:12:0:4:48;2:2:100:12:0:3:3", Results(host, "FPresentQty", "FBasePresentQty"));
        }
    }
}
