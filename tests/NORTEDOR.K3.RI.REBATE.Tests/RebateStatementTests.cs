/*
 * Covers the supplier rebate statement bill and list, plus the account-balance form, all opened
 * past the retail check on the Seed data. Tests drive return-type changes, amount and rate edits,
 * org and currency changes, copies, settle and write-off buttons, the policy lookup, permissions
 * and deletes. They then compare model values, column visibility, messages, shown forms and table
 * contents.
 */
using System;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace NORTEDOR.K3.RI.REBATE.Tests
{
    /// <summary>返利结算单（单据、列表）与供应商返利余额。</summary>
    public class RebateStatementTests
    {
        /// <summary>
        /// Gives a date relative to today, so the seeded exchange rates are current or expired
        /// whatever day the tests run.
        /// </summary>
        private static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss");

        // 1 未审核 返现金(扩展 2)；2 已审核 合并；3 未审核 抵货款，消耗为负；余额：组织 1 供应商主档 100/101，组织 2 对照
        private static readonly string Seed = BaseData.Sql + $@"
INSERT INTO NORTEDOR_LS_T_RPSTATEMENT (FID, FBILLNO, FDOCUMENTSTATUS, FFINANCEORGID, FSETTLECURRID, FACCOUNTID, FRETURNTYPE, FRETURNTYPEEX) VALUES
 (1,'ST001','A',1,1,1,'1','2'),(2,'ST002','C',1,1,1,'4',' '),(3,'ST003','A',1,1,1,'3',' ');
INSERT INTO NORTEDOR_LS_T_RPSTATEMENTENTRY (FEntryID, FID, FSEQ, FRPOBJECTID, FRPAMOUNT, FCONAMOUNT, FCONQTY, FTOTALRPAMOUNT) VALUES
 (1,1,1,100,100,30,3,30),(2,1,2,102,50,10,1,10),(3,2,1,101,80,0,0,0),(4,3,1,100,60,-20,0,0);
INSERT INTO NORTEDOR_T_LS_AccountBalance (FID, FORGID, FACCOUNTID, FSUPPLYID, FCURRENCYID, FRECEIVABLEREBATE, FRECEIVEDREBATE, FBALANCEAMOUNT) VALUES
 (1,1,1,100,1,500,100,400),(2,1,1,101,1,300,0,300),(3,2,1,100,1,500,100,400);
INSERT INTO NORTEDOR_LS_RPPOLICY (FID, FBILLNO, FDOCUMENTSTATUS, FCOMPANYORGUNITID, FRETURNTYPE) VALUES (2,'POL002','C',1,'2'),(3,'POL003','C',2,'1');
INSERT INTO T_BD_RATE (FRATEID, FCYFORID, FCYTOID, FEXCHANGERATE, FBEGDATE, FENDDATE) VALUES
 (1,7,1,6.5,'{Day(-400)}','{Day(-1)}'),(2,7,1,7.1,'{Day(0)}','{Day(30)}'),(3,1,7,0.14,'{Day(-10)}','{Day(30)}');";

        private static object Get(DynamicFormView v, string key, int row = -1) => v.Model.GetValue(key, row);

        private static long Id(DynamicFormView v, string key, int row = -1) => Convert.ToInt64(((DynamicObject)Get(v, key, row))["Id"]);

        /// <summary>
        /// An empty result means all four cash and press columns are hidden, and 4 means all are
        /// shown.
        /// </summary>
        private static string[] Visible(DynamicFormView v)
            => new[] { "FReturnCash", "FReturnCashRate", "FPressAmount", "FPressRate" }.Where(k => v.GetControl(k).Visible).ToArray();

        [Fact]
        public void StatementOpensWithItsReturnTypeAndAmounts()
        {
            using var host = new TestHost(Seed);
            var v = host.OpenBehindCheck("NORTEDOR_LS_RPM_RPStatements", 1);
            Assert.True(v.GetControl("FReturnType").Enabled);
            Assert.Empty(Visible(v));
            // Statement 1's consumed amounts 30 and 10 give 40. Its rebate amounts 100 and 50,
            // less that 40, give 110.
            Assert.Equal((30m + 10m, 150m - 40m), ((decimal)Get(v, "FSYAmount"), (decimal)Get(v, "FLJAmount")));
            Assert.False(v.GetControl("FAccountID").Enabled);
        }

        [Fact]
        public void ReturnTypeRules()
        {
            using var host = new TestHost(Seed);
            // Statement 3 opens with the return type disabled. Its consumption of -20 is expected
            // as 20 and taken from its 60, leaving 40.
            var locked = host.OpenBehindCheck("NORTEDOR_LS_RPM_RPStatements", 3);
            Assert.False(locked.GetControl("FReturnType").Enabled);
            Assert.Equal((20m, 60m - 20m), ((decimal)Get(locked, "FSYAmount"), (decimal)Get(locked, "FLJAmount")));
            // Statement 2 shows all four columns. Cash 30 on its row of 80 fills press with 50.
            // The switch to type 3 is refused, keeping type 4 and both amounts.
            var four = host.OpenBehindCheck("NORTEDOR_LS_RPM_RPStatements", 2);
            Assert.Equal(4, Visible(four).Length);
            four.Edit("FReturnCash", 30m, 0);
            four.Edit("FReturnType", "3");
            Assert.Equal("4", Get(four, "FReturnType"));
            Assert.Equal((4, 30m, 50m), (Visible(four).Length, (decimal)Get(four, "FReturnCash", 0), (decimal)Get(four, "FPressAmount", 0)));

            var v = host.OpenBehindCheck("NORTEDOR_LS_RPM_RPStatements", 1);
            // Account 2 becomes the default before type 2 is chosen, so the account is expected to
            // follow the default on the type change.
            host.Sql("UPDATE T_RPM_ACCOUNT SET FISDEFAULT = 0 WHERE FID = 1; UPDATE T_RPM_ACCOUNT SET FISDEFAULT = 1 WHERE FID = 2;");
            v.Edit("FReturnType", "4");
            Assert.Equal(4, Visible(v).Length);
            v.Edit("FReturnCash", 40m, 0);
            // From type 4, the change to 3 is refused with a message. The type falls back to 1,
            // the value statement 1 was stored with, and cash and press are cleared and hidden.
            v.Edit("FReturnType", "3");
            Assert.Equal("1", Get(v, "FReturnType"));
            Assert.Contains(v.Messages, m => m.Text == "返还形式只能选择“返现金和抵货款合并”！");
            Assert.Equal((0m, 0m), ((decimal)Get(v, "FReturnCash", 0), (decimal)Get(v, "FPressAmount", 0)));
            Assert.Empty(Visible(v));
            v.Edit("FReturnType", "2");
            Assert.Equal("2", Get(v, "FReturnType"));
            Assert.Equal(2L, Id(v, "FAccountID"));

            // Messages are cleared so the save's message is the only one. Saving with extended
            // type 3 is refused, and the stored type stays 1.
            v.Messages.Clear();
            v.Edit("FReturnTypeEx", "3");
            v.ClickBarItem("tbSave");
            Assert.Equal("返还形式只能选择“返现金和抵货款合并”！", v.Messages.Single().Text);
            Assert.Equal("1", host.Scalar("SELECT FRETURNTYPE FROM NORTEDOR_LS_T_RPSTATEMENT WHERE FID = 1"));
        }

        [Fact]
        public void ReturnCashAndPressCompleteEachOther()
        {
            using var host = new TestHost(Seed);
            var v = host.OpenBehindCheck("NORTEDOR_LS_RPM_RPStatements", 2);
            decimal[] Row() => new[] { "FReturnCash", "FPressAmount", "FReturnCashRate", "FPressRate" }.Select(k => (decimal)Get(v, k, 0)).ToArray();

            // An amount edit clears both rates, and the other amount takes the rest of 80: cash 30
            // gives press 50. Press 60 would make 90, above 80, so it is refused and the row stays
            // as it was.
            v.Edit("FReturnCashRate", 40m, 0);
            v.Edit("FReturnCash", 30m, 0);
            Assert.Equal(new[] { 30m, 50m, 0m, 0m }, Row());
            v.Edit("FPressAmount", 60m, 0);
            Assert.Equal(new[] { 30m, 50m, 0m, 0m }, Row());
            Assert.Equal("明细信息第1行,返现金金额加抵货款金额不能大于返利金额！", v.Messages.Single().Text);

            // A rate edit clears both amounts, and the other rate takes the rest of 100: press
            // rate 25 gives cash rate 75. Cash rate 90 would make 115, so it is refused.
            v.Edit("FPressRate", 25m, 0);
            Assert.Equal(new[] { 0m, 0m, 75m, 25m }, Row());
            v.Edit("FReturnCashRate", 90m, 0);
            Assert.Equal(new[] { 0m, 0m, 75m, 25m }, Row());
            Assert.Equal("返现金率和抵货款率不能大于100", v.Messages.Last().Text);
        }

        [Fact]
        public void ExchangeRateFollowsFinanceOrgAndSettleCurrency()
        {
            using var host = new TestHost(Seed);
            var v = host.OpenBehindCheck("NORTEDOR_LS_RPM_RPStatements");
            v.Edit("FFinanceOrgId", 1L);
            v.Edit("FSettleCurrId", 1L);
            Assert.Equal(1m, Get(v, "FExchangeRate"));
            // Currency 7 takes 7.1 from the rate valid from today, not 6.5 from the rate that
            // ended yesterday. The rate from 1 to 7 runs the other way. In org 2, whose default
            // currency is 7 per the balance test, the rate falls back to 1.
            v.Edit("FSettleCurrId", 7L);
            Assert.Equal(7.1m, Get(v, "FExchangeRate"));
            v.Edit("FFinanceOrgId", 2L);
            Assert.Equal(1m, Get(v, "FExchangeRate"));
        }

        [Fact]
        public void CopiesStartWithNothingConsumed()
        {
            using var host = new TestHost(Seed);
            var v = host.OpenBehindCheck("NORTEDOR_LS_RPM_RPStatements", 1);
            // Copying row 0 adds row 1 with the same rebate amount of 100 but no consumed or total
            // amount, while row 0 keeps its 30.
            v.CopyEntryRow("FEntity", 0);
            Assert.Equal((30m, 0m, 0m, 100m), ((decimal)Get(v, "FConAmount", 0), (decimal)Get(v, "FConAmount", 1), (decimal)Get(v, "FTotalRPAmount", 1), (decimal)Get(v, "FRPAmount", 1)));
            // Copying the whole bill sets source 2 and zeroes the consumed amount and quantity on
            // all three rows.
            v.ClickBarItem("tbCopy");
            Assert.Equal("2", Get(v, "FBillSource"));
            Assert.All(Enumerable.Range(0, 3), i => Assert.Equal((0m, 0m), ((decimal)Get(v, "FConAmount", i), (decimal)Get(v, "FConQty", i))));
        }

        [Fact]
        public void SettleAndWriteOffNeedAnAuditedStatement()
        {
            using var host = new TestHost(Seed);
            var v = host.OpenBehindCheck("NORTEDOR_LS_RPM_RPStatements", 1);
            // On unaudited statement 1, settle and write-off each stop with a message and open no
            // form. Audited statement 2 writes off into AP_PaySpecial.
            v.ClickBarItem("tbButton");
            Assert.Equal("未审核的返利结算单，不允许结算！", v.Messages.Single().Text);
            Assert.Empty(v.ShownForms);
            v.ClickBarItem("YFHX");
            Assert.Equal("单据未审核，不能核销！", v.Messages.Last().Text);
            Assert.Empty(v.ShownForms);
            var audited = host.OpenBehindCheck("NORTEDOR_LS_RPM_RPStatements", 2);
            audited.ClickBarItem("YFHX");
            Assert.Equal("AP_PaySpecial", audited.Top.OpenParameter.FormId);
        }

        [Fact]
        public void PolicyOffersTheFinanceOrgsPoliciesOfTheReturnType()
        {
            using var host = new TestHost(Seed);
            var v = host.OpenBehindCheck("NORTEDOR_LS_RPM_RPStatements", 1);
            // Statement 1 is in finance org 1 with return type 1. POL002 has type 2 and POL003 is
            // in org 2, so only policy 1 is expected and POL003 is refused by number.
            Assert.Equal(new object[] { 1L }, v.F7("FRPPolicyID", 0));
            Assert.False(v.EditByNumber("FRPPolicyID", "POL003", 0));
            Assert.True(v.EditByNumber("FRPPolicyID", "POL001", 0));
            Assert.Equal(1L, Id(v, "FRPPolicyID", 0));
        }

        [Fact]
        public void ListIsSortedByBillNumberNewestFirst()
        {
            using var host = new TestHost(Seed);
            var list = host.OpenListBehindCheck("NORTEDOR_LS_RPM_RPStatements");
            Assert.Equal(new[] { "ST003", "ST002", "ST001" }, list.Rows.Select(r => (string)r["FBILLNO"]));
        }

        [Fact]
        public void ListViewsResultDetailWithPermissionAndRefreshesOnClose()
        {
            using var host = new TestHost(Seed);
            var list = host.OpenListBehindCheck("NORTEDOR_LS_RPM_RPStatements");
            // Without the permission the click stops with a message. After the grant, an empty
            // selection is refused before any form opens.
            list.Select(1);
            list.ClickBarItem("tbViewResultDetail");
            Assert.Equal("你没有“供应商返利结算单”的“查看返利明细”权限！", list.Messages.Single().Text);
            host.Grant("NORTEDOR_LS_RPM_RPStatements", "553d94c5b7469e");
            list.Select();
            list.ClickBarItem("tbViewResultDetail");
            Assert.Equal("请选择记录行进行操作！", list.Messages.Last().Text);
            Assert.Empty(list.ShownForms);

            // Selecting statements 1 and 2 passes their ids as strings. Closing the detail reloads
            // the list, so ST004, inserted while it was open, shows as a fourth row.
            list.Select(1, 2);
            list.ClickBarItem("tbViewResultDetail");
            var (p, detail) = list.ShownForms.Single();
            Assert.Equal("RPM_ResultDetail", p.FormId);
            Assert.Equal(new[] { "1", "2" }, (string[])p.GetCustomParameter("ids"));
            host.Sql("INSERT INTO NORTEDOR_LS_T_RPSTATEMENT (FID, FBILLNO) VALUES (4,'ST004')");
            detail.Close();
            Assert.Equal(4, list.Rows.Count);
        }

        [Fact]
        public void ListSettlesAndWritesOffOnlyAuditedStatements()
        {
            using var host = new TestHost(Seed);
            var list = host.OpenListBehindCheck("NORTEDOR_LS_RPM_RPStatements");
            list.ClickBarItem("tbButton");
            Assert.Equal("请选择记录行进行操作！", list.Messages.Single().Text);
            // ST003 being unaudited refuses the settle for both selected bills. ST002 alone pushes
            // to AP_OtherPayable with its bill number as source.
            list.Select(2, 3);
            list.ClickBarItem("tbButton");
            Assert.Equal("存在未审核的返利结算单，不允许结算！", list.Messages.Last().Text);
            Assert.Empty(list.ShownForms);
            list.Select(2);
            list.ClickBarItem("tbButton", "AP_OtherPayable");
            Assert.Equal(host.Scalar("SELECT FBILLNO FROM NORTEDOR_LS_T_RPSTATEMENT WHERE FID = 2"), Assert.Single(list.ShownForms).View.Model.GetValue("FSOURCEBILLNO"));

            list.Select(1);
            list.ClickBarItem("YFHX");
            Assert.Equal("单据未审核，不能核销！", list.Messages.Last().Text);
            list.Select(2);
            list.ClickBarItem("YFHX");
            Assert.Equal("AP_PaySpecial", list.Top.OpenParameter.FormId);
        }

        [Fact]
        public void DeletingStatementsGivesBackTheSuppliersBalance()
        {
            using var host = new TestHost(Seed);
            var list = host.OpenListBehindCheck("NORTEDOR_LS_RPM_RPStatements");
            list.Select(1, 2);
            list.ClickBarItem("tbDelete");
            Assert.Equal("ST002：已提交或已审核的单据不能删除！", list.Messages.Single().Text);
            Assert.Equal(3, list.Rows.Count);
            // Deleting ST001 takes the whole 150 of its two rows off balance 1, org 1 and supplier
            // 100: 500 and 400 drop to 350 and 250, and received stays 100. The other two balances
            // are untouched.
            list.Select(1);
            list.ClickBarItem("tbDelete");
            string Balance(int id) => string.Join("/", new[] { "FRECEIVABLEREBATE", "FRECEIVEDREBATE", "FBALANCEAMOUNT" }
                .Select(c => Convert.ToDecimal(host.Scalar($"SELECT {c} FROM NORTEDOR_T_LS_AccountBalance WHERE FID = {id}"))));
            Assert.Equal("350/100/250", Balance(1));
            Assert.Equal("300/0/300", Balance(2));
            Assert.Equal("500/100/400", Balance(3));
            Assert.Equal(new[] { "ST003", "ST002" }, list.Rows.Select(r => (string)r["FBILLNO"]));
        }

        [Fact]
        public void BalanceTakesTheOrgsDefaultCurrency()
        {
            // A new balance takes org 1 with currency 1. Switching to org 2 changes the currency
            // to 7.
            using var host = new TestHost(BaseData.Sql);
            var v = host.OpenBehindCheck("NORTEDOR_LS_AccountBalance");
            Assert.Equal((1L, 1L), (Id(v, "FOrgId"), Id(v, "FCurrencyID")));
            v.Edit("FOrgId", 2L);
            Assert.Equal(7L, Id(v, "FCurrencyID"));
        }
    }
}
