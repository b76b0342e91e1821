/*
 * Tests settling audited statements into a pay bill, an other payable and a purchase order, from
 * the bill and from the list, plus drawing from the target side. Host seeds the statements and, by
 * default, enables the rebate parameter for org 1. Push opens one statement, clicks settle with a
 * target, fails on any message and returns the single new bill it shows.
 */
using System;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.ConvertElement;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;

namespace NORTEDOR.K3.RI.REBATE.Tests
{
    /// <summary>Audited statements pushed (结算) to a pay bill, an other payable and a purchase order.</summary>
    public class StatementPushTests
    {
        /// <summary>ST1: return type 1, two rows (200 remaining; a gift row). ST4: type 4, cash 40 / press 60 by amount.
        /// ST5: type 4, 200 remaining at 70 % cash / 30 % press.</summary>
        public const string Statements = @"
INSERT INTO NORTEDOR_LS_T_RPSTATEMENT (FID, FBILLNO, FBILLDATE, FDOCUMENTSTATUS, FFINANCEORGID, FSETTLECURRID, FACCOUNTID, FRETURNTYPE, FPUSHSTATUS) VALUES
 (1,'ST1','2026-01-31 00:00:00','C',1,1,1,'1','A'),(4,'ST4','2026-01-31 00:00:00','C',1,1,1,'4','A'),(5,'ST5','2026-01-31 00:00:00','C',1,1,1,'4','A');
INSERT INTO NORTEDOR_LS_T_RPSTATEMENTENTRY (FEntryID, FID, FSEQ, FRPOBJECTID, FMATERIALID, FUNITID, FRPAMOUNT, FCONAMOUNT, FRPQTY, FCONQTY, FRETURNCASH, FRETURNCASHRATE, FPRESSAMOUNT, FPRESSRATE) VALUES
 (1,1,1,100,10,1,200,200,0,0,0,0,0,0),(2,1,2,100,12,2,0,0,3,3,0,0,0,0),
 (4,4,1,100,10,1,100,100,0,0,40,0,60,0),(5,5,1,100,10,1,200,200,0,0,0,70,0,30);";

        internal static TestHost Host(bool rebateParam = true)
        {
            var host = new TestHost(BaseData.Sql + Statements);
            // Only org 1 gets FEnableRebate, so callers passing false get a host without the
            // parameter.
            if (rebateParam) host.Sql("INSERT INTO T_BAS_SYSPARAMETER (FORGID, FFORMID, FPARAMKEY, FVALUE) VALUES (1,'NORTEDOR_LS_RebateParam','FEnableRebate','1')");
            return host;
        }

        /// <summary>The statement's 结算 to a target: the pushed bill the host opens, new.</summary>
        internal static DynamicFormView Push(TestHost host, long statementId, string target)
        {
            var view = host.OpenBehindCheck("NORTEDOR_LS_RPM_RPStatements", statementId);
            view.ClickBarItem("tbButton", target);
            // A message means the push was refused, so the helper fails here rather than on the
            // missing form.
            Assert.Empty(view.Messages);
            var bill = Assert.Single(view.ShownForms).View;
            Assert.Equal(OperationStatus.ADDNEW, bill.OpenParameter.Status);
            return bill;
        }

        private static decimal Dec(object v) => Convert.ToDecimal(v);

        [Fact]
        public void AuditedStatementPushesToEachTarget()
        {
            using var host = Host();

            var pay = Push(host, 1, "AP_PAYBILL").Model.DataObject;
            // ST1 is type 1 with 200 remaining. The pay bill carries it as -200 in the header and
            // in all six entry amounts, while the other payable below carries +200.
            Assert.Equal("5681f62ca7c609", ((DynamicObject)pay["FBillTypeID"])["Id"]);
            Assert.Equal("ST1", pay["FSRCBILLNO"]);
            // Each target's date is today, not the statement's bill date.
            Assert.Equal(DateTime.Today, ((DateTime)pay["FDate"]).Date);
            Assert.Equal(-200m, Dec(pay["FPAYTOTALAMOUNTFOR_H"]));
            var expense = Assert.Single((DynamicObjectCollection)pay["PAYBILLENTRY"]);
            Assert.Equal(new[] { -200m, -200m, -200m, -200m, -200m, -200m }, new[] { "PAYTOTALAMOUNTFOR", "PAYTOTALAMOUNT",
                "SETTLEPAYAMOUNTFOR", "SETTLEPAYAMOUNT", "REALPAYAMOUNTFOR", "REALPAYAMOUNT" }.Select(k => Dec(expense[k])));

            var other = Push(host, 1, "AP_OtherPayable").Model.DataObject;
            Assert.Equal("5681f124a7c59f", other["FBillTypeID_Id"]);
            Assert.Equal("ST1", other["FSOURCEBILLNO"]);
            Assert.Equal(DateTime.Today, ((DateTime)other["FDATE"]).Date);
            Assert.Equal(200m, Dec(other["FTOTALAMOUNTFOR_H"]));

            var order = Push(host, 1, "PUR_PurchaseOrder").Model.DataObject;
            Assert.Equal("567b9822e2ede3", order["FBillTypeID_Id"]);
            Assert.Equal("ST1", order["FSourceBillNo"]);
            Assert.Equal(DateTime.Today, ((DateTime)order["FDate"]).Date);
            // Order rows take material, unit and rebate quantity from each statement row: 0 for
            // the amount row and 3 for the gift row.
            Assert.Equal(new[] { "10:1:0", "12:2:3" }, ((DynamicObjectCollection)order["POOrderEntry"])
                .Select(r => $"{r["FMaterialId_Id"]}:{r["FUnitId_Id"]}:{Dec(r["FQty"]):0.##}"));
        }

        [Fact]
        public void ReturnType4PushesPressToPayBillAndCashToOtherPayable()
        {
            using var host = Host();
            // 按金额：压差 60、返现 40，付款单为正数
            var pay = Push(host, 4, "AP_PAYBILL").Model.DataObject;
            Assert.Equal(60m, Dec(pay["FPAYTOTALAMOUNTFOR_H"]));
            Assert.Equal(60m, Dec(((DynamicObjectCollection)pay["PAYBILLENTRY"])[0]["PAYTOTALAMOUNTFOR"]));
            Assert.Equal(40m, Dec(Push(host, 4, "AP_OtherPayable").Model.GetValue("FTOTALAMOUNTFOR_H")));
            // 按比例（百分比）：200 × 30 % 与 200 × 70 %
            pay = Push(host, 5, "AP_PAYBILL").Model.DataObject;
            Assert.Equal(60m, Dec(pay["FPAYTOTALAMOUNTFOR_H"]));
            Assert.Equal(60m, Dec(((DynamicObjectCollection)pay["PAYBILLENTRY"])[0]["REALPAYAMOUNT"]));
            Assert.Equal(140m, Dec(Push(host, 5, "AP_OtherPayable").Model.GetValue("FTOTALAMOUNTFOR_H")));
            // 选单（从目标单据拉）只改日期：剩余金额原样
            var drawn = Assert.Single(ConvertService.Draw(host.Ctx, "AP_OtherPayable", "NORTEDOR_LS_RPM_RPStatements", new object[] { 5 }));
            Assert.Equal(200m, Dec(drawn["FTOTALAMOUNTFOR_H"]));
            Assert.Equal(DateTime.Today, ((DateTime)drawn["FDATE"]).Date);
        }

        [Fact]
        public void StatementsPushedTogetherFromTheListEachTakeTheirOwnAmountAndDate()
        {
            using var host = Host();
            var list = host.OpenListBehindCheck("NORTEDOR_LS_RPM_RPStatements");
            // ST1 and ST4 each make their own bill per target, in selection order. The pay bills
            // show -200 and 60 and the other payables 200 and 40, all dated today.
            list.Select(1, 4);
            list.ClickBarItem("tbButton", "AP_PAYBILL");
            list.ClickBarItem("tbButton", "AP_OtherPayable");
            // A bill with FSRCBILLNO is read as a pay bill and formatted with its entry amount.
            // The rest are read as other payables.
            Assert.Equal(new[] { "ST1:-200:-200:True", "ST4:60:60:True", "ST1:200:True", "ST4:40:True" }, list.ShownForms.Select(s => s.View.Model.DataObject).Select(b =>
                b.DynamicObjectType.Properties.ContainsKey("FSRCBILLNO")
                    ? $"{b["FSRCBILLNO"]}:{Dec(b["FPAYTOTALAMOUNTFOR_H"]):0.##}:{Dec(((DynamicObjectCollection)b["PAYBILLENTRY"])[0]["PAYTOTALAMOUNTFOR"]):0.##}:{((DateTime)b["FDate"]).Date == DateTime.Today}"
                    : $"{b["FSOURCEBILLNO"]}:{Dec(b["FTOTALAMOUNTFOR_H"]):0.##}:{((DateTime)b["FDATE"]).Date == DateTime.Today}"));
        }
    }
}
