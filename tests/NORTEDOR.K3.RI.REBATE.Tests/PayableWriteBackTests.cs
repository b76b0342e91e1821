/*
 * Tests how bills pushed from a rebate statement write back to it. Saving a pay bill, other
 * payable or purchase order takes the statement's remainder and changes its push status, and
 * deleting the bill gives both back. Host and Push resolve through the static import of the
 * statement push tests. Each test gets its own host and reads results straight from the statement
 * tables. The tests also cover one statement split between two bills, cash and press amounts, the
 * rebate parameter and bill type gate, and errors raised in events.
 */
using System;
using Kingdee.BOS.Core.DynamicForm;
using Xunit;
using static NORTEDOR.K3.RI.REBATE.Tests.StatementPushTests;

namespace NORTEDOR.K3.RI.REBATE.Tests
{
    /// <summary>Write-backs to the statement from the pushed pay bill, other payable and purchase order (save, delete).</summary>
    public class PayableWriteBackTests
    {
        /// <summary>
        /// Push status of the statement whose header FID is id, read as a string; the tests compare
        /// it with "A", "N" and "C".
        /// </summary>
        private static string Status(TestHost host, long id) => (string)host.Scalar($"SELECT FPUSHSTATUS FROM NORTEDOR_LS_T_RPSTATEMENT WHERE FID = {id}");

        /// <summary>
        /// Sums one entry column over all rows of the statement, so a statement with two entry rows
        /// is checked as a single total.
        /// </summary>
        private static decimal Entry(TestHost host, long id, string col) => Convert.ToDecimal(host.Scalar($"SELECT SUM({col}) FROM NORTEDOR_LS_T_RPSTATEMENTENTRY WHERE FID = {id}"));

        [Fact]
        public void SavedPushedBillsTakeTheRemainderAndDeletingGivesItBack()
        {
            using var host = Host();
            // Each tuple holds the push target form, its header table, the statement column
            // holding the remainder (amount for the payables, quantity for the order) and
            // statement 1's full remainder.
            foreach (var (target, table, remaining, full) in new[] { ("AP_PAYBILL", "T_AP_PAYBILL", "FCONAMOUNT", 200m), ("AP_OtherPayable", "T_AP_OTHERPAYABLE", "FCONAMOUNT", 200m), ("PUR_PurchaseOrder", "T_PUR_POORDER", "FCONQTY", 3m) })
            {
                var bill = Push(host, 1, target);
                bill.ClickBarItem("tbSave");
                // The second save must not take the remainder again: the table still holds one
                // bill and the remainder is 0, not negative.
                bill.ClickBarItem("tbSave");
                Assert.Equal(1L, host.Scalar($"SELECT COUNT(*) FROM {table}"));
                Assert.Equal(("C", 0m), (Status(host, 1), Entry(host, 1, remaining)));
                // Deleting returns the whole remainder and resets the status, which lets the next
                // pass push from statement 1 again.
                bill.ClickBarItem("tbDelete");
                Assert.Equal(0L, host.Scalar($"SELECT COUNT(*) FROM {table}"));
                Assert.Equal(("N", full), (Status(host, 1), Entry(host, 1, remaining)));
            }
            // After a saved pay bill has taken statement 1's remainder, an other payable pushed
            // from it opens with a total of 0.
            Push(host, 1, "AP_PAYBILL").ClickBarItem("tbSave");
            Assert.Equal(0m, Push(host, 1, "AP_OtherPayable").Model.GetValue("FTOTALAMOUNTFOR_H"));
        }

        [Fact]
        public void ReturnType4SplitsIntoPayBillAndOtherPayableThatTogetherTakeItAll()
        {
            using var host = Host();
            // Worked split: 400 at press rate 75 and cash rate 25 gives the pay bill 400 × 75% =
            // 300 and the other payable 400 × 25% = 100.
            host.Sql("UPDATE NORTEDOR_LS_T_RPSTATEMENTENTRY SET FRPAMOUNT = 400, FCONAMOUNT = 400, FRETURNCASHRATE = 25, FPRESSRATE = 75 WHERE FID = 5");
            var pay = Push(host, 5, "AP_PAYBILL");
            var other = Push(host, 5, "AP_OtherPayable");
            Assert.Equal((300m, 100m), ((decimal)pay.Model.GetValue("FPAYTOTALAMOUNTFOR_H"), (decimal)other.Model.GetValue("FTOTALAMOUNTFOR_H")));
            pay.ClickBarItem("tbSave");
            // After only the pay bill is saved, 400 − 300 = 100 is left and the status stays "N".
            // The other payable's save then brings it to 0 and "C".
            Assert.Equal(("N", 100m), (Status(host, 5), Entry(host, 5, "FCONAMOUNT")));
            other.ClickBarItem("tbSave");
            Assert.Equal(("C", 0m), (Status(host, 5), Entry(host, 5, "FCONAMOUNT")));
            other.ClickBarItem("tbDelete");
            Assert.Equal(("N", 100m), (Status(host, 5), Entry(host, 5, "FCONAMOUNT")));
        }

        [Fact]
        public void ReturnType4WritesBackCashAndPressAmountsOtherTypesDoNot()
        {
            using var host = Host();
            // 结算单有两行：返现、压差只计一次；再次保存不重复计；删除被拒时不退回
            host.Sql("INSERT INTO NORTEDOR_LS_T_RPSTATEMENTENTRY (FEntryID, FID, FSEQ, FRPOBJECTID, FMATERIALID, FUNITID) VALUES (6,4,2,100,12,2)");
            var other = Push(host, 4, "AP_OtherPayable");
            other.ClickBarItem("tbSave");
            other.ClickBarItem("tbSave");
            // FCONRETURNCASH is written by the other payable and FCONPRESSAMOUNT by the pay bill,
            // each summed over the statement's two rows.
            Assert.Equal(40m, Entry(host, 4, "FCONRETURNCASH"));
            other.ClickBarItem("tbDelete");
            Assert.Equal(0m, Entry(host, 4, "FCONRETURNCASH"));

            var pay = Push(host, 4, "AP_PAYBILL");
            pay.ClickBarItem("tbSave");
            pay.ClickBarItem("tbSave");
            Assert.Equal(60m, Entry(host, 4, "FCONPRESSAMOUNT"));
            pay.ClickBarItem("tbDelete");
            Assert.Equal(0m, Entry(host, 4, "FCONPRESSAMOUNT"));

            // Each bill is saved, submitted, then deleted. The totals below are still 40 and 60,
            // so a delete after submit gives nothing back.
            foreach (var bill in new[] { Push(host, 4, "AP_OtherPayable"), Push(host, 4, "AP_PAYBILL") })
            {
                bill.ClickBarItem("tbSave");
                bill.ClickBarItem("tbSubmit");
                bill.ClickBarItem("tbDelete");
            }
            Assert.Equal((40m, 60m), (Entry(host, 4, "FCONRETURNCASH"), Entry(host, 4, "FCONPRESSAMOUNT")));

            // Statement 1 gets neither cash nor press amount from either bill.
            Push(host, 1, "AP_OtherPayable").ClickBarItem("tbSave");
            Push(host, 1, "AP_PAYBILL").ClickBarItem("tbSave");
            Assert.Equal(0m, Entry(host, 1, "FCONRETURNCASH") + Entry(host, 1, "FCONPRESSAMOUNT"));
        }

        [Fact]
        public void PayBillsAndOrdersWriteBackOnlyWithTheRebateParameterAndTheirBillType()
        {
            using var host = Host(rebateParam: false);
            foreach (var target in new[] { "AP_PAYBILL", "PUR_PurchaseOrder" })
            {
                var bill = Push(host, 4, target);
                bill.ClickBarItem("tbSave");
                bill.ClickBarItem("tbDelete");
            }
            // Neither the pay bill nor the purchase order touched the statement: the status stays
            // "A" and no press amount is written. The other payable below still writes back.
            Assert.Equal("A", Status(host, 4));
            Assert.Equal(0m, Entry(host, 4, "FCONPRESSAMOUNT"));
            Push(host, 4, "AP_OtherPayable").ClickBarItem("tbSave");
            Assert.Equal("N", Status(host, 4));

            // Enables the rebate parameter for org 1 and adds a second pay bill type, so only the
            // bill type can stop the next pay bill from writing back.
            host.Sql(@"INSERT INTO T_BAS_SYSPARAMETER (FORGID, FFORMID, FPARAMKEY, FVALUE) VALUES (1,'NORTEDOR_LS_RebateParam','FEnableRebate','1');
INSERT INTO T_BAS_BILLTYPE (FBILLTYPEID, FNUMBER, FNAME) VALUES ('FKDLX01_SYS','FKDLX01','采购业务付款单');");
            var ofOtherType = Push(host, 1, "AP_PAYBILL");
            Assert.True(ofOtherType.Edit("FBillTypeID", "FKDLX01_SYS"));
            ofOtherType.ClickBarItem("tbSave");
            Assert.Equal("A", Status(host, 1));
        }

        [Fact]
        public void AnExceptionInAnEventIsAnErrorMessageAndTheBillStays()
        {
            using var host = Host();
            var bill = host.Open("AP_OtherPayable");
            // Saving with this bill type makes an event throw. The test expects exactly one error
            // message box and an open form, not an escaping exception.
            bill.Edit("FBillTypeID", "5681f124a7c59f");
            bill.ClickBarItem("tbSave");
            Assert.Equal(MessageBoxType.Error, Assert.Single(bill.Messages).Type);
            Assert.False(bill.IsClosed);
        }
    }
}
