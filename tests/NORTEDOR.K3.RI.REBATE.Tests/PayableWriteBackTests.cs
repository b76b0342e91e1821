using System;
using Kingdee.BOS.App;
using Kingdee.BOS.Core.DynamicForm;
using Xunit;

namespace NORTEDOR.K3.RI.REBATE.Tests
{
    /// <summary>Write-backs to the statement from the pushed pay bill, other payable and purchase order (save, delete).</summary>
    public class PayableWriteBackTests
    {
        private static DynamicFormView OpenPushed(TestHost host, long statementId, string target)
            => FormHost.Open(host.Ctx, target, null, StatementPushTests.Push(host, statementId, target));

        private static string Status(TestHost host, long id) => (string)host.Scalar($"SELECT FPUSHSTATUS FROM NORTEDOR_LS_T_RPSTATEMENT WHERE FID = {id}");

        private static decimal Entry(TestHost host, long id, string col) => Convert.ToDecimal(host.Scalar($"SELECT {col} FROM NORTEDOR_LS_T_RPSTATEMENTENTRY WHERE FID = {id}"));

        [Fact]
        public void SaveAndDeleteWriteBackThePushStatus()
        {
            using var host = StatementPushTests.Host();
            foreach (var (target, table) in new[] { ("AP_PAYBILL", "T_AP_PAYBILL"), ("AP_OtherPayable", "T_AP_OTHERPAYABLE"), ("PUR_PurchaseOrder", "T_PUR_POORDER") })
            {
                host.Sql("UPDATE NORTEDOR_LS_T_RPSTATEMENT SET FPUSHSTATUS = 'A'; UPDATE NORTEDOR_LS_T_RPSTATEMENTENTRY SET FCONAMOUNT = FRPAMOUNT, FCONQTY = FRPQTY");
                var bill = OpenPushed(host, 1, target);
                bill.ClickBarItem("tbSave");
                Assert.Equal(1L, host.Scalar($"SELECT COUNT(*) FROM {table}"));
                Assert.Equal("N", Status(host, 1));
                // 目标单据回写后结算单已无剩余金额/数量
                host.Sql("UPDATE NORTEDOR_LS_T_RPSTATEMENTENTRY SET FCONAMOUNT = 0, FCONQTY = 0");
                bill.ClickBarItem("tbDelete");
                Assert.Equal(0L, host.Scalar($"SELECT COUNT(*) FROM {table}"));
                Assert.Equal("C", Status(host, 1));
            }
        }

        [Fact]
        public void ReturnType4WritesBackCashAndPressAmountsOtherTypesDoNot()
        {
            using var host = StatementPushTests.Host();
            var other = OpenPushed(host, 4, "AP_OtherPayable");
            other.ClickBarItem("tbSave");
            Assert.Equal(40m, Entry(host, 4, "FCONRETURNCASH"));
            other.ClickBarItem("tbDelete");
            Assert.Equal(0m, Entry(host, 4, "FCONRETURNCASH"));

            var pay = OpenPushed(host, 4, "AP_PAYBILL");
            pay.ClickBarItem("tbSave");
            Assert.Equal(60m, Entry(host, 4, "FCONPRESSAMOUNT"));
            pay.ClickBarItem("tbDelete");
            Assert.Equal(0m, Entry(host, 4, "FCONPRESSAMOUNT"));

            OpenPushed(host, 1, "AP_OtherPayable").ClickBarItem("tbSave");
            OpenPushed(host, 1, "AP_PAYBILL").ClickBarItem("tbSave");
            Assert.Equal(0m, Entry(host, 1, "FCONRETURNCASH") + Entry(host, 1, "FCONPRESSAMOUNT"));

            // 已回写足额（返现 140 = 200 × 70 %；压差 60 = -(-200) × 30 %，付款单按负的剩余金额比较）：不再累加
            host.Sql("UPDATE NORTEDOR_LS_T_RPSTATEMENTENTRY SET FRETURNCASH = 140, FCONRETURNCASH = 140, FPRESSAMOUNT = 60, FCONPRESSAMOUNT = 60 WHERE FID = 5");
            OpenPushed(host, 5, "AP_OtherPayable").ClickBarItem("tbSave");
            Assert.Equal(140m, Entry(host, 5, "FCONRETURNCASH"));
            host.Sql("UPDATE NORTEDOR_LS_T_RPSTATEMENTENTRY SET FCONAMOUNT = -200 WHERE FID = 5");
            OpenPushed(host, 5, "AP_PAYBILL").ClickBarItem("tbSave");
            Assert.Equal(60m, Entry(host, 5, "FCONPRESSAMOUNT"));
        }

        [Fact]
        public void PayBillsAndOrdersWriteBackOnlyWithTheRebateParameterAndTheirBillType()
        {
            using var host = StatementPushTests.Host(rebateParam: false);
            foreach (var target in new[] { "AP_PAYBILL", "PUR_PurchaseOrder" })
            {
                var bill = OpenPushed(host, 4, target);
                bill.ClickBarItem("tbSave");
                bill.ClickBarItem("tbDelete");
            }
            Assert.Equal("A", Status(host, 4));
            Assert.Equal(0m, Entry(host, 4, "FCONPRESSAMOUNT"));
            OpenPushed(host, 4, "AP_OtherPayable").ClickBarItem("tbSave");
            Assert.Equal("N", Status(host, 4));

            host.Sql(@"INSERT INTO T_BAS_SYSPARAMETER (FORGID, FFORMID, FPARAMKEY, FVALUE) VALUES (1,'NORTEDOR_LS_RebateParam','FEnableRebate','1');
INSERT INTO T_BAS_BILLTYPE (FBILLTYPEID, FNUMBER, FNAME) VALUES ('FKDLX01_SYS','FKDLX01','采购业务付款单');");
            var ofOtherType = OpenPushed(host, 1, "AP_PAYBILL");
            Assert.True(ofOtherType.Edit("FBillTypeID", "FKDLX01_SYS"));
            ofOtherType.ClickBarItem("tbSave");
            Assert.Equal("A", Status(host, 1));
        }
    }
}
